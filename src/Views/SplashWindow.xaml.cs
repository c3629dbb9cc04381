using System.Windows;

namespace RecoilOptimizer.Views
{
    /// <summary>
    /// Ventana de arranque: muestra el pre-escaneo de SplashScreenViewModel.RunScanSequenceAsync().
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
