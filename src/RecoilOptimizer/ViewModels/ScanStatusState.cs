/*
 * Defines three scan status values; Pending is the default, being zero.
 */
namespace RecoilOptimizer.ViewModels
{
    public enum ScanStatusState
    {
        Pending,
        Scanning,
        Completed
    }
}
