/*
 * Names a Windows service a tweak targets, with display text and a disable flag that defaults to
 * true.
 */
namespace RecoilOptimizer.Models;

public class ServiceTweakInfo
{
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool ShouldDisable { get; set; } = true;
}
