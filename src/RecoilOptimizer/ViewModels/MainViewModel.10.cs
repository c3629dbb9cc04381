using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RecoilOptimizer.ViewModels;

/// <summary>
/// MainWindow view model — localized tab labels.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string _kernelResolutionTitle;

    [ObservableProperty]
    private string _timerResolutionText;

    [ObservableProperty]
    private string _timerResolutionDetail;

    [ObservableProperty]
    private string _categoryViewsHeader;

    // Sidebar tab headers
    [ObservableProperty]
    private string _sidebarTab0Text;
    [ObservableProperty]
    private string _sidebarTab1Text;
    [ObservableProperty]
    private string _sidebarTab2Text;
    [ObservableProperty]
    private string _sidebarTab3Text;
    [ObservableProperty]
    private string _sidebarTab4Text;
    [ObservableProperty]
    private string _sidebarTab5Text;
    [ObservableProperty]
    private string _sidebarTab6Text;
    [ObservableProperty]
    private string _sidebarTab7Text;

    // Category view headers
    [ObservableProperty]
    private string _tab7CategoryModule;
    [ObservableProperty]
    private string _tab7CategoryTitle;
    [ObservableProperty]
    private string _tab7CategoryDesc;
    
    // Bloatware buttons
    [ObservableProperty]
    private string _bloatwareScanButtonText;
    [ObservableProperty]
    private string _bloatwareSelectSafeButtonText;
    [ObservableProperty]
    private string _bloatwareDeselectAllButtonText;
    [ObservableProperty]
    private string _bloatwareUninstallButtonText;

    // Bloatware search + grid labels
    [ObservableProperty]
    private string _bloatwareSearchPlaceholder;
    [ObservableProperty]
    private string _bloatwareDetectedAppsLabel;
    [ObservableProperty]
    private string _bloatwareSelectedAppsLabel;
    [ObservableProperty]
    private string _bloatwareSingleUninstallText;
    [ObservableProperty]
    private string _bloatwareProtectedBadgeText;
    [ObservableProperty]
    private string _bloatwarePackagePrefix;

    // Sub-tab header labels
    [ObservableProperty] private string _subTabTelemetry;
    [ObservableProperty] private string _subTabSystemServices;
    [ObservableProperty] private string _subTabCleanup;
    [ObservableProperty] private string _subTabShell;

    // Hardware sub-tab header labels
    [ObservableProperty] private string _subTabAmdRyzen;
    [ObservableProperty] private string _subTabIntelCore;
    [ObservableProperty] private string _subTabNvidiaGpu;
}
