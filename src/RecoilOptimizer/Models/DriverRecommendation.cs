namespace RecoilOptimizer.Models;

/// <summary>
/// Recomendación del motor de drivers para un dispositivo PnP.
/// </summary>
public enum DriverRecommendation
{
    None,
    RecommendedDisable,
    RecommendedKeepDisabled,
    RecommendedKeepEnabled,
    Optional
}
