using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private string _sidebarGuardianTitle = null!;
        [ObservableProperty]
        private string _sidebarGuardianBadge = null!;
        [ObservableProperty]
        private string _sidebarGuardianHeading = null!;
        [ObservableProperty]
        private string _sidebarGuardianDesc = null!;

        [ObservableProperty] private string _tab0CategoryModule = null!;
        [ObservableProperty] private string _tab0CategoryTitle = null!;
        [ObservableProperty] private string _tab0CategoryDesc = null!;
        [ObservableProperty] private string _tab1CategoryModule = null!;
        [ObservableProperty] private string _tab1CategoryTitle = null!;
        [ObservableProperty] private string _tab1CategoryDesc = null!;
        [ObservableProperty] private string _tab2CategoryModule = null!;
        [ObservableProperty] private string _tab2CategoryTitle = null!;
        [ObservableProperty] private string _tab2CategoryDesc = null!;
        [ObservableProperty] private string _tab3CategoryModule = null!;
        [ObservableProperty] private string _tab3CategoryTitle = null!;
        [ObservableProperty] private string _tab3CategoryDesc = null!;
        [ObservableProperty] private string _tab4CategoryModule = null!;
        [ObservableProperty] private string _tab4CategoryTitle = null!;
        [ObservableProperty] private string _tab4CategoryDesc = null!;
        [ObservableProperty] private string _tab5CategoryModule = null!;
        [ObservableProperty] private string _tab5CategoryTitle = null!;
        [ObservableProperty] private string _tab5CategoryDesc = null!;
        [ObservableProperty] private string _tab6CategoryModule = null!;
        [ObservableProperty] private string _tab6CategoryTitle = null!;
        [ObservableProperty] private string _tab6CategoryDesc = null!;

        [ObservableProperty]
        private string _scanDriversButtonText = null!;

        [ObservableProperty]
        private string _updateAllDriversButtonText = null!;

        [ObservableProperty]
        private string _totalDevicesLabelText = null!;

        [ObservableProperty]
        private string _missingDriversLabelText = null!;

        [ObservableProperty]
        private string _availableUpdatesLabelText = null!;

        [ObservableProperty]
        private string _disabledDriversLabelText = null!;

        [ObservableProperty]
        private string _subTabGeneralCpu = null!;
    }
}
