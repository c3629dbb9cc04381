/*
 * Holds a single laptop flag, exposed as a generated IsLaptop property with change notification.
 */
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

    }
}
