using System.Windows;
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        [ObservableProperty]
        private string _detectedRam = "Scanning...";

        [ObservableProperty]
        private string _cpuModel = "Scanning...";

        [ObservableProperty]
        private string _gpuModel = "Scanning...";
    }
}
