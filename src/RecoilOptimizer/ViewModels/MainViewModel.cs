/*
 * Command logic for the main window's view model, in four areas: kernel timer and latency
 * diagnostics, DNS benchmarking and switching, scanning and removing preinstalled apps, and theme
 * switching with preferences stored in the registry. Each long-running command sets its own busy
 * flag before awaiting a service and clears it in a finally block, so a repeated click while work
 * is running does nothing. Success paths log a message, show a banner, and start a background task
 * that hides the banner 3.5 seconds later through DispatchIfNecessary. RunDnsBenchmarkLogicAsync
 * stores the chosen provider's addresses in fields that ApplyFastestDnsLogicAsync later reads, so
 * a benchmark should run before an apply. The parameterless constructor chains into the full
 * constructor with default concrete services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.Services.Agents;
using RecoilOptimizer.Engine;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        // ── Advanced Diagnostics & Agent Services Commands ───────────────
        public async Task VerifyKernelLatencyLogicAsync()
        {
            // A call made while a benchmark is running returns at once. The flag is cleared in
            // finally, so a service exception does not leave it stuck; there is no catch, so that
            // exception reaches the caller.
            if (IsDpcBenchmarking) return;
            IsDpcBenchmarking = true;

            try
            {
                // Only the exact value "ES" selects Spanish text; every other language value gets
                // English.
                bool isEs = CurrentLanguage == "ES";

                AddLog(isEs ? "[Temporizador] Verificando resolución del reloj kernel con NtQueryTimerResolution..." : "[Timer] Verifying kernel clock resolution via NtQueryTimerResolution...");

                double resolutionMs = _latencyDiagnosticService.GetKernelTimerResolutionMs();
                VerifiedTimerResolutionMs = resolutionMs;
                // Invariant culture keeps a dot as the decimal separator regardless of the OS
                // locale, so 0.5 is shown as "0.500".
                string tResStr = resolutionMs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                TimerResolutionStatusBadge = $"{tResStr} ms (Bloqueado)";

                // Run a targeted DPC latency benchmark
                await _latencyDiagnosticService.RunBenchmarkAsync(durationSeconds: 1);
                // The reading is clamped to at least 1.0 µs, so 0.3 is shown as 1.0. Values below
                // 10 are rated Excelente and all others Estable; for example, 12.4 gives "Jitter:
                // 12.4 µs (Estable)".
                double maxLat = Math.Max(1.0, _latencyDiagnosticService.HighestDriverLatencyMicroseconds);
                string jitterStr = maxLat.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                TimerJitterRating = maxLat < 10.0 ? $"Jitter: {jitterStr} µs (Excelente)" : $"Jitter: {jitterStr} µs (Estable)";

                // The log text embeds TimerJitterRating, so the banner and the log show the same
                // rating string.
                string logMsg = isEs 
                    ? $"[Temporizador Kernel] Resolución: {tResStr} ms | {TimerJitterRating}" 
                    : $"[Kernel Timer] Resolution: {tResStr} ms | {TimerJitterRating}";

                AddLog(logMsg);
                SuccessBannerText = logMsg;
                ShowSuccessBanner = true;

                // This is fire-and-forget and is not awaited, so the method returns before the
                // banner hides. The setter runs on a thread-pool continuation, so it is routed
                // through DispatchIfNecessary to reach the UI thread.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(3500);
                    DispatchIfNecessary(() => ShowSuccessBanner = false);
                });
            }
            finally
            {
                IsDpcBenchmarking = false;
            }
        }

        public async Task RunDnsBenchmarkLogicAsync()
        {
            // The same re-entry guard pattern is used here; IsDnsBenchmarking is reset in finally.
            if (IsDnsBenchmarking) return;
            IsDnsBenchmarking = true;

            bool isEs = CurrentLanguage == "ES";
            AddLog(isEs ? "[Gaming DNS] Midiendo latencia de DNS competitivos (Cloudflare, Google, Quad9)..." : "[Gaming DNS] Benchmarking competitive DNS latency (Cloudflare, Google, Quad9)...");

            try
            {
                var results = await _dnsBenchmarkService.RunDnsBenchmarkAsync();
                // With an empty result list, nothing changes and nothing is logged; the previously
                // chosen provider stays in place.
                if (results.Count > 0)
                {
                    // The first entry, in the order the service returns them, with a non-negative
                    // latency is chosen, so negative values are skipped as failed probes. If every
                    // probe is negative, results[0] is used anyway, and its negative latency is
                    // shown.
                    var best = results.FirstOrDefault(r => r.LatencyMs >= 0) ?? results[0];
                    // A blank primary address falls back to a fixed literal. The secondary falls
                    // back only when it is null, so an empty string is kept as-is.
                    _fastestDnsPrimaryIp = !string.IsNullOrWhiteSpace(best.PrimaryIp) ? best.PrimaryIp : "1.1.1.1";
                    _fastestDnsSecondaryIp = best.SecondaryIp ?? "1.0.0.1";
                    FastestDnsName = best.ProviderName;
                    FastestDnsPingMs = best.LatencyMs;

                    string msg = isEs
                        ? $"[Gaming DNS] DNS más rápido detectado: {best.ProviderName} ({best.LatencyMs} ms)."
                        : $"[Gaming DNS] Fastest DNS detected: {best.ProviderName} ({best.LatencyMs} ms).";
                    AddLog(msg);
                    SuccessBannerText = msg;
                    ShowSuccessBanner = true;

                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3500);
                        DispatchIfNecessary(() => ShowSuccessBanner = false);
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the fields from an earlier successful benchmark are left
                // unchanged.
                AddLog($"[Gaming DNS Error] {ex.Message}");
            }
            finally
            {
                IsDnsBenchmarking = false;
            }
        }

        public async Task ApplyFastestDnsLogicAsync()
        {
            bool isEs = CurrentLanguage == "ES";
            AddLog(isEs ? $"[Gaming DNS] Aplicando {FastestDnsName} al adaptador de red activo..." : $"[Gaming DNS] Applying {FastestDnsName} to active network adapter...");

            // The addresses come from the last benchmark run. This method has no busy flag and no
            // catch, so exceptions from ApplyDnsAsync reach the caller.
            bool success = await _dnsBenchmarkService.ApplyDnsAsync(_fastestDnsPrimaryIp, _fastestDnsSecondaryIp);
            if (success)
            {
                IsFastestDnsApplied = true;
                DnsCurrentStatusText = $"DNS: {FastestDnsName} (Activo)";

                string msg = isEs ? $"[Gaming DNS] ¡DNS para juegos aplicado exitosamente!" : $"[Gaming DNS] Gaming DNS successfully applied!";
                AddLog(msg);
                SuccessBannerText = msg;
                ShowSuccessBanner = true;

                _ = Task.Run(async () =>
                {
                    await Task.Delay(3500);
                    DispatchIfNecessary(() => ShowSuccessBanner = false);
                });
            }
            else
            {
                AddLog(isEs ? "[Gaming DNS] Error al aplicar DNS." : "[Gaming DNS] Failed to apply DNS.");
            }
        }

        public async Task RevertDnsLogicAsync()
        {
            bool isEs = CurrentLanguage == "ES";
            AddLog(isEs ? "[Gaming DNS] Restaurando configuración DNS a automático (DHCP)..." : "[Gaming DNS] Restoring DNS to automatic (DHCP)...");

            // When the service returns false, no state changes and nothing is logged.
            bool success = await _dnsBenchmarkService.RevertToDhcpDnsAsync();
            if (success)
            {
                IsFastestDnsApplied = false;
                DnsCurrentStatusText = isEs ? "DNS: Automático (DHCP)" : "DNS: Automatic (DHCP)";

                string msg = isEs ? "[Gaming DNS] DNS restaurado a automático." : "[Gaming DNS] DNS restored to automatic.";
                AddLog(msg);
                SuccessBannerText = msg;
                ShowSuccessBanner = true;

                _ = Task.Run(async () =>
                {
                    await Task.Delay(3500);
                    DispatchIfNecessary(() => ShowSuccessBanner = false);
                });
            }
        }

        // ── Bloatware Manager Commands ───────────────────────────────────
        public async Task ScanBloatwareAppsLogicAsync()
        {
            // Scanning and uninstalling exclude each other; either flag being set blocks a new
            // scan.
            if (IsScanningBloatware || IsUninstallingBloatware) return;
            IsScanningBloatware = true;
            bool isEs = CurrentLanguage == "ES";
            // The Windows version only selects the status wording; the same scan call runs in both
            // cases.
            bool isWin7 = WindowsVersionGuard.AuditCurrentEnvironment().IsWindows7;
            BloatwareStatusMessage = isWin7 
                ? (isEs ? "Escaneando componentes preinstalados, juegos, gadgets y bloatware de Windows 7..." : "Scanning Windows 7 preinstalled components, games, gadgets, and bloatware...") 
                : (isEs ? "Escaneando subsistema AppX de Windows en tiempo real..." : "Scanning Windows AppX subsystem in real time...");
            try
            {
                var list = await _bloatwareManagerService.ScanInstalledAppsAsync();
                // The bound collection is rebuilt on the UI thread. The count is updated before
                // the status message is built, so the message reports the new count.
                DispatchIfNecessary(() =>
                {
                    DetectedBloatwareApps.Clear();
                    foreach (var app in list)
                    {
                        DetectedBloatwareApps.Add(app);
                    }
                    DetectedBloatwareCount = DetectedBloatwareApps.Count;
                    UpdateSelectedBloatwareCount();
                    BloatwareStatusMessage = isEs 
                        ? $"Escaneo finalizado. Se encontraron {DetectedBloatwareCount} aplicaciones instaladas." 
                        : $"Scan complete. Found {DetectedBloatwareCount} installed apps.";
                    AddLog("[Bloatware] " + BloatwareStatusMessage);
                });
            }
            catch (Exception ex)
            {
                // On failure, the previously listed apps stay in the collection.
                BloatwareStatusMessage = isEs ? $"Error al escanear: {ex.Message}" : $"Scan error: {ex.Message}";
                AddLog("[Bloatware Error] " + BloatwareStatusMessage);
            }
            finally
            {
                IsScanningBloatware = false;
            }
        }

        public void SelectSafeBloatwareAppsLogic()
        {
            foreach (var app in DetectedBloatwareApps)
            {
                // Apps hidden by the current filter are deselected, so a filter followed by
                // select-safe selects only matching rows.
                if (!app.IsVisible)
                {
                    app.IsSelected = false;
                    continue;
                }

                // Only apps that are visible, installed, not protected and rated Safe get
                // selected; everything else is cleared.
                if (app.IsInstalled && !app.IsProtected && app.RiskLevel == BloatwareRiskLevel.Safe)
                {
                    app.IsSelected = true;
                }
                else
                {
                    app.IsSelected = false;
                }
            }
            UpdateSelectedBloatwareCount();
        }

        public void DeselectAllBloatwareAppsLogic()
        {
            foreach (var app in DetectedBloatwareApps)
            {
                app.IsSelected = false;
            }
            UpdateSelectedBloatwareCount();
        }

        public async Task UninstallSelectedBloatwareLogicAsync()
        {
            if (IsUninstallingBloatware || IsScanningBloatware) return;

            // The selection is filtered again here, so a protected or already-removed item is
            // never sent to the service even if it is still checked. An empty selection returns
            // before the busy flag is set.
            var selected = DetectedBloatwareApps.Where(a => a.IsSelected && a.IsInstalled && !a.IsProtected).ToList();
            bool isEs = CurrentLanguage == "ES";
            if (selected.Count == 0)
            {
                BloatwareStatusMessage = isEs ? "No hay aplicaciones seleccionadas para remover." : "No applications selected for removal.";
                AddLog($"[Bloatware Remove] {BloatwareStatusMessage}");
                return;
            }

            IsUninstallingBloatware = true;
            BloatwareStatusMessage = isEs ? $"Desinstalando {selected.Count} aplicaciones seleccionadas..." : $"Uninstalling {selected.Count} selected applications...";

            try
            {
                var (successCount, failureCount) = await _bloatwareManagerService.UninstallBatchAsync(selected);
                DispatchIfNecessary(() =>
                {
                    // Only the items the service left marked as not installed are removed from the
                    // list. The filtered snapshot is taken first, and then items are removed from
                    // the bound collection.
                    foreach (var app in selected.Where(a => !a.IsInstalled).ToList())
                    {
                        DetectedBloatwareApps.Remove(app);
                    }
                    DetectedBloatwareCount = DetectedBloatwareApps.Count;
                    UpdateSelectedBloatwareCount();
                });
                BloatwareStatusMessage = isEs 
                    ? $"Desinstalación finalizada: {successCount} eliminadas, {failureCount} errores." 
                    : $"Uninstall complete: {successCount} removed, {failureCount} errors.";
                AddLog("[Bloatware] " + BloatwareStatusMessage);

                // Re-escanear para actualizar la lista de aplicaciones restantes
                await ExecuteBloatwareScanAsync();
            }
            catch (Exception ex)
            {
                BloatwareStatusMessage = isEs ? $"Error durante desinstalación: {ex.Message}" : $"Error during uninstall: {ex.Message}";
                AddLog("[Bloatware Error] " + BloatwareStatusMessage);
            }
            finally
            {
                IsUninstallingBloatware = false;
            }
        }

        public async Task UninstallSingleBloatwareLogicAsync(BloatwareAppItem? app)
        {
            // A null, protected or uninstalled app, or any running scan or uninstall, makes the
            // call return without effect.
            if (app == null || app.IsProtected || !app.IsInstalled || IsUninstallingBloatware || IsScanningBloatware) return;

            bool isEs = CurrentLanguage == "ES";
            IsUninstallingBloatware = true;
            BloatwareStatusMessage = isEs ? $"Desinstalando {app.Name}..." : $"Uninstalling {app.Name}...";

            try
            {
                bool success = await _bloatwareManagerService.UninstallAppAsync(app);
                if (success)
                {
                    // The row is removed only when the service reports success; on failure it
                    // stays listed with its status message.
                    DispatchIfNecessary(() =>
                    {
                        DetectedBloatwareApps.Remove(app);
                        DetectedBloatwareCount = DetectedBloatwareApps.Count;
                        UpdateSelectedBloatwareCount();
                    });
                }

                BloatwareStatusMessage = success 
                    ? (isEs ? $"{app.Name} desinstalado con éxito." : $"{app.Name} successfully uninstalled.") 
                    : (isEs ? $"No se pudo desinstalar {app.Name}." : $"Failed to uninstall {app.Name}.");
                AddLog("[Bloatware] " + BloatwareStatusMessage);
            }
            catch (Exception ex)
            {
                BloatwareStatusMessage = isEs ? $"Error al remover {app.Name}: {ex.Message}" : $"Error removing {app.Name}: {ex.Message}";
                AddLog("[Bloatware Error] " + BloatwareStatusMessage);
            }
            finally
            {
                IsUninstallingBloatware = false;
            }
        }

        public void UpdateSelectedBloatwareCount()
        {
            // This counts selected installed items whether or not they are visible or protected.
            SelectedBloatwareCount = DetectedBloatwareApps.Count(a => a.IsSelected && a.IsInstalled);
        }

        private void FilterBloatwareList(string filter)
        {
            // A null or whitespace filter trims to empty and makes every app visible.
            var f = filter?.Trim() ?? string.Empty;
            foreach (var app in DetectedBloatwareApps)
            {
                if (string.IsNullOrEmpty(f))
                {
                    app.IsVisible = true;
                }
                else
                {
                    // The match is a case-insensitive substring against any of four fields, and
                    // null fields count as no match. For example, "xbox" matches the name "Xbox
                    // Game Bar".
                    app.IsVisible = (app.Name?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                    (app.PackageName?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                    (app.Publisher?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                    (app.Category?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false);
                }
            }
            // The visible count is refreshed only after every item's visibility has been set.
            UpdateVisibleBloatwareCount();
        }

        private bool CanExecuteAction => !IsBusy;

        // ── Multi-Theme Commands ──────────────────────────────────────────
        public void ToggleThemeLogic()
        {
            // This only flips the flag; unlike SelectThemeLogic, it neither loads resources nor
            // saves a preference.
            IsCyberThemeEnabled = !IsCyberThemeEnabled;
        }

        public void SelectThemeLogic(string? themeName)
        {
            // Names are matched case-insensitively. "Cyber HUD" and "Cyber" both select the Cyber
            // theme, and null or any unknown name falls through to Studio Dark, so the stored name
            // is always one of three values.
            if (string.Equals(themeName, "Graphite", StringComparison.OrdinalIgnoreCase))
            {
                IsCyberThemeEnabled = false;
                IsGraphiteThemeEnabled = true;
                CurrentThemeName = "Graphite";
                ApplyThemeByName("Graphite");
            }
            else if (string.Equals(themeName, "Cyber HUD", StringComparison.OrdinalIgnoreCase) || string.Equals(themeName, "Cyber", StringComparison.OrdinalIgnoreCase))
            {
                IsGraphiteThemeEnabled = false;
                IsCyberThemeEnabled = true;
                CurrentThemeName = "Cyber HUD";
                ApplyThemeByName("Cyber HUD");
            }
            else
            {
                IsGraphiteThemeEnabled = false;
                IsCyberThemeEnabled = false;
                CurrentThemeName = "Studio Dark";
                ApplyThemeByName("Studio Dark");
            }

            // The normalized name is saved, not the raw argument, so an unknown input is stored as
            // "Studio Dark".
            SaveThemePreference(CurrentThemeName);
        }

        private void SaveThemePreference(string themeName)
        {
            try
            {
                // The value is written per user under HKCU. Any failure is swallowed, so the theme
                // still applies for this session without being saved.
                _registryService.WriteValue(RegistryHive.CurrentUser,
                    @"Software\RecoilOptimizer\Preferences",
                    "Theme",
                    themeName,
                    RegistryValueKind.String);
            }
            catch { }
        }

        public void LoadUserPreferences()
        {
            try
            {
                // Language preference
                var saved = _registryService.ReadValue(RegistryHive.CurrentUser,
                    @"Software\RecoilOptimizer\Preferences",
                    "Language") as string;

                // Only exact, case-sensitive "ES" or "EN" is accepted; a missing or other value
                // falls back to Spanish.
                if (!string.IsNullOrEmpty(saved) && (saved == "ES" || saved == "EN"))
                {
                    SetLanguage(saved);
                }
                else
                {
                    SetLanguage("ES");
                }

                // Theme preference
                var savedTheme = _registryService.ReadValue(RegistryHive.CurrentUser,
                    @"Software\RecoilOptimizer\Preferences",
                    "Theme") as string;

                // Any non-empty stored theme string is passed on; Cyber HUD is the default when
                // nothing is saved. An exception anywhere in this block skips all remaining steps
                // silently.
                if (!string.IsNullOrEmpty(savedTheme))
                {
                    SelectTheme(savedTheme);
                }
                else
                {
                    SelectTheme("Cyber HUD");
                }
            }
            catch (Exception) { }
        }

        public void CycleThemeLogic()
        {
            // The cycle order is Studio Dark, Cyber HUD, Graphite, then back to Studio Dark; any
            // other current name restarts at Studio Dark.
            if (CurrentThemeName == "Studio Dark")
            {
                SelectTheme("Cyber HUD");
            }
            else if (CurrentThemeName == "Cyber HUD")
            {
                SelectTheme("Graphite");
            }
            else
            {
                SelectTheme("Studio Dark");
            }
        }

        public void ApplyTheme(bool cyber)
        {
            // This maps the boolean to one of two of the three themes; Graphite is not reachable
            // from here.
            SelectTheme(cyber ? "Cyber HUD" : "Studio Dark");
        }

        public void ApplyThemeByName(string themeName)
        {
            DispatchIfNecessary(() =>
            {
                try
                {
                    // Any name other than the two listed loads the Studio Dark dictionary.
                    Uri themeUri = themeName switch
                    {
                        "Cyber HUD" => new Uri("pack://application:,,,/RecoilOptimizer;component/Themes/CyberneticObsidianTheme.xaml", UriKind.Absolute),
                        "Graphite" => new Uri("pack://application:,,,/RecoilOptimizer;component/Themes/GraphiteTheme.xaml", UriKind.Absolute),
                        _ => new Uri("pack://application:,,,/RecoilOptimizer;component/Themes/StudioDarkTheme.xaml", UriKind.Absolute),
                    };

                    var newTheme = new ResourceDictionary { Source = themeUri };
                    // Without an Application instance, nothing is swapped and nothing is logged.
                    if (Application.Current != null)
                    {
                        var dictionaries = Application.Current.Resources.MergedDictionaries;
                        // The current theme is found by a substring of its source path. If none
                        // matches and there are at least two merged dictionaries, the last one is
                        // removed instead; with zero or one, nothing is removed.
                        var existingThemeDict = dictionaries.FirstOrDefault(d => d.Source != null &&
                            (d.Source.OriginalString.Contains("StudioDarkTheme", StringComparison.OrdinalIgnoreCase) ||
                             d.Source.OriginalString.Contains("CyberneticObsidianTheme", StringComparison.OrdinalIgnoreCase) ||
                             d.Source.OriginalString.Contains("GraphiteTheme", StringComparison.OrdinalIgnoreCase)));

                        if (existingThemeDict != null)
                        {
                            dictionaries.Remove(existingThemeDict);
                        }
                        else if (dictionaries.Count > 1)
                        {
                            dictionaries.RemoveAt(dictionaries.Count - 1);
                        }

                        // The theme is appended last because WPF resolves keys from the last
                        // merged dictionary first, so theme resources override earlier ones.
                        dictionaries.Add(newTheme);

                        // Motion.xaml is inserted at index 0 only if missing, so it loads once and
                        // any key it shares with a theme is overridden by the theme.
                        if (!dictionaries.Any(d => d.Source != null && d.Source.OriginalString.Contains("Motion.xaml", StringComparison.OrdinalIgnoreCase)))
                        {
                            dictionaries.Insert(0, new ResourceDictionary
                            {
                                Source = new Uri("pack://application:,,,/RecoilOptimizer;component/Themes/Motion.xaml", UriKind.Absolute)
                            });
                        }

                        // The log text is fixed in Spanish and does not follow CurrentLanguage.
                        string themeMsg = themeName switch
                        {
                            "Cyber HUD" => "[Theme] Perfil visual activado: Opción 2 — Cybernetic Obsidian HUD",
                            "Graphite" => "[Theme] Perfil visual activado: Opción 3 — Graphite Architectural HUD (sample-author/graphite)",
                            _ => "[Theme] Perfil visual activado: Opción 1 — Studio Clean Dark"
                        };
                        AddLog(themeMsg);
                    }
                }
                catch (Exception ex)
                {
                    // Load errors, such as a bad pack URI, are only logged, and the merged
                    // dictionaries may already have been changed by then.
                    AddLog($"[Theme Error] {ex.Message}");
                }
            });
        }

        // Additional Public Accessors
        public object LogsLock => _logsLock;
        /// <summary>
        /// The agent and security properties are get-only, so they can be assigned only during
        /// construction.
        /// </summary>
        public LatencyWatchdogAgent WatchdogAgent { get; }
        public ProcessGovernorAgent GovernorAgent { get; }
        public HardwareTopologyAgent TopologyAgent { get; }
        public RollbackGuardianAgent RollbackGuardian { get; }
        public ILatencyDiagnosticService LatencyDiagnosticService => _latencyDiagnosticService;
        public IDriverManagerService DriverManagerService => _driverManagerService;
        public IThermalSentinelService ThermalSentinelService => _thermalSentinelService;
        /// <summary>
        /// This is settable from outside, unlike the agent accessors above.
        /// </summary>
        public bool IsHeadless { get; set; }

        // Security Services Accessors
        public RecoilOptimizer.Security.ISecuritySentinel SecuritySentinel { get; }
        public RecoilOptimizer.Security.IAntiAnalysisSentinel AntiAnalysisSentinel { get; }
        public RecoilOptimizer.Security.IApiIntegrityGuard ApiIntegrityGuard { get; }
        public RecoilOptimizer.Security.IPayloadVault PayloadVault { get; }
        public IOptimizationEngine OptimizationEngine => _optimizationEngine;
        public IProfilePortabilityService ProfilePortabilityService => _profilePortabilityService;
        public IBloatwareManagerService BloatwareManagerService => _bloatwareManagerService;

        /// <summary>
        /// This passes concrete registry, process runner, service manager and utility
        /// implementations, null for every other dependency, and true as the tenth argument.
        /// </summary>
        public MainViewModel()
            : this(
                new RegistryService(),
                new SystemProcessRunner(),
                new ServiceManager(null),
                new SystemUtilities(null),
                null, null, null, null,
                null, true,
                null, null, null, null,
                null, null, null, null,
                null, null, null)
        { }
    }
}
