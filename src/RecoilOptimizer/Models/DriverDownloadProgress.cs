namespace RecoilOptimizer.Models;

/// <summary>
/// Reporta los cálculos de progreso en tiempo real del motor de descarga en segundo plano.
/// </summary>
public class DriverDownloadProgress
{
    public double Percentage { get; set; }
    public double SpeedMbPerSec { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}
