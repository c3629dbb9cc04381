namespace RecoilOptimizer.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string _operatingSystemName;

    [ObservableProperty]
    private bool _isWindows11;

    [ObservableProperty]
    private int _windowsBuildNumber;

    [ObservableProperty]
    private string _operatingSystemTitle;

    [ObservableProperty]
    private bool _isWindowsHome;

    [ObservableProperty]
    private string _windowsEditionId;

    [ObservableProperty]
    private string _displayResolutionText;

    [ObservableProperty]
    private int _maxSupportedRefreshRateHz;

    [ObservableProperty]
    private bool _isDisplayUnderclocked;

    [ObservableProperty]
    private string _displayGuardianStatus;

    [ObservableProperty]
    private bool _isSystemRepairRunning;

    [ObservableProperty]
    private string _systemRepairStatusText;

    [ObservableProperty]
    private double _systemRepairProgress;
    
    [ObservableProperty]
    private bool _isNetworkRepairRunning;

    [ObservableProperty]
    private string _networkRepairStatusText;

    [ObservableProperty]
    private bool _isXboxRepairRunning;

    [ObservableProperty]
    private string _xboxRepairStatusText;

    // UI Localization Properties
    [ObservableProperty]
    private string _currentLanguage;

    [ObservableProperty]
    private string _languageSwitcherText;

    [ObservableProperty]
    private string _appSubtitleText;

    [ObservableProperty]
    private string _kernelEngineStatusText;

    [ObservableProperty]
    private string _kernelServicesTitle;

    [ObservableProperty]
    private string _kernelServicesSubtitle;

    [ObservableProperty]
    private string _searchPlaceholderText;

    [ObservableProperty]
    private string _scanButtonText;

    [ObservableProperty]
    private string _restoreDefaultsButtonText;

    [ObservableProperty]
    private string _oneClickRollbackText;

    [ObservableProperty]
    private string _exportStandaloneBackupButtonText;

    [ObservableProperty]
    private string _exportTechnicalReportButtonText;

    [ObservableProperty]

    private string _atomicSnapshotText;


    [ObservableProperty]
    private string _createRestorePointText;

    [ObservableProperty]
    private string _commitButtonText;

    [ObservableProperty]
    private string _consoleLogsButtonText;
}
