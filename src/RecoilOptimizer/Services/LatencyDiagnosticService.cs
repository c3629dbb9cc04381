using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Monitor de latencia DPC/ISR por temporizador de alta resolución: programa esperas de 1 ms y mide con qué retraso
/// el kernel despierta al hilo (el DPC del temporizador espera tras los DPC/ISR de los controladores).
/// </summary>
public sealed class LatencyDiagnosticService : ILatencyDiagnosticService
{
    private const uint CreateWaitableTimerHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x001F0003;
    private const int TimerPeriodMicroseconds = 1000;

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint maximumTime, out uint minimumTime, out uint currentTime);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWaitableTimerExW(IntPtr timerAttributes, string? timerName, uint flags, uint desiredAccess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr argToCompletionRoutine, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private string _language = "ES";
    private bool _hasSamples;

    public double CurrentDpcLatencyMicroseconds { get; private set; }
    public double PeakDpcLatencyMicroseconds { get; private set; }
    public string LatencyStatus { get; private set; } = "Sin muestras";
    public string HighestLatencyDriver { get; private set; } = "ntoskrnl.exe (DPC de temporizador)";
    public double HighestDriverLatencyMicroseconds { get; private set; }
    public bool IsRunning => _cts is { IsCancellationRequested: false };
    public double BaselineDpcLatencyMicroseconds { get; set; }
    public double OptimizedDpcLatencyMicroseconds { get; set; }

    public event EventHandler<LatencySampleEventArgs>? SampleUpdated;

    public void Start()
    {
        lock (_sync)
        {
            if (IsRunning) return;
            var cts = new CancellationTokenSource();
            _cts = cts;
            new Thread(() => MonitorLoop(cts.Token)) { IsBackground = true, Name = "Recoil DPC monitor", Priority = ThreadPriority.AboveNormal }.Start();
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }

    public void ResetPeak()
    {
        lock (_sync)
        {
            PeakDpcLatencyMicroseconds = 0;
            HighestDriverLatencyMicroseconds = 0;
        }
    }

    public void SetLanguage(string languageCode)
    {
        lock (_sync)
        {
            _language = string.Equals(languageCode, "EN", StringComparison.OrdinalIgnoreCase) ? "EN" : "ES";
            UpdateTexts();
        }
    }

    public double GetKernelTimerResolutionMs()
    {
        try
        {
            // Unidades de 100 ns
            return NtQueryTimerResolution(out _, out _, out uint current) == 0 ? current / 10_000.0 : 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    public Task<(double GeoMean, double Peak, double Score)> RunBenchmarkAsync(int durationSeconds = 3, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var samples = new List<double>();
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < durationSeconds && !cancellationToken.IsCancellationRequested)
            {
                double[] batch = SampleTimerDelays(100, cancellationToken);
                if (batch.Length == 0) break; // sin temporizador de alta resolución
                samples.AddRange(batch);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (samples.Count == 0) return (0d, 0d, 0d);

            double geoMean = Math.Exp(samples.Average(d => Math.Log(Math.Max(d, 1))));
            double peak = samples.Max();
            double score = Math.Round(Math.Clamp(100 - geoMean / 5 - peak / 50, 0, 100), 1);
            Record(peak);
            return (Math.Round(geoMean, 1), Math.Round(peak, 1), score);
        }, cancellationToken);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Retrasos (µs) con que el kernel despierta al hilo tras esperas de 1 ms en un temporizador de alta resolución;
    /// vacío si el temporizador no está disponible.
    /// </summary>
    internal static double[] SampleTimerDelays(int count, CancellationToken token)
    {
        IntPtr timer;
        try
        {
            timer = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
            // Windows 7/8 y Windows 10 anterior a 1803 rechazan el flag de alta resolución: temporizador estándar
            if (timer == IntPtr.Zero) timer = CreateWaitableTimerExW(IntPtr.Zero, null, 0, TimerAllAccess);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return Array.Empty<double>();
        }
        if (timer == IntPtr.Zero) return Array.Empty<double>();

        var delays = new List<double>(count);
        try
        {
            for (int i = 0; i < count && !token.IsCancellationRequested; i++)
            {
                long dueTime = -TimerPeriodMicroseconds * 10L; // relativo, en unidades de 100 ns
                long start = Stopwatch.GetTimestamp();
                if (!SetWaitableTimer(timer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false)) break;
                WaitForSingleObject(timer, 1000);
                delays.Add(Math.Max(0, Stopwatch.GetElapsedTime(start).TotalMicroseconds - TimerPeriodMicroseconds));
            }
        }
        finally
        {
            CloseHandle(timer);
        }
        return delays.ToArray();
    }

    private void MonitorLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            double[] delays = SampleTimerDelays(250, token);
            if (delays.Length > 0 && !token.IsCancellationRequested) Record(delays.Max());
            token.WaitHandle.WaitOne(delays.Length > 0 ? 750 : 5000);
        }
    }

    private void Record(double latencyMicroseconds)
    {
        LatencySampleEventArgs sample;
        lock (_sync)
        {
            _hasSamples = true;
            CurrentDpcLatencyMicroseconds = Math.Round(latencyMicroseconds, 1);
            PeakDpcLatencyMicroseconds = Math.Max(PeakDpcLatencyMicroseconds, CurrentDpcLatencyMicroseconds);
            HighestDriverLatencyMicroseconds = Math.Max(HighestDriverLatencyMicroseconds, CurrentDpcLatencyMicroseconds);
            UpdateTexts();
            sample = new LatencySampleEventArgs(CurrentDpcLatencyMicroseconds, PeakDpcLatencyMicroseconds, LatencyStatus,
                HighestLatencyDriver, HighestDriverLatencyMicroseconds);
        }
        SampleUpdated?.Invoke(this, sample);
    }

    private void UpdateTexts()
    {
        bool isEs = _language == "ES";
        double us = CurrentDpcLatencyMicroseconds;
        HighestLatencyDriver = isEs ? "ntoskrnl.exe (DPC de temporizador)" : "ntoskrnl.exe (timer DPC)";
        LatencyStatus = !_hasSamples ? (isEs ? "Sin muestras" : "No samples yet")
            : us < 100 ? (isEs ? "Excelente / Óptimo" : "Excellent / Optimal")
            : us < 500 ? (isEs ? "Bueno / Estable" : "Good / Stable")
            : us < 1000 ? (isEs ? "Moderado / Riesgo de tirones" : "Moderate / Stutter risk")
            : (isEs ? "Crítico / Latencia alta" : "Critical / High latency");
    }
}
