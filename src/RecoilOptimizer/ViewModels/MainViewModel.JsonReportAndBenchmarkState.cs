/*
 * Part of the main view model: it writes a one-shot JSON diagnostics snapshot built from the view
 * model's hardware, OS, latency and tweak properties, and holds the observable state flags and
 * latency values used by the DNS and DPC latency benchmarks. The report only reads that state, so
 * it reflects whatever values are set when it is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Exports a highly structured technical inspection report of hardware telemetry and active application configurations as JSON.
    /// </summary>
    public bool GenerateTechnicalReportJson(string filePath)
    {
        // Every exception inside is swallowed and becomes a false return, so callers learn only
        // success or failure.
        try
        {
            // Materialized once so that the counts and the tweak list below all come from the same
            // enumeration.
            var tweaks = GetAllTweaks().ToList();
            // Example: 10 tweaks, 7 compatible, 3 applied with one of those incompatible gives
            // AvailableParameters 7, ActiveOptimizations 2 and TotalInventoryCount 10.
            var appliedCompatibleTweaks = tweaks.Where(t => t.IsApplied && t.IsCompatible).ToList();

            // The anonymous type's property names become the JSON keys as written, since no naming
            // policy is set; EnabledTweaks holds every tweak with its flags, whether or not it is
            // applied.
            var diagnosticsReport = new
            {
                ApplicationName = "Recoil Optimizer",
                ApplicationVersion = "2.0.0-PRO",
                ReportTimestampUtc = DateTime.UtcNow.ToString("o"),
                HardwareConfiguration = new
                {
                    Processor = CpuModel,
                    GraphicsSubsystem = GpuModel,
                    SystemMemory = DetectedRam,
                    FormFactor = FormFactorName,
                    ActivePowerPlan = ActivePowerPlan
                },
                OperatingSystemConfiguration = new
                {
                    Platform = OperatingSystemName,
                    WindowsBuildNumber = WindowsBuildNumber,
                    IsWindows11 = IsWindows11
                },
                TelemetryState = new
                {
                    BaselineDpcLatencyUs = BaselineDpcLatencyMicroseconds,
                    CurrentBenchmarkLatencyUs = CurrentBenchmarkLatencyMicroseconds,
                    LatencyReductionPercentage = LatencyReductionText,
                    HighestLatencyDriver = HighestLatencyDriver
                },
                Statistics = new
                {
                    AvailableParameters = tweaks.Count(t => t.IsCompatible),
                    ActiveOptimizations = appliedCompatibleTweaks.Count,
                    TotalInventoryCount = tweaks.Count
                },
                EnabledTweaks = tweaks.Select(t => new
                {
                    Id = t.Id,
                    Name = t.EnglishName,
                    Category = t.Category,
                    RiskLevel = t.RiskLevel,
                    IsCompatible = t.IsCompatible,
                    IsApplied = t.IsApplied,
                    IsEnabled = t.IsEnabled,
                    SupportedOs = t.SupportedOs.ToString()
                }).ToList()
            };

            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonString = JsonSerializer.Serialize(diagnosticsReport, options);
            // Encoding.UTF8 writes a byte-order mark before the JSON, and an existing file at the
            // path is overwritten.
            File.WriteAllText(filePath, jsonString, Encoding.UTF8);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ── DNS ENGINE STATE ──
    [ObservableProperty]
    private bool _isDnsBenchmarking = false;

    [ObservableProperty]
    private bool _isFastestDnsApplied = false;

    // ── DPC LATENCY BENCHMARK STATE ──

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaselineDpcLatencyDisplay))]
    private double _baselineDpcLatencyMicroseconds = 0.0;

    /// <summary>
    /// Setting this also raises PropertyChanged for CurrentBenchmarkLatencyDisplay so bound views
    /// refresh the formatted text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentBenchmarkLatencyDisplay))]
    private double _currentBenchmarkLatencyMicroseconds = 0.0;

    [ObservableProperty]
    private bool _isDpcBenchmarking = false;

}
