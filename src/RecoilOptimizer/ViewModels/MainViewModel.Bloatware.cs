/*
 * Runs the bloatware scan for the main view model and turns its result into the bound app list,
 * counts and status text. Progress callbacks and the final list update go through
 * DispatchIfNecessary. The IsScanningBloatware flag marks a running scan and is cleared in
 * finally.
 */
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
        // Returns at once if a scan is already running, so two scans never fill the list at the
        // same time.
        if (IsScanningBloatware) return;

        // The language is read once, so every message from this run uses the same language.
        bool isEs = CurrentLanguage == "ES";
        IsScanningBloatware = true;
        BloatwareStatusMessage = isEs ? "Iniciando escaneo profundo de aplicaciones..." : "Starting deep application scan...";
        AddLog($"[Bloatware] {BloatwareStatusMessage}");

        await Task.Delay(100);

        try
        {
            var scannedApps = await _bloatwareManagerService.ScanInstalledAppsAsync((progress, status) =>
            {
                DispatchIfNecessary(() =>
                {
                    BloatwareStatusMessage = status;
                    // Every progress report updates the status, but only multiples of 10 and 100
                    // or more are logged: 37 is not logged, while 40 is.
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
                    // Each new item gets a handler that recounts the selection whenever its
                    // IsSelected changes.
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

                // Applies any search text already entered to the new list.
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
            // Runs even after an error, so the flag is cleared and a later scan can start.
            IsScanningBloatware = false;
            UpdateVisibleBloatwareCount();
        }
    }
}
