namespace RecoilOptimizer.Models;

/// <summary>
/// Perfiles de optimización predefinidos (los nombres se parsean desde "Office", "Balanced" y "Gaming").
/// </summary>
public enum ProfileType
{
    Office,
    Balanced,
    Gaming
}
