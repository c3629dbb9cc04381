using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private double _liveRamPercent;

        [ObservableProperty]
        private string _liveCpuUsage = "Scanning...";

        [ObservableProperty]
        private string _liveRamUsage = "Scanning...";

        [ObservableProperty]
        private double _progressValue;

        [ObservableProperty]
        private double _progressMaximum = 4500;
    }
}
