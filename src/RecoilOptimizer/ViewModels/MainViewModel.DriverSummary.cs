/*
 * Holds the driver scan counters and a scanning flag; each field gains a generated PascalCase
 * property whose setter raises PropertyChanged only when the new value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        // --- Driver Summary & Catalog Status ---
        [ObservableProperty]
        private int _totalDevicesCount;

        [ObservableProperty]
        private int _missingDriversCount;

        [ObservableProperty]
        private int _disabledDriversCount;

        [ObservableProperty]
        private int _recommendedDisableCount;

        [ObservableProperty]
        private int _availableUpdatesCount;


        /// <summary>
        /// Setting the generated IsDriverScanning property leaves the counters above unchanged.
        /// </summary>
        [ObservableProperty]
        private bool _isDriverScanning;


    }
}
