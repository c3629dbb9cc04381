using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Tests;

/// <summary>Datos del equipo fijados por la prueba.</summary>
public sealed class FakeSystemUtilities : ISystemUtilities
{
    public string Cpu { get; init; } = string.Empty;
    public string Gpu { get; init; } = string.Empty;
    public string Ram { get; init; } = string.Empty;
    public string Storage { get; init; } = string.Empty;
    public int RefreshRate { get; init; }
    public bool Laptop { get; init; }
    public List<string> ActivatedPlans { get; } = new();

    public string GetOperatingSystemName() => "Windows 11 Pro 24H2 (Build 26100)";
    public int GetWindowsBuildNumber() => 26100;
    public bool IsWindows11() => true;
    public string GetCpuModel() => Cpu;
    public string GetGpuModel() => Gpu;
    public string GetSystemRam() => Ram;
    public double GetSystemRamGb() => 0;
    public string GetStorageDriveType() => Storage;
    public int GetPrimaryDisplayRefreshRate() => RefreshRate;
    public bool IsLaptop() => Laptop;
    public bool IsBitLockerActive() => false;
    public bool IsAdministrator() => true;
    public bool ActivatePowerPlanByRegex(string namePattern)
    {
        ActivatedPlans.Add(namePattern);
        return false;
    }
    public bool CreateRestorePoint(string description) => false;
    public bool GenerateRevertCommandsScript(string outputPath) => false;
}

/// <summary>Monitor principal fijado por la prueba.</summary>
public sealed class FakeDisplayGuardian(DisplayInfo primary) : IDisplayGuardianService
{
    public DisplayInfo GetPrimaryDisplayInfo() => primary;
}

/// <summary>Diagnóstico de latencia con una resolución de temporizador fijada por la prueba.</summary>
public sealed class FakeLatencyDiagnostics(double timerResolutionMs) : ILatencyDiagnosticService
{
    public double CurrentDpcLatencyMicroseconds => 0;
    public double PeakDpcLatencyMicroseconds => 0;
    public string LatencyStatus => string.Empty;
    public string HighestLatencyDriver => string.Empty;
    public double HighestDriverLatencyMicroseconds => 0;
    public bool IsRunning => false;
    public double BaselineDpcLatencyMicroseconds { get; set; }
    public double OptimizedDpcLatencyMicroseconds { get; set; }
    public event EventHandler<LatencySampleEventArgs>? SampleUpdated { add { } remove { } }
    public void Start() { }
    public void Stop() { }
    public void ResetPeak() { }
    public void SetLanguage(string languageCode) { }
    public double GetKernelTimerResolutionMs() => timerResolutionMs;
    public Task<(double GeoMean, double Peak, double Score)> RunBenchmarkAsync(int durationSeconds = 3, CancellationToken cancellationToken = default) =>
        Task.FromResult((0d, 0d, 0d));
    public void Dispose() { }
}
