using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public async Task ExecuteBloatwareScanAsync()
    {
        if (_isBloatwareScanning) return;

        bool isEs = _currentLanguage == "ES";
        _isBloatwareScanning = true;
        BloatwareStatusMessage = isEs ? "Iniciando escaneo profundo de aplicaciones..." : "Starting deep application scan...";
        AddLog($"[Bloatware] {BloatwareStatusMessage}");

        await Task.Delay(100);

        try
        {
            var scannedApps = await _bloatwareService.ScanInstalledAppsAsync((progress, status) =>
            {
                DispatchIfNecessary(() =>
                {
                    BloatwareStatusMessage = status;
                    if (progress % 10 == 0 || progress >= 100)
                    {
                        AddLog($"[Bloatware Scan] {progress}%: {status}");
                    }
                });
            });

            DispatchIfNecessary(() =>
            {
                DetectedBloatwareApps.Clear();
                foreach (var app in scannedApps)
                {
                    app.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(BloatwareAppItem.IsSelected))
                        {
                            UpdateSelectedBloatwareCount();
                        }
                    };
                    DetectedBloatwareApps.Add(app);
                }

                DetectedBloatwareCount = DetectedBloatwareApps.Count;

                if (!string.IsNullOrWhiteSpace(BloatwareSearchText))
                {
                    FilterBloatwareList(BloatwareSearchText);
                }

                UpdateSelectedBloatwareCount();
                BloatwareStatusMessage = isEs ? $"Escaneo completado: {DetectedBloatwareCount} aplicaciones detectadas físicamente en este equipo." : $"Scan complete: {DetectedBloatwareCount} applications physically detected on this system.";
                AddLog($"[Bloatware] {BloatwareStatusMessage}");
            });
        }
        catch (Exception ex)
        {
            DispatchIfNecessary(() =>
            {
                BloatwareStatusMessage = isEs ? "Error crítico al escanear aplicaciones." : "Critical error scanning applications.";
                AddLog($"[Bloatware ERROR] Falló escaneo: {ex.Message}");
            });
        }
        finally
        {
            _isBloatwareScanning = false;
            UpdateVisibleBloatwareCount();
        }
    }

    public void FilterBloatwareList(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            DispatchIfNecessary(() =>
            {
                FilteredBloatwareApps.Clear();
                foreach (var app in DetectedBloatwareApps)
                {
                    FilteredBloatwareApps.Add(app);
                }
                UpdateSelectedBloatwareCount();
            });
            return;
        }

        var normalizedQuery = query.Trim().ToLowerInvariant();
        var matches = DetectedBloatwareApps.Where(app =>
            (!string.IsNullOrEmpty(app.Name) && app.Name.ToLowerInvariant().Contains(normalizedQuery)) ||
            (!string.IsNullOrEmpty(app.Vendor) && app.Vendor.ToLowerInvariant().Contains(normalizedQuery)) ||
            (!string.IsNullOrEmpty(app.PackageId) && app.PackageId.ToLowerInvariant().Contains(normalizedQuery))
        ).ToList();

        DispatchIfNecessary(() =>
        {
            FilteredBloatwareApps.Clear();
            foreach (var match in matches)
            {
                FilteredBloatwareApps.Add(match);
            }
            UpdateSelectedBloatwareCount();
        });
    }

    public async Task UninstallSelectedBloatwareAsync()
    {
        if (_isBloatwareScanning) return;
        bool isEs = _currentLanguage == "ES";
        var selectedApps = DetectedBloatwareApps.Where(a => a.IsSelected).ToList();
        if (selectedApps.Count == 0)
        {
            string msg = isEs ? "No hay aplicaciones seleccionadas para remover." : "No applications selected for removal.";
            System.Diagnostics.Debug.WriteLine($"[Bloatware Remove] {msg}");
            return;
        }

        System.Diagnostics.Debug.WriteLine($"[Bloatware Remove] Seleccionadas {selectedApps.Count} aplicaciones para remover. Lista completa de detección: {DetectedBloatwareApps.Count}");
        _isBloatwareScanning = true;
        BloatwareStatusMessage = isEs ? $"Removiendo {selectedApps.Count} aplicaciones de forma segura..." : $"Safely removing {selectedApps.Count} applications...";

        AddLog($"[Bloatware] {BloatwareStatusMessage}");

        await Task.Delay(100);

        try
        {
            var (removedCount, customPathCount, failedCount) = await _bloatwareService.UninstallAppsAsync(selectedApps, (progress, status) =>
            {
                System.Diagnostics.Debug.WriteLine($"[Bloatware Progress UI] {progress}%: {status}");
                DispatchIfNecessary(() =>
                {
#pragma warning disable CA1416
                    BloatwareStatusMessage = status;
#pragma warning restore CA1416
                    AddLog($"[Bloatware Remove] {progress}%: {status}");
                });
            });

            System.Diagnostics.Debug.WriteLine($"[Bloatware Remove Finished UI] Removed: {removedCount}, Skipped: {customPathCount}, Failed: {failedCount}");
            DispatchIfNecessary(() =>
            {
                BloatwareStatusMessage = isEs ? $"Limpieza completada. {removedCount} removidas, {customPathCount} omitidas (Custom Path), {failedCount} fallaron." : $"Cleanup completed. {removedCount} removed, {customPathCount} skipped (Custom Path), {failedCount} failed.";
                AddLog($"[Bloatware] {BloatwareStatusMessage}");
            });

            // Re-escanear para actualizar la lista de aplicaciones restantes
            _isBloatwareScanning = false;
#pragma warning disable CA1416
            await ExecuteBloatwareScanAsync();
#pragma warning restore CA1416
        }
        catch (Exception ex)
        {
            DispatchIfNecessary(() =>
            {
                BloatwareStatusMessage = isEs ? "Error al remover aplicaciones." : "Error removing applications.";
                AddLog($"[Bloatware ERROR] Falló remoción: {ex.Message}");
            });
        }
        finally
        {
            _isBloatwareScanning = false;
        }
    }
}
