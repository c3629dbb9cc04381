using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using RecoilOptimizer.Views;
using RecoilOptimizer.Views.Dialogs;
using RecoilOptimizer.ViewModels;

namespace RecoilOptimizer.Views
{
    public partial class MainWindow : Window
    {
        private readonly NotifyCollectionChangedEventHandler _logsCollectionChangedHandler;
        private bool _isCleanedUp = false;
        
        // Ambient background animations
        private readonly List<Storyboard> _ambientBoards = new List<Storyboard>();
        
        public MainWindow() : this(null!)
        {
        }

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? new MainViewModel();
            
            // Register event handlers for proper cleanup
            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;
            StateChanged += MainWindow_StateChanged;
            Closing += MainWindow_Closing;
            Closed += (_, _) => CleanupResources();
            
            // Auto-scroll technical logs when new lines arrive
            _logsCollectionChangedHandler = (s, e) =>
            {
                if (LogsList.Items.Count > 0)
                {
                    LogsList.ScrollIntoView(LogsList.Items[LogsList.Items.Count - 1]);
                }
            };
            
            if (LogsList.Items is INotifyCollectionChanged notifyCollection)
            {
                notifyCollection.CollectionChanged += _logsCollectionChangedHandler;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            // Apply the largest icon frame from Resources (256x256 when available) for quality in Taskbar and Alt+Tab
            try
            {
                var resourceInfo = Application.GetResourceStream(new Uri("pack://application:,,,/RecoilOptimizer;component/Resources/app_icon.ico"));
                if (resourceInfo != null)
                {
                    using var iconStream = resourceInfo.Stream;
                    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(iconStream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    var bestFrame = decoder.Frames.FirstOrDefault(f => f.PixelWidth >= 256) ?? decoder.Frames[0];
                    Icon = bestFrame;
                }
            }
            catch
            {
            }
        }

        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            CleanupResources();
        }

        private void CleanupResources()
        {
            if (_isCleanedUp) return;
            _isCleanedUp = true;

            // Unsubscribe events
            Loaded -= MainWindow_Loaded;
            Unloaded -= MainWindow_Unloaded;
            StateChanged -= MainWindow_StateChanged;
            
            if (LogsList?.Items is INotifyCollectionChanged notifyCollection)
            {
                notifyCollection.CollectionChanged -= _logsCollectionChangedHandler;
            }
            
            // Dispose ViewModel if it implements IDisposable
            if (DataContext is IDisposable disposableViewModel)
            {
                disposableViewModel.Dispose();
            }
        }


        private void StartAmbientMotion() => StopAmbientMotion();

        private Storyboard BreathAnimation(FrameworkElement target, double from, double to, double seconds)
        {
            var sb = new Storyboard();
            var anim = new DoubleAnimation
            {
                From = from, To = to,
                Duration = new Duration(TimeSpan.FromSeconds(seconds)),
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
            Storyboard.SetTarget(anim, target);
            sb.Children.Add(anim);
            return sb;
        }

        private void StopAmbientMotion()
        {
            foreach (var sb in _ambientBoards)
            {
                try { sb.Stop(this); } catch { /* ignored */ }
            }
            _ambientBoards.Clear();
        }

        private void PlayStaggeredReveal()
        {
            // Chrome (header) then sections, each ~110ms after the last.
            var chrome = new (FrameworkElement? Element, int Slot)[]
            {
                (FindName("HeaderBar") as FrameworkElement, 0),
                (FindName("SidebarPanel") as FrameworkElement, 1),
                (FindName("ContentHost") as FrameworkElement, 2),
                (FindName("LogsDrawer") as FrameworkElement, 4),
            };
            for (int i = 0; i < chrome.Length; i++)
            {
                if (chrome[i].Element is not FrameworkElement fe) continue;
                fe.BeginAnimation(UIElement.OpacityProperty, null);
                fe.BeginAnimation(UIElement.RenderTransformProperty, null);
                var tt = fe.RenderTransform as TranslateTransform ?? new TranslateTransform();
                fe.RenderTransform = tt;
                var delay = TimeSpan.FromMilliseconds(60 + chrome[i].Slot * 110);
                var fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(560), BeginTime = delay, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
                fade.Completed += (_, _) => fe.Opacity = 1;
                fe.Opacity = 0;
                fe.BeginAnimation(UIElement.OpacityProperty, fade, HandoffBehavior.Compose);
                var up = new DoubleAnimation { From = 16, To = 0, Duration = TimeSpan.FromMilliseconds(560), BeginTime = delay, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
                tt.BeginAnimation(TranslateTransform.YProperty, up, HandoffBehavior.Compose);
            }
        }

        #region Window Decoration & Layout
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    StartAmbientMotion();
                    PlayStaggeredReveal();
                }));
                
                Icon ??= new BitmapImage(new Uri("pack://application:,,,/RecoilOptimizer;component/Resources/app_icon.ico"));
            }
            catch { /* ignored */ }

            if (DataContext is MainViewModel vm)
            {
                vm.IsCyberThemeEnabled = true; // Neon/Cyber theme is the permanent identity of the app
                vm.LoadUserPreferences(); // load user settings/presets

                // Deep-link into a section on launch.
                try
                {
                    var cmdArgs = Environment.GetCommandLineArgs();
                    if (Array.Exists(cmdArgs, a => string.Equals(a, "--tab=drivers", StringComparison.OrdinalIgnoreCase)))
                        vm.SelectedTabIndex = 5;
                    else if (Array.Exists(cmdArgs, a => string.Equals(a, "--tab=bloatware", StringComparison.OrdinalIgnoreCase)))
                        vm.SelectedTabIndex = 7;
                }
                catch { /* ignore */ }
            }


            var area = System.Windows.SystemParameters.WorkArea;
            if (area.Width < 1020 || area.Height < 680)
            {
                double scaleWidth = area.Width / 1020.0;
                double scaleHeight = area.Height / 680.0;
                double scale = Math.Min(scaleWidth, scaleHeight);

                if (scale < 1.0 && scale >= 0.65)
                {
                    if (RootBorder != null)
                    {
                        RootBorder.LayoutTransform = new ScaleTransform(scale, scale);
                    }
                }

                MinWidth = Math.Min(MinWidth, area.Width);
                MinHeight = Math.Min(MinHeight, area.Height);
                Width = area.Width;
                Height = area.Height;
                Left = area.Left;
                Top = area.Top;
            }
            else
            {
                if (Height > area.Height - 40)
                    Height = Math.Max(MinHeight, area.Height - 40);
                if (Width > area.Width - 40)
                    Width = Math.Max(MinWidth, area.Width - 40);

                Left = (area.Width - Width) / 2 + area.Left;
                Top = (area.Height - Height) / 2 + area.Top;
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // Read the current work area of the monitor that contains this window, converting from
                // device pixels to device-independent units with the correct (non-uniform Y) DPI factors.
                double width = SystemParameters.WorkArea.Width;
                double height = SystemParameters.WorkArea.Height;
                try
                {
                    var hwnd = new WindowInteropHelper(this).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        var hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                        if (hMonitor != IntPtr.Zero)
                        {
                            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                            if (GetMonitorInfo(hMonitor, ref mi))
                            {
                                var source = PresentationSource.FromVisual(this);
                                double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                                double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                                if (dpiX > 0 && dpiY > 0)
                                {
                                    width = (mi.rcWork.Right - mi.rcWork.Left) / dpiX;
                                    height = (mi.rcWork.Bottom - mi.rcWork.Top) / dpiY;
                                }
                            }
                        }
                    }
                }
                catch { /* fall back to cached WorkArea */ }

                this.MaxHeight = height;
                this.MaxWidth = width;

                // Dynamically adjust the border padding to prevent outer edges from clipping
                RootBorder.Margin = new Thickness(7);
            }
            else
            {
                this.MaxHeight = double.PositiveInfinity;
                this.MaxWidth = double.PositiveInfinity;

                RootBorder.Margin = new Thickness(0);
            }
        }

        private void AnimatedTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource is TabControl tc)
            {
                e.Handled = true;
                var cp = tc.Template?.FindName("PART_SelectedContentHost", tc) as System.Windows.Controls.ContentPresenter;
                if (cp != null)
                {
                    // Fade in
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, new System.Windows.Duration(TimeSpan.FromSeconds(0.25)))
                    {
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };
                    
                    // Slide up
                    var slideUp = new System.Windows.Media.Animation.DoubleAnimation(12.0, 0.0, new System.Windows.Duration(TimeSpan.FromSeconds(0.25)))
                    {
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };

                    cp.BeginAnimation(OpacityProperty, fadeIn);
                    
                    System.Windows.Media.TranslateTransform tt;
                    if (cp.RenderTransform is System.Windows.Media.TranslateTransform existingTt)
                    {
                        tt = existingTt;
                    }
                    else
                    {
                        tt = new System.Windows.Media.TranslateTransform();
                        cp.RenderTransform = tt;
                    }
                    tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideUp);
                }
            }
        }
        #endregion

        #region Native Sidebar Handlers
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnPresets_Click(object sender, RoutedEventArgs e)
        {
            PresetsPopup.IsOpen = !PresetsPopup.IsOpen;
        }

        private void PresetOption_Click(object sender, RoutedEventArgs e)
        {
            PresetsPopup.IsOpen = false;
        }

        private void MainContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer && scrollViewer.ScrollableHeight > 0)
            {
                // Scroll by a softened wheel delta.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta * 0.6);
                e.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// If an optimization/restore run is still in progress, ask the user to confirm closing the
        /// app. Cancelling here prevents the window (and the process) from tearing down mid-run.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.IsBusy)
            {
                var dlg = new ThemedCloseConfirmDialog { Owner = this };
                if (dlg.ShowDialog() != true)
                    e.Cancel = true;
            }
        }

    }
}
