/*
 * Drives the view model's batch actions: applying optimizations, reverting them, rolling back the
 * latest registry snapshot, exporting portable revert files and writing technical reports. Each
 * command first checks IsBusy, shows the log panel and sets IsBusy, moves the heavy work onto the
 * thread pool with Task.Run, then clears IsBusy in a finally block so a thrown error still unlocks
 * the UI. Applying and reverting refuse to start without administrator rights. Applying also holds
 * a semaphore for its whole run. The report writers catch every exception and return a bool, so
 * each caller decides what to log and what banner to show.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.Services.Agents;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Entry point for applying the selected tweaks, called directly rather than through a
        /// generated command. Two guards stop overlap: the _applyBatchLock semaphore rejects a
        /// second apply, and IsBusy rejects an apply while any other command in this class is
        /// running.
        /// </summary>
        public async Task ExecuteApplyBatchAsync()
        {
            // A zero timeout makes WaitAsync return false at once instead of queuing the caller.
            // The return comes before the try, so Release in the outer finally only runs for a
            // slot that was actually taken.
            if (!await _applyBatchLock.WaitAsync(0)) return;
            try
            {
                // This return sits inside the outer try, so the semaphore slot taken above is
                // still released by the outer finally.
                if (IsBusy) return;

                IsBusy = true;
                // This token source lives only for one apply run. The inner finally disposes it
                // and sets the field back to null.
                _activeCts = new System.Threading.CancellationTokenSource();
                bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);

                // The admin check comes before any restore point attempt. This return is outside
                // the inner try/finally, so IsBusy has to be cleared here by hand.
                if (!_systemUtilities.IsAdministrator())
                {
                    ShowLogs = true;
                    string adminLog = isEs
                        ? "[ERROR CRÍTICO] Se requieren permisos de Administrador (UAC) para aplicar optimizaciones en el kernel, servicios y registro del sistema. Por favor ejecute Recoil Optimizer como Administrador."
                        : "[CRITICAL ERROR] Administrator privileges (UAC) required to apply optimizations to system kernel, services, and registry. Please launch Recoil Optimizer as Administrator.";
                    AddLog(adminLog);
                    StatusMessage = isEs ? "Error: Requiere Administrador" : "Error: Admin rights required";
                    IsBusy = false;
                    return;
                }

                // CreateRestorePointInternalAsync reports success only through
                // _hasCreatedRestorePoint, so the flag is read again after the call. Once the flag
                // is set, later batches in the same session skip the restore point step.
                if (!_hasCreatedRestorePoint)
                {
                    await CreateRestorePointInternalAsync();
                    if (!_hasCreatedRestorePoint)
                    {
                        bool vssEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);
                        AddLog(vssEs
                            ? "[AVISO] Protección del sistema (VSS) deshabilitada en Windows. Continuando con respaldo atómico de registro (.reg) garantizado por RollbackGuardian."
                            : "[WARNING] Windows System Protection (VSS) disabled. Proceeding with atomic registry snapshot (.reg) guaranteed by RollbackGuardian.");
                    }
                }

                // Each exit above has already returned, so the log panel and status only switch to
                // the applying state when the run will go ahead.
                ShowLogs = true;
                StatusMessage = isEs ? "Aplicando optimizaciones..." : "Applying tweaks...";
                AddLog(isEs ? "[INFO] Iniciando optimización..." : "[INFO] Starting optimization...");

                try
                {
                    // Task.Run keeps the apply work off the UI thread. The await then resumes on
                    // the caller's context, so the log and property updates below run where the
                    // command was invoked.
                    await Task.Run(async () =>
                    {
                        await ApplyOptimizationsAsync(false);
                    });

                    // The HTML report is written automatically only in interactive runs. It goes
                    // to the same Backups path and file name that ExportTechnicalReportAsync
                    // overwrites.
                    if (!IsHeadless)
                    {
                        try
                        {
                            // Backups is resolved under the application's base directory, not
                            // under BackupStorageHelper's folders.
                            string reportsDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backups");
                            if (!System.IO.Directory.Exists(reportsDir))
                            {
                                System.IO.Directory.CreateDirectory(reportsDir);
                            }
                            string htmlPath = System.IO.Path.Combine(reportsDir, "RECOIL_OPTIMIZATION_REPORT.html");
                            // GenerateTechnicalReportHtml signals failure with false rather than
                            // throwing, so a failed report only skips the log line. The catch
                            // below covers directory creation errors.
                            if (GenerateTechnicalReportHtml(htmlPath))
                                AddLog(isEs
                                    ? "[OK] Informe técnico HTML generado automáticamente en: " + htmlPath
                                    : "[OK] Technical HTML report auto-generated at: " + htmlPath);
                        }
                        catch (Exception)
                        {
                            // Swallow auto-reporting errors silently to avoid interrupting optimization
                        }
                    }

                    // These lines run only when ApplyOptimizationsAsync completed without
                    // throwing. An exception skips them, passes through both finally blocks, and
                    // then reaches the caller.
                    AddLog(isEs ? "[DONE] Operación completada con éxito." : "[DONE] Operation completed successfully.");
                    UpdateTotalCount();
                    StatusMessage = isEs ? "Listo" : "Ready";
                }
                finally
                {
                    // These resets run whether the apply succeeded or threw, so the progress bar
                    // and busy state never stay stuck.
                    _activeCts?.Dispose();
                    _activeCts = null;
                    IsBusy = false;
                    ProgressValue = 0;
                }

                // The restart prompt appears only after a run that did not throw, outside headless
                // mode, and only when the WPF application has a main window.
                if (!IsHeadless)
                {
                    var win = System.Windows.Application.Current?.MainWindow;
                    if (win != null)
                    {
                        ShowRestartDialog = true;
                    }
                }
            }
            finally
            {
                // The slot is released on every path that got past WaitAsync, including the IsBusy
                // and admin-rights early returns.
                _applyBatchLock.Release();
            }
        }

        /// <summary>
        /// The toolkit generates the command from this method, with its availability tied to
        /// CanExecuteAction. There is no semaphore here, so IsBusy is the only guard against
        /// overlap.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAction))]
        private async Task RevertSelectedAsync()
        {
            if (IsBusy) return;

            bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);

            // The rights check runs before IsBusy is set, so this early return leaves nothing to
            // reset.
            if (!_systemUtilities.IsAdministrator())
            {
                ShowLogs = true;
                string adminLog = isEs
                    ? "[ERROR CRÍTICO] Se requieren permisos de Administrador (UAC) para revertir optimizaciones del sistema. Por favor ejecute Recoil Optimizer como Administrador."
                    : "[CRITICAL ERROR] Administrator privileges (UAC) required to revert system optimizations. Please launch Recoil Optimizer as Administrator.";
                AddLog(adminLog);
                StatusMessage = isEs ? "Error: Requiere Administrador" : "Error: Admin rights required";
                return;
            }

            ShowLogs = true;
            IsBusy = true;
            StatusMessage = isEs ? "Revirtiendo optimizaciones..." : "Reverting tweaks...";
            AddLog(isEs ? "[INFO] Iniciando reversión..." : "[INFO] Starting reversion...");
            try
            {
                // RevertAsync runs on the thread pool. If it throws, the finally below still
                // clears IsBusy, and the status text and success banner are skipped.
                await Task.Run(async () =>
                {
                    await RevertAsync();
                });
                AddLog(isEs ? "[DONE] Operación completada con éxito." : "[DONE] Operation completed successfully.");
                // After a revert, the count, the profile controls and the score are recalculated
                // from the new tweak states.
                UpdateTotalCount();
                UpdateProfileUiState();
                UpdateOptimizationScore(null);
                StatusMessage = isEs ? "Listo" : "Ready";
            }
            finally
            {
                IsBusy = false;
                ProgressValue = 0;
            }

            // The banner is hidden three seconds later by awaiting the delay. The command's task
            // therefore stays running for those three seconds; with the toolkit's default of no
            // concurrent executions, the command itself remains disabled until then.
            SuccessBannerText = isEs ? "Cambios revertidos correctamente." : "Changes reverted successfully.";
            ShowSuccessBanner = true;
            await Task.Delay(3000);
            ShowSuccessBanner = false;
        }

        /// <summary>
        /// One-click restore of the newest registry snapshot through
        /// RollbackGuardian.RestoreLatestSnapshot, which returns false on failure or when no
        /// snapshot exists. The log and status texts here are fixed strings and do not follow
        /// CurrentLanguage.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAction))]
        private async Task RollbackLatestSnapshotAsync()
        {
            if (IsBusy) return;
            ShowLogs = true;
            IsBusy = true;
            StatusMessage = "Restoring latest registry snapshot...";
            AddLog("[INFO] Ejecutando rollback de 1-clic al snapshot anterior...");

            // success is declared outside the try so the refresh after the finally can read it.
            bool success = false;
            try
            {
                // If the restore throws, the finally still clears IsBusy and the exception
                // propagates, so no refresh happens.
                success = await Task.Run(() => RollbackGuardian.RestoreLatestSnapshot());
                if (success)
                {
                    AddLog("[OK] Snapshot restaurado exitosamente.");
                    StatusMessage = "Rollback completed successfully.";
                }
                else
                {
                    AddLog("[WARN] No se pudo restaurar el snapshot o no hay snapshots disponibles.");
                    StatusMessage = "Rollback failed or no snapshot found.";
                }
            }
            finally
            {
                IsBusy = false;
            }

            // The state scan only runs once IsBusy is released
            if (success) await RefreshStatesAsync();
        }

        /// <summary>
        /// Builds a set of portable revert files: a .reg export of every registry-based tweak, a
        /// revert .cmd script, and a README. It then copies them into the Desktop backups folder
        /// when that folder is a different one.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAction))]
        public async Task ExportStandaloneBackupAsync()
        {
            if (IsBusy) return;
            ShowLogs = true;
            IsBusy = true;
            StatusMessage = "Exporting standalone .reg backup...";
            AddLog("[INFO] Exportando respaldo portátil de restauración de fábrica a Escritorio...");

            try
            {
                string backupDir = BackupStorageHelper.GetBackupsDirectory("");
                string desktopBackupDir = BackupStorageHelper.GetDesktopBackupsDirectory();
                string backupReg = Path.Combine(backupDir, "RECOIL_REVERT_ORIGINAL.reg");
                var all = GetAllTweaks().ToList();
                // Only tweaks that carry RegTweakInfo go to the .reg exporter. The Where filter is
                // what backs the null-forgiving operator in the Select.
                var regTweaks = all.Where(x => x.RegTweakInfo != null).Select(x => x.RegTweakInfo!).ToList();

                // The two exports run one after the other, each off the UI thread. The command
                // script is generated even if the .reg export failed.
                bool ok = await Task.Run(() => _registryService.ExportBackupReg(regTweaks, backupReg));
                bool okCmd = await Task.Run(() => _systemUtilities.GenerateRevertCommandsScript(backupDir));

                // One successful export is enough to write the README and attempt the Desktop
                // copy. Only when both fail does the export report failure.
                if (ok || okCmd)
                {
                    bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);
                    // The README file name and its text both follow the UI language, and the same
                    // name is reused for the Desktop copy.
                    string readmeFileName = isEs ? "LEEME_REVERSION.txt" : "README_REVERT.txt";
                    string readmePath = Path.Combine(backupDir, readmeFileName);
                    string readmeText = isEs
                        ? "INSTRUCCIONES DE RESTAURACIÓN:\r\n" +
                          "1. Para restaurar el registro, haz doble clic en 'RECOIL_REVERT_ORIGINAL.reg' y acepta la advertencia.\r\n" +
                          "2. Para restaurar los comandos y servicios, haz clic derecho en 'RECOIL_REVERT_COMMANDS.cmd' y selecciona 'Ejecutar como administrador'.\r\n" +
                          "3. Reinicia tu computadora."
                        : "RESTORATION INSTRUCTIONS:\r\n" +
                          "1. To restore the registry, double-click 'RECOIL_REVERT_ORIGINAL.reg' and accept the prompt.\r\n" +
                          "2. To restore commands and services, right-click 'RECOIL_REVERT_COMMANDS.cmd' and select 'Run as administrator'.\r\n" +
                          "3. Restart your computer.";
                    // This write is outside the inner try. If it fails, the exception leaves the
                    // method after the finally clears IsBusy, and no banner appears.
                    File.WriteAllText(readmePath, readmeText);

                    // Also copy to Desktop\Backups when it differs from the backup folder
                    string savedIn = backupDir + " y " + desktopBackupDir;
                    // Copy failures are caught separately, so a Desktop problem still counts as a
                    // completed export with the files left in backupDir.
                    try
                    {
                        // The copy happens only when the two folder strings differ by exact,
                        // case-sensitive comparison and the .reg file exists. If only the .cmd
                        // export succeeded, nothing is copied. Existing Desktop files are
                        // overwritten.
                        if (desktopBackupDir != backupDir && File.Exists(backupReg))
                        {
                            File.Copy(backupReg, Path.Combine(desktopBackupDir, "RECOIL_REVERT_ORIGINAL.reg"), true);
                            string cmdFile = Path.Combine(backupDir, "RECOIL_REVERT_COMMANDS.cmd");
                            if (File.Exists(cmdFile))
                                File.Copy(cmdFile, Path.Combine(desktopBackupDir, "RECOIL_REVERT_COMMANDS.cmd"), true);
                            File.Copy(readmePath, Path.Combine(desktopBackupDir, readmeFileName), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // savedIn falls back to backupDir on any copy error. Files copied before
                        // the error may still be on the Desktop.
                        savedIn = backupDir;
                        AddLog("[WARN] No se pudieron copiar los respaldos a " + desktopBackupDir + ": " + ex.Message);
                    }

                    AddLog("[OK] Respaldos portátiles creados en: " + savedIn);
                    StatusMessage = "Portable backups exported to \\Backups and Desktop\\Backups.";
                    SuccessBannerText = isEs
                        ? "Respaldos portátiles guardados en Escritorio\\Backups"
                        : "Standalone backups exported to Desktop\\Backups";
                    ShowSuccessBanner = true;

                    // Fire-and-forget hide: the command finishes at once and the banner clears
                    // four seconds later. ContinueWith runs off the UI thread, so the property
                    // change goes through DispatchIfNecessary.
                    _ = Task.Delay(4000).ContinueWith(_ => DispatchIfNecessary(() => ShowSuccessBanner = false));
                }
                else
                {
                    AddLog("[WARN] No se pudieron exportar los respaldos portátiles.");
                    StatusMessage = "Export failed.";
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Writes HTML, Markdown and JSON reports into Backups under the application base
        /// directory. The banner appears only when all three succeed.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAction))]
        public async Task ExportTechnicalReportAsync()
        {
            if (IsBusy) return;
            ShowLogs = true;
            IsBusy = true;
            StatusMessage = "Exporting technical optimization report...";
            AddLog("[INFO] Generando informe técnico de auditoría y optimización en HTML, Markdown y JSON...");

            try
            {
                string reportsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backups");
                // CreateDirectory does nothing when the folder already exists, so no existence
                // check is needed first.
                Directory.CreateDirectory(reportsDir);

                string htmlPath = Path.Combine(reportsDir, "RECOIL_OPTIMIZATION_REPORT.html");
                string mdPath = Path.Combine(reportsDir, "RECOIL_DIAGNOSTICS.md");
                string jsonPath = Path.Combine(reportsDir, "RECOIL_DIAGNOSTICS.json");

                // Each generator runs on the thread pool in turn. All three are always attempted,
                // because each result is awaited separately and not short-circuited.
                bool okHtml = await Task.Run(() => GenerateTechnicalReportHtml(htmlPath));
                bool okMarkdown = await Task.Run(() => GenerateTechnicalReportMarkdown(mdPath));
                bool okJson = await Task.Run(() => GenerateTechnicalReportJson(jsonPath));

                if (okHtml && okMarkdown && okJson)
                {
                    AddLog("[OK] Informes técnicos generados exitosamente en " + reportsDir + " (HTML, Markdown y JSON)");
                    StatusMessage = "Technical reports exported to \\Backups.";
                    // This check chooses English only when CurrentLanguage equals EN. Any other
                    // value gets Spanish, whereas other commands choose Spanish only for ES; for
                    // example, FR gives Spanish here and English elsewhere.
                    SuccessBannerText = string.Equals(CurrentLanguage, "EN", StringComparison.OrdinalIgnoreCase)
                        ? "Technical reports saved to \\Backups (HTML, MD, JSON)"
                        : "Informes técnicos guardados en \\Backups (HTML, MD, JSON)";
                    ShowSuccessBanner = true;
                    _ = Task.Delay(4000).ContinueWith(_ => DispatchIfNecessary(() => ShowSuccessBanner = false));
                }
                else
                {
                    AddLog("[WARN] No se pudo generar uno o más informes técnicos.");
                    StatusMessage = "Report export failed.";
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds a self-contained dark-themed HTML page with inline CSS and Spanish labels, and
        /// overwrites filePath with it. Any exception, from tweak enumeration through the file
        /// write, turns into a false return.
        /// </summary>
        public bool GenerateTechnicalReportHtml(string filePath)
        {
            try
            {
                var all = GetAllTweaks().ToList();
                // A tweak counts as applied only when it is also compatible. For example, with 120
                // tweaks in the catalog, 90 compatible and 40 of those applied, the badge reads 40
                // / 90 COMPATIBLES ACTIVAS (120 TOTALES).
                var applied = all.Where(t => t.IsApplied && t.IsCompatible).ToList();
                int appliedCount = applied.Count;
                int catalogCount = all.Count;
                int compatibleCount = all.Count(t => t.IsCompatible);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("<!DOCTYPE html>");
                sb.AppendLine("<html lang=\"es\">");
                sb.AppendLine("<head>");
                sb.AppendLine("<meta charset=\"UTF-8\">");
                sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
                sb.AppendLine("<title>Recoil Optimizer — Informe Técnico de Puesta a Punto</title>");
                sb.AppendLine("<style>");
                sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background: #0E0F12; color: #F8F9FA; margin: 0; padding: 24px; line-height: 1.5; }");
                sb.AppendLine(".container { max-width: 960px; margin: 0 auto; background: #121316; border: 1px solid #2A2B33; border-radius: 12px; padding: 32px; box-shadow: 0 10px 30px rgba(0,0,0,0.6); }");
                sb.AppendLine(".header { display: flex; justify-content: space-between; align-items: center; border-bottom: 1px solid #2A2B33; padding-bottom: 20px; margin-bottom: 24px; }");
                sb.AppendLine(".title { font-size: 24px; font-weight: 700; color: #F59E0B; margin: 0; }");
                sb.AppendLine(".badge { background: #18191E; color: #F59E0B; border: 1px solid #78350F; padding: 4px 10px; border-radius: 6px; font-size: 11px; font-weight: bold; }");
                sb.AppendLine(".meta { font-size: 12px; color: #A1A1AA; margin-top: 4px; }");
                sb.AppendLine(".grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 16px; margin-bottom: 24px; }");
                sb.AppendLine(".card { background: #18191E; border: 1px solid #2A2B33; border-radius: 8px; padding: 14px; }");
                sb.AppendLine(".card-label { font-size: 11px; font-weight: 600; color: #71717A; text-transform: uppercase; margin-bottom: 4px; }");
                sb.AppendLine(".card-val { font-size: 14px; font-weight: 700; color: #F8F9FA; }");
                sb.AppendLine(".accent { color: #F59E0B; }");
                sb.AppendLine(".green { color: #10B981; }");
                sb.AppendLine(".orange { color: #F59E0B; }");
                sb.AppendLine("table { width: 100%; border-collapse: collapse; margin-top: 12px; margin-bottom: 24px; font-size: 12px; }");
                sb.AppendLine("th { background: #121316; color: #A1A1AA; font-weight: 600; text-align: left; padding: 10px 12px; border-bottom: 1px solid #2A2B33; }");
                sb.AppendLine("td { padding: 10px 12px; border-bottom: 1px solid #1E1F24; color: #E4E4E7; }");
                sb.AppendLine("tr:hover { background: #22232A; }");
                sb.AppendLine(".guide { background: #18191E; border: 1px solid #2A2B33; border-radius: 8px; padding: 18px; margin-top: 24px; }");
                sb.AppendLine(".guide h3 { margin-top: 0; color: #F59E0B; font-size: 15px; }");
                sb.AppendLine(".guide p, .guide ol { font-size: 12.5px; color: #A1A1AA; line-height: 1.6; margin: 6px 0; }");
                sb.AppendLine("code { background: #121316; color: #FBBF24; padding: 2px 6px; border-radius: 4px; font-family: Consolas, monospace; font-size: 12px; }");
                sb.AppendLine("</style>");
                sb.AppendLine("</head>");
                sb.AppendLine("<body>");
                sb.AppendLine("<div class=\"container\">");
                sb.AppendLine("  <div class=\"header\">");
                sb.AppendLine("    <div>");
                sb.AppendLine("      <div class=\"title\">⚡ RECOIL OPTIMIZER</div>");
                // The header timestamp uses local time, while the Markdown report stamps UTC.
                sb.AppendLine($"      <div class=\"meta\">Informe Técnico de Optimización • {DateTime.Now:yyyy-MM-dd HH:mm:ss} • Arquitectura Zero-Footprint</div>");
                sb.AppendLine("    </div>");
                sb.AppendLine($"    <div class=\"badge\">{appliedCount} / {compatibleCount} COMPATIBLES ACTIVAS ({catalogCount} TOTALES)</div>");
                sb.AppendLine("  </div>");

                sb.AppendLine("  <div class=\"grid\">");
                // Hardware strings are HTML-encoded, so characters such as & or < in a device name
                // cannot break the markup.
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Procesador (CPU)</div><div class=\"card-val accent\">{System.Net.WebUtility.HtmlEncode(CpuModel)}</div></div>");
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Gráficos (GPU)</div><div class=\"card-val accent\">{System.Net.WebUtility.HtmlEncode(GpuModel)}</div></div>");
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Memoria RAM</div><div class=\"card-val\">{System.Net.WebUtility.HtmlEncode(DetectedRam)}</div></div>");
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Plan / Factor de Forma</div><div class=\"card-val orange\">{System.Net.WebUtility.HtmlEncode(ActivePowerPlan)} • {System.Net.WebUtility.HtmlEncode(FormFactorName)}</div></div>");
                sb.AppendLine("  </div>");

                sb.AppendLine("  <div class=\"grid\">");
                // The 0.0 format uses the current culture, so 123.45 µs prints as 123.5 or 123,5
                // depending on the locale. LatencyReductionText is inserted without encoding.
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Línea Base DPC (Antes)</div><div class=\"card-val\">{BaselineDpcLatencyMicroseconds:0.0} µs</div></div>");
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Latencia DPC Optimizada</div><div class=\"card-val green\">{CurrentBenchmarkLatencyMicroseconds:0.0} µs</div></div>");
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Reducción de Jitter</div><div class=\"card-val green\">{LatencyReductionText}</div></div>");
                sb.AppendLine($"    <div class=\"card\"><div class=\"card-label\">Controlador Principal</div><div class=\"card-val\" style=\"font-size:11px;\">{System.Net.WebUtility.HtmlEncode(HighestLatencyDriver)}</div></div>");
                sb.AppendLine("  </div>");

                sb.AppendLine("  <h2 style=\"font-size:16px; margin:20px 0 10px 0; color:#F1F5F9;\">📋 Auditoría de Optimizaciones Aplicadas</h2>");
                sb.AppendLine("  <table>");
                sb.AppendLine("    <thead><tr><th>Categoría</th><th>Optimización</th><th>Hardware Compatible</th><th>Riesgo</th><th>Estado</th></tr></thead>");
                sb.AppendLine("    <tbody>");

                // When no compatible tweak is applied, the table lists the enabled tweaks instead.
                // Otherwise every row comes from applied, so every status cell shows Aplicado;
                // Pendiente appears only in the fallback.
                var rowsSource = applied.Any() ? applied : all.Where(x => x.IsEnabled).ToList();
                foreach (var t in rowsSource)
                {
                    // Every tweak field is encoded. The status cell's class reuses the green and
                    // orange rules defined in the stylesheet above.
                    sb.AppendLine($"    <tr><td>{System.Net.WebUtility.HtmlEncode(t.Category)}</td><td><strong>{System.Net.WebUtility.HtmlEncode(t.Name)}</strong><br><span style=\"color:#64748B; font-size:11px;\">{System.Net.WebUtility.HtmlEncode(t.Description)}</span></td><td>{System.Net.WebUtility.HtmlEncode(t.HardwareBadge)}</td><td>{System.Net.WebUtility.HtmlEncode(t.RiskLevel)}</td><td class=\"{(t.IsApplied ? "green" : "orange")}\">{(t.IsApplied ? "Aplicado" : "Pendiente")}</td></tr>");
                }

                sb.AppendLine("    </tbody>");
                sb.AppendLine("  </table>");

                sb.AppendLine("  <div class=\"guide\">");
                // The U+FE0F variation selector asks for the emoji form of the shield symbol; the
                // Markdown headings use it in the same way.
                sb.AppendLine("    <h3>🛡\uFE0F Guía de Restauración de Fábrica (Zero-Footprint)</h3>");
                sb.AppendLine("    <p>Esta aplicación ha inyectado todas las optimizaciones de forma nativa en el Registro, BCD, Drivers y Servicios de Windows. <strong>Puedes desinstalar Recoil Optimizer en cualquier momento</strong> y los beneficios de baja latencia perdurarán sin consumir RAM en segundo plano.</p>");
                sb.AppendLine("    <p>Si en el futuro deseas revertir tu equipo al estado original de fábrica de Windows:</p>");
                sb.AppendLine("    <ol>");
                sb.AppendLine("      <li>Localiza los archivos <code>RECOIL_REVERT_ORIGINAL.reg</code> y <code>RECOIL_REVERT_COMMANDS.cmd</code> que fueron creados en tu Escritorio o carpeta Backups.</li>");
                sb.AppendLine("      <li>Haz doble clic sobre el archivo .reg y acepta el aviso del Control de Cuentas de Usuario (UAC).</li>");
                sb.AppendLine("      <li>Haz clic derecho sobre el archivo .cmd y selecciona <i>Ejecutar como Administrador</i>.</li>");
                sb.AppendLine("      <li>Reinicia el ordenador. Todos los parámetros de Windows regresarán a sus valores predeterminados de fábrica.</li>");
                sb.AppendLine("    </ol>");
                sb.AppendLine("  </div>");

                sb.AppendLine("</div>");
                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                // Encoding.UTF8 writes a byte-order mark, and the write replaces any existing file
                // at filePath.
                File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// English Markdown counterpart of the HTML report, using the same counts and row fallback
        /// and adding the OS name and build. Values are inserted without escaping, and any
        /// exception becomes false.
        /// </summary>
        public bool GenerateTechnicalReportMarkdown(string filePath)
        {
            try
            {
                var all = GetAllTweaks().ToList();
                var applied = all.Where(t => t.IsApplied && t.IsCompatible).ToList();
                int appliedCount = applied.Count;
                int catalogCount = all.Count;
                int compatibleCount = all.Count(t => t.IsCompatible);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# ⚡ RECOIL OPTIMIZER — Technical Optimization & Hardware Audit");
                sb.AppendLine();
                // The two trailing spaces on these lines force Markdown line breaks, so the status
                // lines render on separate lines rather than merging into one paragraph.
                sb.AppendLine($"**Generated:** {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC  ");
                sb.AppendLine($"**Architecture:** Zero-Footprint In-Memory / Registry Native  ");
                sb.AppendLine($"**Status:** {appliedCount} / {compatibleCount} Compatible Optimizations Active ({catalogCount} total in catalog)  ");
                sb.AppendLine();

                sb.AppendLine("## 🖥\uFE0F System Hardware & Environment");
                sb.AppendLine();
                sb.AppendLine("| Component | Specification |");
                sb.AppendLine("| :--- | :--- |");
                sb.AppendLine($"| **Processor (CPU)** | {CpuModel} |");
                sb.AppendLine($"| **Graphics (GPU)** | {GpuModel} |");
                sb.AppendLine($"| **System RAM** | {DetectedRam} |");
                sb.AppendLine($"| **Form Factor** | {FormFactorName} |");
                sb.AppendLine($"| **Power Plan** | {ActivePowerPlan} |");
                sb.AppendLine($"| **Operating System** | {OperatingSystemName} (Build {WindowsBuildNumber}) |");
                sb.AppendLine();

                sb.AppendLine("## ⏱\uFE0F Latency & DPC Performance Diagnostics");
                sb.AppendLine();
                sb.AppendLine($"- **Baseline DPC Latency:** {BaselineDpcLatencyMicroseconds:0.0} µs");
                sb.AppendLine($"- **Optimized DPC Latency:** {CurrentBenchmarkLatencyMicroseconds:0.0} µs");
                sb.AppendLine($"- **Jitter / Latency Reduction:** {LatencyReductionText}");
                sb.AppendLine($"- **Highest Latency Driver:** {HighestLatencyDriver}");
                sb.AppendLine();

                sb.AppendLine("## 📋 Audit of Optimizations");
                sb.AppendLine();
                sb.AppendLine("| Category | Optimization | Hardware Target | Risk | State |");
                sb.AppendLine("| :--- | :--- | :--- | :--- | :--- |");

                // The same fallback as the HTML report: applied compatible tweaks, or the enabled
                // ones when none are applied.
                var rowsSource = applied.Any() ? applied : all.Where(x => x.IsEnabled).ToList();
                foreach (var t in rowsSource)
                {
                    sb.AppendLine($"| {t.Category} | {t.Name} | {t.HardwareBadge} | {t.RiskLevel} | {(t.IsApplied ? "Applied" : "Pending")} |");
                }
                sb.AppendLine();

                sb.AppendLine("## 🛡\uFE0F Zero-Footprint Rollback Guide");
                sb.AppendLine("All optimizations are applied natively to Windows kernel and registry without any persistent background services or agents.");
                sb.AppendLine("To restore all Windows default settings, run `RECOIL_REVERT_ORIGINAL.reg` and `RECOIL_REVERT_COMMANDS.cmd` (as Administrator) located on your Desktop or Backups folder, then reboot.");

                // The write and the catch below follow the HTML writer: UTF-8 with a byte-order
                // mark, overwriting filePath, and false on any exception.
                File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
