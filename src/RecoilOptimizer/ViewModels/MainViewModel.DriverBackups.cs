using System.Windows;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        // --- Driver Sentinel & Backup ---
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private int _backedUpDriversCount;
    }
}
