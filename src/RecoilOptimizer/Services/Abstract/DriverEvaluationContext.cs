using RecoilOptimizer.Services;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Datos del equipo con los que el motor decide las recomendaciones de drivers
/// (CPU de gama de entrada, menos de 8 GB de RAM, portátil, idioma de los textos).
/// </summary>
/// <param name="CpuModel">Nombre del procesador.</param>
/// <param name="RamGb">RAM instalada en GB.</param>
/// <param name="IsLaptop">True si el chasis es portátil.</param>
/// <param name="OsReport">Generación de Windows detectada.</param>
/// <param name="CurrentLanguage">"ES" o "EN".</param>
public sealed record DriverEvaluationContext(string CpuModel, double RamGb, bool IsLaptop, WindowsEnvironmentReport OsReport, string CurrentLanguage);
