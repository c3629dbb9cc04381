using System.Collections.Concurrent;
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        [ObservableProperty]
        private double _cpuTemperatureCelsius;

        [ObservableProperty]
        private bool _isThermalThrottling;

        [ObservableProperty]
        private string _thermalStatusBadge = "⚡ NORMAL";

        [ObservableProperty]
        private string _thermalStatusColor = "#FF10FFF7";
    }
}
