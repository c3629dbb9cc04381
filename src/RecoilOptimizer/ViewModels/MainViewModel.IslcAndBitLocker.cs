/*
 * Holds two flags, exposed as generated IsIslcEnabled and IsBitLockerActive properties; each
 * raises PropertyChanged independently of the other when set.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RecoilOptimizer.Services;
using RecoilOptimizer.Views.Dialogs;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        [ObservableProperty]
        private bool _isIslcEnabled;

        [ObservableProperty]
        private bool _isBitLockerActive;
    }
}
