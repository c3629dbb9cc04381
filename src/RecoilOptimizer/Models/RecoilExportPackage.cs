using System.Collections.Generic;

namespace RecoilOptimizer.Models;

/// <summary>
/// Perfil portátil (.recoil): nombre del perfil, ajustes activados (por Id) y, opcionalmente,
/// el hardware del equipo que lo exportó.
/// </summary>
public sealed class RecoilExportPackage
{
    public string ProfileName { get; set; } = string.Empty;
    public List<string>? EnabledTweakIds { get; set; }
    public HardwareScanResult? Hardware { get; set; }
}
