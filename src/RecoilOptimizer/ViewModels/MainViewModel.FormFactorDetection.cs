using System.Windows;
using System.ServiceProcess;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        [ObservableProperty]
        private bool _isLaptop;

        [ObservableProperty]
        private string _chassisType = "Desktop PC Mothership";

        [ObservableProperty]
        private string _formFactorBadge = "🖥️ DESKTOP PC";

        [ObservableProperty]
        private string _formFactorName = "Desktop";

        [ObservableProperty]
        private int _displayRefreshRateHz = 60;

        [ObservableProperty]
        private string _storageDriveType = "Unknown";
    }
}
