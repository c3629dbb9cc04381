/*
 * Holds one flag, exposed as a generated IsDriverSentinelTaskEnabled property that notifies
 * bindings when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel
    {
        [ObservableProperty]
        private bool _isDriverSentinelTaskEnabled;
    }
}
