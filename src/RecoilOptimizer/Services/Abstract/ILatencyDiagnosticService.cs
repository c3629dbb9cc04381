using System;
using System.Threading;
using System.Threading.Tasks;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// DPC/ISR latency diagnostics, plus system mitigations.
/// </summary>
public interface ILatencyDiagnosticService : IDisposable
{
    /// <summary>
    /// Current maximum DPC duration observed during the last sample interval (in microseconds).
    /// </summary>
    double CurrentDpcLatencyMicroseconds { get; }

    /// <summary>
    /// Peak DPC duration recorded in this monitoring session (in microseconds).
    /// </summary>
    double PeakDpcLatencyMicroseconds { get; }

    /// <summary>
    /// A diagnostic status string.
    /// </summary>
    string LatencyStatus { get; }

    /// <summary>
    /// The driver with the highest measured DPC latency in the current session.
    /// </summary>
    string HighestLatencyDriver { get; }

    /// <summary>
    /// The maximum DPC duration recorded for the highest-latency driver (microseconds).
    /// </summary>
    double HighestDriverLatencyMicroseconds { get; }

    /// <summary>
    /// Whether the monitoring session is currently active.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Baseline DPC latency before hardening (in microseconds).
    /// </summary>
    double BaselineDpcLatencyMicroseconds { get; set; }

    /// <summary>
    /// Optimized DPC latency after hardening (in microseconds).
    /// </summary>
    double OptimizedDpcLatencyMicroseconds { get; set; }

    /// <summary>
    /// Fires whenever a new sample is collected.
    /// </summary>
    event EventHandler<LatencySampleEventArgs>? SampleUpdated;

    /// <summary>
    /// Starts the background monitoring.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the background monitoring.
    /// </summary>
    void Stop();

    /// <summary>
    /// Resets the recorded peaks.
    /// </summary>
    void ResetPeak();

    /// <summary>
    /// Updates the current localization language code.
    /// </summary>
    void SetLanguage(string languageCode);

    /// <summary>
    /// Gets the system timer resolution in milliseconds.
    /// </summary>
    double GetKernelTimerResolutionMs();

    /// <summary>
    /// Runs a short latency benchmark and returns the geometric mean, the peak and a score.
    /// </summary>
    Task<(double GeoMean, double Peak, double Score)> RunBenchmarkAsync(int durationSeconds = 3, CancellationToken cancellationToken = default);
}
