using System;
using System.Threading.Tasks;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Service responsible for continuously polling CPU thermal sensors
/// and tracking thermal throttling states in real time.
/// </summary>
public interface IThermalSentinelService : IDisposable
{
    /// <summary>
    /// The most recent CPU temperature in Celsius.
    /// </summary>
    double CurrentCpuTemperatureCelsius { get; }

    /// <summary>
    /// True if the processor is currently operating in a thermal-throttled state.
    /// </summary>
    bool IsThermalThrottling { get; }

    /// <summary>
    /// Status badge text for the current thermal state.
    /// </summary>
    string ThermalStatusBadge { get; }

    /// <summary>
    /// The detailed diagnostic label for the dashboard card.
    /// </summary>
    string ThermalStatusMessage { get; }

    /// <summary>
    /// Whether the background sentinel loop is currently running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Fires whenever a new sample is taken or the thermal state changes.
    /// </summary>
    event Action<double, bool>? ThermalStatusChanged;

    /// <summary>
    /// Starts polling the hardware sensors.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops polling the hardware sensors.
    /// </summary>
    void Stop();

    /// <summary>
    /// Forces an immediate reading outside the scheduled polling interval.
    /// </summary>
    Task RefreshAsync();
}
