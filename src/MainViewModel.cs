using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Windows;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.EventPipe;
using RecoilOptimizer.Interop;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string _kernelJitterStatus = "Checking...";

    [ObservableProperty]
    private string _dpcSparklinePoints = string.Empty;

    [ObservableProperty]
    private bool _isScanningBloatware;

    [ObservableProperty]
    private bool _isUninstallingBloatware;

    [ObservableProperty]
    private string _bloatwareStatusMessage = "Ready to audit system bloatware.";

    [ObservableProperty]
    private string _bloatwareSearchText = string.Empty;

    [ObservableProperty]
    private int _detectedBloatwareCount;

    [ObservableProperty]
    private int _selectedBloatwareCount;

    [ObservableProperty]
    private string _activePowerPlan = "Loading...";

    [ObservableProperty]
    private string _statusMessage = "Scan system to begin optimization.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanSystemCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateRestorePointCommand))]
    [NotifyCanExecuteChangedFor(nameof(RollbackLatestSnapshotCommand))]
    [NotifyCanExecuteChangedFor(nameof(SmartTuneCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private int _appliedCount;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _totalCompatibleCount;

    [ObservableProperty]
    private string _appliedBadgeTooltip = "0/0 applied";

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private int _selectedCpuTabIndex;

    [ObservableProperty]
    private int _selectedPrivacyTabIndex;

    [ObservableProperty]
    private bool _showSuccessBanner;

    [ObservableProperty]
    private string _successBannerText = string.Empty;

    [ObservableProperty]
    private bool _showLogs;

    [ObservableProperty]
    private bool _showPreFlightDialog;

    [ObservableProperty]
    private bool _showRestartDialog;

    [ObservableProperty]
    private int _tweaksToApplyCount;

    [ObservableProperty]
    private int _optimizationScore;

    [ObservableProperty]
    private string _optimizationScoreText = "0 / 100%";

    [ObservableProperty]
    private string _optimizationStatusBadge = "WARNING";

    [ObservableProperty]
    private string _optimizationStatusColor = WinUiVariableThemeColors.Warning;

    [ObservableProperty]
    private string _optimizationBottlenecksText = "None";

    [ObservableProperty]
    private bool _isCyberThemeEnabled;

    [ObservableProperty]
    private bool _isGraphiteThemeEnabled;

    [ObservableProperty]
    private string _currentThemeName = "Dark (Default)";

    [ObservableProperty]
    private string _multiAgentBusStatus = "OFFLINE";

    [ObservableProperty]
    private double _liveCpuPercent;
}
