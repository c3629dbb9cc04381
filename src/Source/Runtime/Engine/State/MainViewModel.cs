namespace RecoilOptimizer.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using System;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string _appliedLabelText = "---";
    [ObservableProperty] private string _readyMessageText = "---";

    [ObservableProperty] private string _healthScoreLabelText = "SYSTEM HEALTH SCORE";
    [ObservableProperty] private string _preFlightTitleText = "PRE-FLIGHT CHECKLIST";
    [ObservableProperty] private string _preFlightSubtitleText = "Review planned tweaks before applying";

    [ObservableProperty] private string _preFlightSelectedTweaksLabel = "SELECTED TWEAKS";
    [ObservableProperty] private string _preFlightBackupProtectedLabel = "BACKUP PROTECTED";
    [ObservableProperty] private string _preFlightBackupProtectedDesc = "Highly recommended";
    [ObservableProperty] private string _preFlightRestorePointLabel = "RESTORE POINT";
    [ObservableProperty] private string _preFlightRestorePointDesc = "DISABLED BY WINDOWS";
    [ObservableProperty] private string _preFlightHardwareAuditLabel = "HARDWARE & KERNEL AUDIT";

    [ObservableProperty] private string _preFlightCancelButtonText = "CANCEL";
    [ObservableProperty] private string _preFlightConfirmButtonText = "PROCEED & APPLY";

    [ObservableProperty] private string _restartDialogTitleText = "RESTART RECOMMENDED";
    [ObservableProperty] private string _restartDialogMessageText = "Hardware and kernel optimizations are active but require a system restart. Restart now to secure a clean boot state.";
    [ObservableProperty] private string _restartDialogNowButtonText = "NOW";
    [ObservableProperty] private string _restartDialogLaterButtonText = "LATER";

    [ObservableProperty] private string _watchdogChipTitle = "C-STATES";
    [ObservableProperty] private string _watchdogChipValue = "Active";

    [ObservableProperty] private string _governorChipTitle = "GOVERNOR";
    [ObservableProperty] private string _governorChipValue = "Balanced";

    [ObservableProperty] private string _topologyChipTitle = "TOPOLOGY";
    [ObservableProperty] private string _topologyChipValue = "UMA-QOS";

    [ObservableProperty] private string _guardianChipTitle = "GUARDIAN";
    [ObservableProperty] private string _guardianChipValue = "Inactive";

    [ObservableProperty] private string _kernelSyncText = "Kernel Sync Tool";
    [ObservableProperty] private string _kernelSyncLockText = "Secured";

    [ObservableProperty] private string _cpuActivityTitle = "GLOBAL CPU ACTIVITY";
    [ObservableProperty] private string _memoryLoadTitle = "MEMORY LOAD";
    [ObservableProperty] private string _powerProfileTitle = "ACTIVE POWER PROFILE";
    [ObservableProperty] private string _powerProfileStatus = "Balanced";
    [ObservableProperty] private string _powerPlanDetails = "...";
}
