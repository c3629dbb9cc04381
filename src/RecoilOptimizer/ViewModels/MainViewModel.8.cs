using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {



        [ObservableProperty]
        private double _progressValue;

    }
}
