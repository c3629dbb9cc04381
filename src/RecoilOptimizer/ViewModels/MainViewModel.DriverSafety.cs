using System.Windows;
using RecoilOptimizer.Services;
using RecoilOptimizer.Utilities;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        // --- Driver Sentinel & Backup ---
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private int _backedUpDriversCount;
    }
}
