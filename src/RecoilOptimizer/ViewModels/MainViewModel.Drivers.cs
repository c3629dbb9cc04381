using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Services;
using RecoilOptimizer.Views.Dialogs;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        // --- Downloader Tracking ---
        [ObservableProperty]
        private double _driverDownloadPercentage;

        [ObservableProperty]
        private string _driverDownloadSpeed = "0.0 MB/s";

        [ObservableProperty]
        private bool _isDriverDownloading;

        [ObservableProperty]
        private string _driverDownloadDetails = string.Empty;
    }
}
