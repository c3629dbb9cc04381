using System;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Una muestra del monitor de latencia DPC/temporizador (valores en microsegundos).
/// </summary>
public sealed class LatencySampleEventArgs : EventArgs
{
    public LatencySampleEventArgs(double currentDpcLatencyMicroseconds, double peakDpcLatencyMicroseconds, string latencyStatus,
        string highestLatencyDriver, double highestDriverLatencyMicroseconds)
    {
        CurrentDpcLatencyMicroseconds = currentDpcLatencyMicroseconds;
        PeakDpcLatencyMicroseconds = peakDpcLatencyMicroseconds;
        LatencyStatus = latencyStatus;
        HighestLatencyDriver = highestLatencyDriver;
        HighestDriverLatencyMicroseconds = highestDriverLatencyMicroseconds;
    }

    public double CurrentDpcLatencyMicroseconds { get; }
    public double PeakDpcLatencyMicroseconds { get; }
    public string LatencyStatus { get; }
    public string HighestLatencyDriver { get; }
    public double HighestDriverLatencyMicroseconds { get; }
}
