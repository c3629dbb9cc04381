using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Engine;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel
{
    // ── Injected services (assigned by the constructor in MainViewModel.PropertiesAndConstructor.cs) ──
    private readonly IRegistryService _registryService;
    private readonly IProcessRunner _processRunner;
    private readonly IServiceManager _serviceManager;
    private readonly ISystemUtilities _systemUtilities;
    private readonly ILatencyDiagnosticService _latencyDiagnosticService;
    private readonly IDriverManagerService _driverManagerService;
    private readonly IThermalSentinelService _thermalSentinelService;
    private readonly IDisplayGuardianService _displayGuardianService;
    private readonly IDnsBenchmarkService _dnsBenchmarkService;
    private readonly IOptimizationEngine _optimizationEngine;
    private readonly IProfilePortabilityService _profilePortabilityService;
    private readonly IBloatwareManagerService _bloatwareManagerService;

    // ── Event handlers kept so Dispose can unsubscribe them ──
    private readonly Action<string> _bloatwareLogHandler;
    private readonly Action<string> _driverScanProgressHandler;
    private readonly Action<DriverDownloadProgress> _driverDownloadProgressHandler;
    private readonly Action<double, bool> _thermalStatusHandler;
    private readonly Action<int, string> _jitterUpdatedHandler;

    // ── Session state ──
    private CancellationTokenSource? _activeCts;
    private bool _hasCreatedRestorePoint;
    private bool _disposed;

    private const int MaxLogLines = 500;
    private const int DpcHistoryLength = 16;
    private const double SparklineWidth = 300.0;
    private const double SparklineHeight = 40.0;

    private Timer? _liveMetricsTimer;
    private readonly object _liveMetricsGate = new();
    private long _prevIdleTime, _prevKernelTime, _prevUserTime;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    // ── Derived display properties ──
    public Brush LatencyStatusBrush => GetLatencyBrush(CurrentDpcLatencyMicroseconds);

    public string LatencyReductionDisplay =>
        string.IsNullOrWhiteSpace(LatencyReductionText) || LatencyReductionText == "--"
            ? "--"
            : LatencyReductionText.StartsWith('-') ? "↑ " + LatencyReductionText.TrimStart('-') : "↓ " + LatencyReductionText;

    public string BaselineDpcLatencyDisplay => FormatMicroseconds(BaselineDpcLatencyMicroseconds);

    public string CurrentBenchmarkLatencyDisplay => FormatMicroseconds(CurrentBenchmarkLatencyMicroseconds);

    private static string FormatMicroseconds(double us) =>
        us > 0 ? us.ToString("0.0", CultureInfo.InvariantCulture) + " µs" : "--";

    private static readonly Brush LatencyGoodBrush = CreateFrozenBrush(0x10, 0xB9, 0x81);
    private static readonly Brush LatencyWarnBrush = CreateFrozenBrush(0xF5, 0x9E, 0x0B);
    private static readonly Brush LatencyBadBrush = CreateFrozenBrush(0xEF, 0x44, 0x44);

    private static Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Green under 100 µs, amber under 500 µs, red above (DPC latency thresholds).</summary>
    internal static Brush GetLatencyBrush(double dpcMicroseconds) =>
        dpcMicroseconds < 100 ? LatencyGoodBrush : dpcMicroseconds < 500 ? LatencyWarnBrush : LatencyBadBrush;

    // ── Logging & dispatch ──
    public void AddLog(string message)
    {
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        DispatchIfNecessary(() =>
        {
            lock (_logsLock)
            {
                OperationLogs.Add(line);
                while (OperationLogs.Count > MaxLogLines)
                {
                    OperationLogs.RemoveAt(0);
                }
            }
        });
    }

    private static void DispatchIfNecessary(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else if (!dispatcher.HasShutdownStarted)
        {
            dispatcher.Invoke(action);
        }
    }

    // ── Hardware detection & live metrics ──
    private async void DetectHardwareAsync()
    {
        bool isEs = CurrentLanguage == "ES";
        try
        {
            var hw = await Task.Run(() =>
            {
                DisplayInfo? display = null;
                try { display = _displayGuardianService.GetPrimaryDisplayInfo(); }
                catch (Exception ex) { AddLog($"[Display Guardian] {ex.Message}"); }
                UpdateActivePowerPlan();

                return (Cpu: _systemUtilities.GetCpuModel(), Gpu: _systemUtilities.GetGpuModel(), Ram: _systemUtilities.GetSystemRam(),
                        Storage: _systemUtilities.GetStorageDriveType(), Laptop: _systemUtilities.IsLaptop(),
                        RefreshHz: _systemUtilities.GetPrimaryDisplayRefreshRate(), BitLocker: _systemUtilities.IsBitLockerActive(),
                        Display: display);
            });

            DispatchIfNecessary(() =>
            {
                CpuModel = hw.Cpu;
                GpuModel = hw.Gpu;
                DetectedRam = hw.Ram;
                StorageDriveType = hw.Storage;
                IsLaptop = hw.Laptop;
                IsBitLockerActive = hw.BitLocker;
                if (hw.RefreshHz > 0) DisplayRefreshRateHz = hw.RefreshHz;

                if (hw.Display != null)
                {
                    var d = hw.Display;
                    DisplayResolutionText = $"{d.CurrentWidth}x{d.CurrentHeight}";
                    MaxSupportedRefreshRateHz = d.MaxRefreshRate;
                    IsDisplayUnderclocked = d.IsUnderclocked;
                    DisplayGuardianStatus = d.IsUnderclocked
                        ? (isEs ? $"{d.CurrentRefreshRate}Hz de {d.MaxRefreshRate}Hz (Subutilizado)" : $"{d.CurrentRefreshRate}Hz of {d.MaxRefreshRate}Hz (Underclocked)")
                        : (isEs ? $"{d.CurrentRefreshRate}Hz (Sincronizado)" : $"{d.CurrentRefreshRate}Hz (Synchronized)");
                }

                GovernorAgent.SetCpuModel(hw.Cpu);
                EvaluateHardwareCompatibility();
                UpdateTotalCount();
            });

            AddLog(isEs
                ? $"[Hardware] Detectado: {hw.Cpu} | {hw.Gpu} | {hw.Ram} | {hw.Storage} | {DisplayRefreshRateHz}Hz"
                : $"[Hardware] Detected: {hw.Cpu} | {hw.Gpu} | {hw.Ram} | {hw.Storage} | {DisplayRefreshRateHz}Hz");
        }
        catch (Exception ex)
        {
            AddLog(isEs ? $"[Hardware ERROR] Falló la detección de hardware: {ex.Message}" : $"[Hardware ERROR] Hardware detection failed: {ex.Message}");
        }
    }

    /// <summary>Reads the active plan's name: the text in parentheses of 'powercfg /getactivescheme'.</summary>
    private void UpdateActivePowerPlan()
    {
        string output = _processRunner.Run("powercfg.exe", "/getactivescheme", 15000).StandardOutput;
        int open = output.IndexOf('('), close = output.LastIndexOf(')');
        if (open >= 0 && close > open) DispatchIfNecessary(() => ActivePowerPlan = output[(open + 1)..close]);
    }

    private void StartLiveMetricsTimer()
    {
        _liveMetricsTimer ??= new Timer(_ => SampleLiveMetrics(), null, 0, 1000);
    }

    private void SampleLiveMetrics()
    {
        double? cpuPercent = null;
        lock (_liveMetricsGate)
        {
            if (GetSystemTimes(out long idle, out long kernel, out long user))
            {
                // Kernel time includes idle time.
                long total = (kernel - _prevKernelTime) + (user - _prevUserTime);
                long idleDelta = idle - _prevIdleTime;
                if (_prevKernelTime != 0 && total > 0)
                {
                    cpuPercent = Math.Clamp(100.0 * (total - idleDelta) / total, 0, 100);
                }
                _prevIdleTime = idle;
                _prevKernelTime = kernel;
                _prevUserTime = user;
            }
        }

        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        bool memOk = GlobalMemoryStatusEx(ref mem) && mem.ullTotalPhys > 0;

        DispatchIfNecessary(() =>
        {
            if (cpuPercent.HasValue)
            {
                LiveCpuPercent = Math.Round(cpuPercent.Value);
                LiveCpuUsage = $"CPU: {LiveCpuPercent:0}%";
            }
            if (memOk)
            {
                const double gb = 1024.0 * 1024.0 * 1024.0;
                LiveRamPercent = mem.dwMemoryLoad;
                LiveRamUsage = string.Format(CultureInfo.InvariantCulture, "RAM: {0:0.0} / {1:0} GB",
                    (mem.ullTotalPhys - mem.ullAvailPhys) / gb, mem.ullTotalPhys / gb);
            }
        });
    }

    // ── Event handlers ──
    private void OnTweakPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TweakItem.IsEnabled) or nameof(TweakItem.IsApplied) or nameof(TweakItem.IsCompatible))
        {
            DispatchIfNecessary(() => TweaksToApplyCount = GetAllTweaks().Count(t => t.IsEnabled && t.IsCompatible && !t.IsApplied));
            UpdateTotalCount();
        }
    }

    private void OnLatencySampleUpdated(object? sender, LatencySampleEventArgs e)
    {
        DispatchIfNecessary(() =>
        {
            CurrentDpcLatencyMicroseconds = e.CurrentDpcLatencyMicroseconds;
            LatencyStatus = e.LatencyStatus;
            HighestLatencyDriver = e.HighestLatencyDriver;
            HighestDriverLatencyMicroseconds = e.HighestDriverLatencyMicroseconds;
            TrackDpcStats(e.CurrentDpcLatencyMicroseconds, e.PeakDpcLatencyMicroseconds, false);
        });
    }

    /// <summary>Keeps the last DPC samples, the peak, and the sparkline polyline; (-1, -1, true) clears them.</summary>
    private void TrackDpcStats(double currentUs, double peakUs, bool reset)
    {
        DispatchIfNecessary(() =>
        {
            if (reset)
            {
                _dpcHistoryQueue.Clear();
                _latencyDiagnosticService.ResetPeak();
                PeakDpcLatencyMicroseconds = 0;
                DpcSparklinePoints = string.Empty;
                return;
            }

            if (currentUs < 0) return;
            _dpcHistoryQueue.Enqueue(currentUs);
            while (_dpcHistoryQueue.Count > DpcHistoryLength)
            {
                _dpcHistoryQueue.Dequeue();
            }

            PeakDpcLatencyMicroseconds = Math.Max(PeakDpcLatencyMicroseconds, Math.Max(currentUs, peakUs));
            DpcSparklinePoints = BuildSparklinePoints(_dpcHistoryQueue.ToArray());
        });
    }

    /// <summary>"x,y x,y …" over a 300×40 box, newest sample on the right, scaled to at least 50 µs.</summary>
    internal static string BuildSparklinePoints(double[] samples)
    {
        if (samples.Length == 0) return string.Empty;
        double step = SparklineWidth / (DpcHistoryLength - 1);
        double scale = Math.Max(50.0, samples.Max());
        int offset = DpcHistoryLength - samples.Length;
        return string.Join(" ", samples.Select((v, i) => string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#}",
            (offset + i) * step, SparklineHeight - Math.Min(v, scale) / scale * (SparklineHeight - 4))));
    }

    // ── Logic bodies of the MainViewModel.ChangeHandlersAndCommands.cs command wrappers ──
    private async Task RunDpcBenchmarkLogicAsync()
    {
        if (IsDpcBenchmarking) return;
        IsDpcBenchmarking = true;
        bool isEs = CurrentLanguage == "ES";
        string idleButtonText = DpcBenchmarkButtonText;
        DpcBenchmarkButtonText = isEs ? "⏳ MIDIENDO DPC..." : "⏳ MEASURING DPC...";
        bool isBaseline = BaselineDpcLatencyMicroseconds <= 0;
        AddLog(isBaseline
            ? (isEs ? "[Benchmark DPC] Midiendo línea base (antes de optimizar)..." : "[DPC Benchmark] Measuring baseline (before optimizing)...")
            : (isEs ? "[Benchmark DPC] Midiendo latencia actual (después de optimizar)..." : "[DPC Benchmark] Measuring current latency (after optimizing)..."));

        try
        {
            var (geoMean, peak, score) = await _latencyDiagnosticService.RunBenchmarkAsync();
            string msg;
            if (isBaseline)
            {
                BaselineDpcLatencyMicroseconds = geoMean;
                _latencyDiagnosticService.BaselineDpcLatencyMicroseconds = geoMean;
                msg = isEs
                    ? $"[Benchmark DPC] Línea base: {BaselineDpcLatencyDisplay} (pico {peak:0.0} µs, puntuación {score:0})."
                    : $"[DPC Benchmark] Baseline: {BaselineDpcLatencyDisplay} (peak {peak:0.0} µs, score {score:0}).";
            }
            else
            {
                CurrentBenchmarkLatencyMicroseconds = geoMean;
                _latencyDiagnosticService.OptimizedDpcLatencyMicroseconds = geoMean;
                double reduction = (BaselineDpcLatencyMicroseconds - geoMean) / BaselineDpcLatencyMicroseconds * 100.0;
                LatencyReductionText = reduction.ToString("0.0", CultureInfo.InvariantCulture) + "%";
                msg = isEs
                    ? $"[Benchmark DPC] Antes: {BaselineDpcLatencyDisplay} | Después: {CurrentBenchmarkLatencyDisplay} | Reducción: {LatencyReductionDisplay}"
                    : $"[DPC Benchmark] Before: {BaselineDpcLatencyDisplay} | After: {CurrentBenchmarkLatencyDisplay} | Reduction: {LatencyReductionDisplay}";
            }

            AddLog(msg);
            SuccessBannerText = msg;
            ShowSuccessBanner = true;
            _ = Task.Run(async () =>
            {
                await Task.Delay(3500);
                DispatchIfNecessary(() => ShowSuccessBanner = false);
            });
        }
        catch (Exception ex)
        {
            AddLog(isEs ? $"[Benchmark DPC ERROR] {ex.Message}" : $"[DPC Benchmark ERROR] {ex.Message}");
        }
        finally
        {
            DpcBenchmarkButtonText = idleButtonText;
            IsDpcBenchmarking = false;
        }
    }

    private async Task DisableBitLockerLogicAsync()
    {
        bool isEs = CurrentLanguage == "ES";
        if (!_systemUtilities.IsAdministrator())
        {
            ShowLogs = true;
            AddLog(isEs
                ? "[BitLocker] Se requieren permisos de Administrador para desactivar BitLocker."
                : "[BitLocker] Administrator privileges are required to turn off BitLocker.");
            return;
        }

        string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        if (!IsHeadless && Application.Current != null)
        {
            var answer = MessageBox.Show(
                isEs
                    ? $"Se desactivará BitLocker en {drive} y la unidad se descifrará en segundo plano (puede tardar horas). ¿Continuar?"
                    : $"BitLocker will be turned off on {drive} and the drive will be decrypted in the background (this may take hours). Continue?",
                "BitLocker", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
        }

        ShowLogs = true;
        AddLog(isEs ? $"[BitLocker] Ejecutando manage-bde -off {drive}..." : $"[BitLocker] Running manage-bde -off {drive}...");
        try
        {
            var result = await _processRunner.RunAsync("manage-bde.exe", $"-off {drive}", 60000);
            AddLog(result.ExitCode == 0
                ? (isEs ? "[BitLocker] Descifrado iniciado. Windows lo completará en segundo plano." : "[BitLocker] Decryption started. Windows will finish it in the background.")
                : (isEs ? $"[BitLocker] manage-bde falló (código {result.ExitCode}): {result.StandardError}{result.StandardOutput}" : $"[BitLocker] manage-bde failed (code {result.ExitCode}): {result.StandardError}{result.StandardOutput}"));
            IsBitLockerActive = await Task.Run(() => _systemUtilities.IsBitLockerActive());
        }
        catch (Exception ex)
        {
            AddLog($"[BitLocker ERROR] {ex.Message}");
        }
    }

    private void ToggleLogsLogic() => ShowLogs = !ShowLogs;

    // ── Repair commands (targets of RunNetworkRepairCommand / RunXboxRepairCommand) ──
    [RelayCommand]
    private async Task RunNetworkRepairAsync()
    {
        if (IsNetworkRepairRunning) return;
        bool isEs = CurrentLanguage == "ES";
        if (!_systemUtilities.IsAdministrator())
        {
            NetworkRepairStatusText = isEs ? "Requiere Administrador" : "Administrator rights required";
            AddLog(isEs ? "[Red] Se requieren permisos de Administrador para sanear la red." : "[Network] Administrator privileges are required to repair the network.");
            return;
        }

        IsNetworkRepairRunning = true;
        ShowLogs = true;
        var steps = new (string File, string Args, string Es, string En)[]
        {
            ("netsh.exe", "winsock reset", "Restableciendo catálogo Winsock...", "Resetting Winsock catalog..."),
            ("netsh.exe", "int ip reset", "Restableciendo pila TCP/IP...", "Resetting TCP/IP stack..."),
            ("ipconfig.exe", "/flushdns", "Vaciando caché DNS...", "Flushing DNS cache..."),
        };

        try
        {
            int failed = await RunRepairStepsAsync(steps, isEs, text => NetworkRepairStatusText = text, isEs ? "[Red]" : "[Network]");
            NetworkRepairStatusText = failed == 0
                ? (isEs ? "Red saneada. Reinicia el equipo para completar el restablecimiento." : "Network repaired. Restart the PC to complete the reset.")
                : (isEs ? $"Reparación terminada con {failed} error(es). Revisa el registro." : $"Repair finished with {failed} error(s). Check the log.");
            AddLog((isEs ? "[Red] " : "[Network] ") + NetworkRepairStatusText);
        }
        catch (Exception ex)
        {
            NetworkRepairStatusText = isEs ? $"Error: {ex.Message}" : $"Error: {ex.Message}";
            AddLog((isEs ? "[Red ERROR] " : "[Network ERROR] ") + ex.Message);
        }
        finally
        {
            IsNetworkRepairRunning = false;
        }
    }

    [RelayCommand]
    private async Task RunXboxRepairAsync()
    {
        if (IsXboxRepairRunning) return;
        bool isEs = CurrentLanguage == "ES";
        if (!_systemUtilities.IsAdministrator())
        {
            XboxRepairStatusText = isEs ? "Requiere Administrador" : "Administrator rights required";
            AddLog(isEs ? "[Xbox] Se requieren permisos de Administrador para reparar Xbox Live." : "[Xbox] Administrator privileges are required to repair Xbox Live.");
            return;
        }

        IsXboxRepairRunning = true;
        ShowLogs = true;
        int failed = 0;
        try
        {
            // Xbox Live authentication, game saves, networking, accessories and IP Helper (Teredo).
            foreach (var service in new[] { "XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc", "iphlpsvc" })
            {
                if (!_serviceManager.ServiceExists(service)) continue;
                XboxRepairStatusText = isEs ? $"Habilitando e iniciando {service}..." : $"Enabling and starting {service}...";
                AddLog("[Xbox] " + XboxRepairStatusText);
                if (!await _serviceManager.EnableAndStartServiceAsync(service))
                {
                    failed++;
                    AddLog(isEs ? $"[Xbox] No se pudo iniciar {service}." : $"[Xbox] Could not start {service}.");
                }
            }

            var steps = new (string File, string Args, string Es, string En)[]
            {
                ("netsh.exe", "int teredo set state type=default", "Restableciendo Teredo...", "Resetting Teredo..."),
            };
            failed += await RunRepairStepsAsync(steps, isEs, text => XboxRepairStatusText = text, "[Xbox]");

            XboxRepairStatusText = failed == 0
                ? (isEs ? "Servicios de Xbox Live y Teredo reparados." : "Xbox Live services and Teredo repaired.")
                : (isEs ? $"Reparación terminada con {failed} error(es). Revisa el registro." : $"Repair finished with {failed} error(s). Check the log.");
            AddLog("[Xbox] " + XboxRepairStatusText);
        }
        catch (Exception ex)
        {
            XboxRepairStatusText = $"Error: {ex.Message}";
            AddLog("[Xbox ERROR] " + ex.Message);
        }
        finally
        {
            IsXboxRepairRunning = false;
        }
    }

    /// <summary>Runs each command through the process runner, reporting progress; returns how many failed.</summary>
    private async Task<int> RunRepairStepsAsync((string File, string Args, string Es, string En)[] steps, bool isEs, Action<string> setStatus, string logTag)
    {
        int failed = 0;
        foreach (var step in steps)
        {
            string text = isEs ? step.Es : step.En;
            setStatus(text);
            AddLog($"{logTag} {text}");
            var result = await _processRunner.RunAsync(step.File, step.Args, 30000);
            if (result.ExitCode != 0)
            {
                failed++;
                AddLog($"{logTag} {step.File} {step.Args} → {result.ExitCode}: {result.StandardError}{result.StandardOutput}".TrimEnd());
            }
        }
        return failed;
    }

    // ── Status texts ──
    private void UpdateFormFactorBadge()
    {
        bool isEs = CurrentLanguage == "ES";
        if (IsLaptop)
        {
            FormFactorBadge = isEs ? "💻 PORTÁTIL" : "💻 LAPTOP";
            FormFactorName = isEs ? "Portátil / Laptop" : "Laptop";
        }
        else
        {
            FormFactorBadge = isEs ? "🖥️ PC DE ESCRITORIO" : "🖥️ DESKTOP PC";
            FormFactorName = isEs ? "PC de Escritorio / Desktop" : "Desktop PC";
        }
        ChassisType = FormFactorName;
    }

    private void UpdateMultiAgentBusStatus()
    {
        bool isEs = CurrentLanguage == "ES";
        bool governorRunning = GovernorAgent.IsRunning;
        int online = new[] { _latencyDiagnosticService.IsRunning, _thermalSentinelService.IsRunning, governorRunning, IsIslcEnabled }.Count(x => x);
        string timer = VerifiedTimerResolutionMs.ToString("0.000", CultureInfo.InvariantCulture);
        int snapshots = RollbackGuardian.AvailableSnapshots.Count;

        KernelServicesSubtitle = isEs ? $"{online} ACTIVOS" : $"{online} ONLINE";
        GovernorChipValue = governorRunning ? (isEs ? "ACTIVA" : "READY") : (isEs ? "INACTIVA" : "OFF");
        MultiAgentBusStatus = isEs
            ? $"Servicios Kernel: {online} en línea - {timer}ms Bloqueado | Detección de Juegos {(governorRunning ? "Lista" : "Inactiva")} | iSLC {(IsIslcEnabled ? "Activo" : "En espera")} | Topología OK | Rollback Listo ({snapshots})"
            : $"Kernel Services: {online} Online - {timer}ms Locked | Game Detection {(governorRunning ? "Ready" : "Off")} | iSLC {(IsIslcEnabled ? "Active" : "Standby")} | Topology Sentinel OK | Rollback Ready ({snapshots})";
    }

    private void UpdateVisibleBloatwareCount()
    {
        DispatchIfNecessary(() =>
        {
            DetectedBloatwareCount = DetectedBloatwareApps.Count(a => a.IsVisible);
            UpdateSelectedBloatwareCount();
        });
    }

    // ── IDisposable ──
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _liveMetricsTimer?.Dispose();
        _liveMetricsTimer = null;
        try { _activeCts?.Cancel(); } catch (ObjectDisposedException) { }

        _bloatwareManagerService.ScanProgress -= _bloatwareLogHandler;
        _bloatwareManagerService.OperationLog -= _bloatwareLogHandler;
        _driverManagerService.ScanProgress -= _driverScanProgressHandler;
        _driverManagerService.DownloadProgressChanged -= _driverDownloadProgressHandler;
        _thermalSentinelService.ThermalStatusChanged -= _thermalStatusHandler;
        WatchdogAgent.JitterUpdated -= _jitterUpdatedHandler;
        _latencyDiagnosticService.SampleUpdated -= OnLatencySampleUpdated;
        foreach (var tweak in GetAllTweaks())
        {
            tweak.PropertyChanged -= OnTweakPropertyChanged;
        }

        GovernorAgent.Dispose();
        _latencyDiagnosticService.Stop();
        _latencyDiagnosticService.Dispose();
        _thermalSentinelService.Stop();
        _thermalSentinelService.Dispose();
        ApiIntegrityGuard.Dispose();
        GC.SuppressFinalize(this);
    }
}
