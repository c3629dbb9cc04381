/*
 * Carries display-ready scan text and numbers, with defaults of "Unknown" labels, 1920x1080 at 60
 * Hz and a 0.5 ms timer that apply when a property is never set.
 */
namespace RecoilOptimizer.Models;

public class HardwareScanResult
{
    public string CpuModel { get; set; } = "Unknown CPU";
    public string CpuTopology { get; set; } = "Standard Topology";
    public string GpuModel { get; set; } = "Unknown GPU";
    public string Ram { get; set; } = "Unknown RAM";
    public string StorageDriveType { get; set; } = "NVMe SSD";
    public int RefreshRateHz { get; set; } = 60;
    public int ResolutionWidth { get; set; } = 1920;
    public int ResolutionHeight { get; set; } = 1080;
    /// <summary>
    /// A separate string, not built from ResolutionWidth and ResolutionHeight, so it must be set
    /// alongside them to stay consistent.
    /// </summary>
    public string DisplayResolution { get; set; } = "1920x1080";
    public int MaxRefreshRateHz { get; set; } = 60;
    public bool IsDisplayUnderclocked { get; set; }

    public double KernelTimerResolutionMs { get; set; } = 0.5;
    public string KernelTimerStatus { get; set; } = "0.500 ms (Bloqueado)";
}
