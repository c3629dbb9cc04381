namespace RecoilOptimizer.Models;

/// <summary>
/// Riesgo de desinstalar una aplicación detectada.
/// </summary>
public enum BloatwareRiskLevel
{
    Safe,
    Moderate,
    Critical
}
