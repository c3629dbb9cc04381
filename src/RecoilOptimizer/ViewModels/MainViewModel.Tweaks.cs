namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel
{
    // Tweak catalogue: written by issue 7 (which replaces this file).
    private void InitializeTweaks()
    {
    }
}
