namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Information about a connected physical display, including current and maximum supported refresh rates.
/// </summary>
/// <param name="DeviceName">Hardware device path (e.g. \\.\DISPLAY1).</param>
/// <param name="DisplayName">Friendly monitor name.</param>
/// <param name="CurrentWidth">Current horizontal resolution.</param>
/// <param name="CurrentHeight">Current vertical resolution.</param>
/// <param name="CurrentRefreshRate">Current refresh rate in Hz.</param>
/// <param name="MaxRefreshRate">Maximum supported refresh rate in Hz.</param>
/// <param name="IsUnderclocked">True if the display is running below its maximum capable refresh rate.</param>
public record DisplayInfo(
    string DeviceName,
    string DisplayName,
    int CurrentWidth,
    int CurrentHeight,
    int CurrentRefreshRate,
    int MaxRefreshRate,
    bool IsUnderclocked
);

/// <summary>
/// Información del monitor principal y sincronización de su frecuencia de refresco.
/// </summary>
public interface IDisplayGuardianService
{
    DisplayInfo GetPrimaryDisplayInfo();
}
