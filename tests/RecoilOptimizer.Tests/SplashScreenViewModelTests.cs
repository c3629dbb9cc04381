using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.ViewModels;

namespace RecoilOptimizer.Tests;

public class SplashScreenViewModelTests
{
    [Fact]
    public async Task PreScan_ReportsWhatTheSourcesDetect()
    {
        var system = new FakeSystemUtilities
        {
            Cpu = "12th Gen Intel(R) Core(TM) i7-12700K", Gpu = "NVIDIA GeForce RTX 4070", Ram = "32 GB", Storage = "SSD", RefreshRate = 60
        };
        var display = new FakeDisplayGuardian(new DisplayInfo(@"\\.\DISPLAY1", "Monitor", 2560, 1440, 144, 165, true));
        var splash = new SplashScreenViewModel(system, display, new FakeLatencyDiagnostics(1.0));

        var result = await splash.RunScanSequenceAsync(fastMode: true);

        Assert.Equal("1.000 ms (Bloqueado)", result.KernelTimerStatus);
        Assert.Equal("12th Gen Intel(R) Core(TM) i7-12700K", result.CpuModel);
        Assert.StartsWith("Intel Hybrid", result.CpuTopology);
        Assert.EndsWith("(P-Core Lock Listo)", splash.CpuValue);
        Assert.Equal("NVIDIA GeForce RTX 4070", result.GpuModel);
        Assert.Equal("32 GB", result.Ram);
        Assert.Equal("SSD", result.StorageDriveType);
        Assert.Equal((144, 165, "2560x1440", true), (result.RefreshRateHz, result.MaxRefreshRateHz, result.DisplayResolution, result.IsDisplayUnderclocked));
        Assert.Equal("DESYNCED", splash.DisplayBadge);
        Assert.Equal(100.0, splash.ProgressPercentage);
    }

    [Fact]
    public async Task PreScan_FallsBackWhenASourceGivesNothing()
    {
        var system = new FakeSystemUtilities { RefreshRate = 75 };
        var display = new FakeDisplayGuardian(new DisplayInfo(@"\\.\DISPLAY1", "Monitor", 0, 0, 0, 0, false));
        var splash = new SplashScreenViewModel(system, display, new FakeLatencyDiagnostics(0));

        var result = await splash.RunScanSequenceAsync(fastMode: true);

        Assert.Equal(0.5, result.KernelTimerResolutionMs);
        Assert.Equal("Procesador de Alto Rendimiento", result.CpuModel);
        Assert.StartsWith("Standard Topology", result.CpuTopology);
        Assert.Equal("Adaptador Gráfico Direct3D", result.GpuModel);
        Assert.Equal("16.0 GB RAM", result.Ram);
        Assert.Equal("NVMe SSD", result.StorageDriveType);
        Assert.Equal((75, 75, "1920x1080"), (result.RefreshRateHz, result.MaxRefreshRateHz, result.DisplayResolution));
        Assert.Equal("SYNCHRONIZED", splash.DisplayBadge);
    }
}
