/*
 * Holds driver download progress state in fields that the MVVM Toolkit source generator turns into
 * bindable properties that raise change notifications.
 */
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
        private bool _isDriverDownloading;

    }
}
