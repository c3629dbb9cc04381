/*
 * Holds part of the main view model's bindable state as private fields, from which the
 * CommunityToolkit source generator builds public properties that raise change notifications when
 * set. Only the busy flag is tied to commands: changing it makes seven commands re-check whether
 * they can run.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Windows;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool _isScanningBloatware;

    [ObservableProperty]
    private bool _isUninstallingBloatware;

    /// <summary>
    /// Generated setters raise PropertyChanged only when the new value differs from the current
    /// one, so assigning the same count again does not refresh bindings.
    /// </summary>
    [ObservableProperty]
    private int _detectedBloatwareCount;

    [ObservableProperty]
    private int _selectedBloatwareCount;

    /// <summary>
    /// Set IsBusy through the generated property, not this field. Only the property setter fires
    /// the CanExecuteChanged notifications, so writing the field directly leaves controls bound to
    /// these commands stale.
    /// </summary>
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
    private int _selectedTabIndex;

    [ObservableProperty]
    private int _selectedCpuTabIndex;

    [ObservableProperty]
    private int _selectedPrivacyTabIndex;

    [ObservableProperty]
    private bool _showSuccessBanner;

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
    private bool _isCyberThemeEnabled;

    [ObservableProperty]
    private bool _isGraphiteThemeEnabled;

}
