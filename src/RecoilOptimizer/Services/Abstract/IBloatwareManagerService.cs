using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Detecta las aplicaciones preinstaladas que se pueden quitar (paquetes AppX/MSIX; en Windows 7 componentes,
/// juegos y gadgets) y las desinstala.
/// </summary>
public interface IBloatwareManagerService
{
    /// <summary>Texto de registro mientras se escanea.</summary>
    event Action<string>? ScanProgress;

    /// <summary>Texto de registro de las desinstalaciones.</summary>
    event Action<string>? OperationLog;

    /// <summary>Lista las aplicaciones instaladas con su categoría, riesgo y si están protegidas.</summary>
    /// <param name="progress">Porcentaje (0-100) y texto de estado, opcional.</param>
    Task<List<BloatwareAppItem>> ScanInstalledAppsAsync(Action<int, string>? progress = null);

    /// <summary>Desinstala una aplicación; rechaza las protegidas. Marca la quitada como no instalada.</summary>
    Task<bool> UninstallAppAsync(BloatwareAppItem app);

    /// <summary>Desinstala una lista y devuelve cuántas se quitaron y cuántas fallaron.</summary>
    Task<(int SuccessCount, int FailureCount)> UninstallBatchAsync(List<BloatwareAppItem> apps);
}
