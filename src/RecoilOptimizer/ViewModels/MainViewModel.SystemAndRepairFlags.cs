/*
 * State flags for the Windows edition, display underclocking and running system, network and Xbox
 * repairs, plus system repair progress.
 */
namespace RecoilOptimizer.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates public properties such as IsWindowsHome from these fields, and they
    /// raise PropertyChanged when a value changes.
    /// </summary>
    [ObservableProperty]
    private bool _isWindowsHome;

    [ObservableProperty]
    private bool _isDisplayUnderclocked;

    [ObservableProperty]
    private bool _isSystemRepairRunning;

    [ObservableProperty]
    private double _systemRepairProgress;
    
    [ObservableProperty]
    private bool _isNetworkRepairRunning;

    [ObservableProperty]
    private bool _isXboxRepairRunning;

}
