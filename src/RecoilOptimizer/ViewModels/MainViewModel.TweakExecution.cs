/*
 * Runs batch apply and revert passes over the tweaks from GetAllTweaks, and updates progress and
 * each tweak's IsApplied and StatusText on the UI thread through DispatchIfNecessary. Before
 * applying, it takes a pre-flight registry snapshot. Outside headless mode it also writes a .reg
 * export, a revert command script and a readme in the current language to the backups folder, and
 * copies them to the desktop folder. Each tweak then runs its own async action in order, a failure
 * is logged and the loop goes on, and both passes end by refreshing the active power plan.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Mirrors the Win32 MEMORYSTATUSEX layout field for field, and sequential layout keeps the
    /// native order. dwLength must hold the marshaled struct size before the struct is passed to
    /// GlobalMemoryStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        /// <summary>
        /// Percentage of physical memory in use, 0 to 100.
        /// </summary>
        public uint dwMemoryLoad;
        /// <summary>
        /// The ull fields are byte counts filled in by the native call.
        /// </summary>
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    public async Task ApplyOptimizationsAsync(bool highIntensity)
    {
        bool isEs = CurrentLanguage == "ES";
        // Tweaks already applied are not picked, so a repeat run retries only failed ones. OrderBy
        // is stable: [cpu.a, power.rekos-extreme-plan, net.b] becomes [power.rekos-extreme-plan,
        // cpu.a, net.b].
        var all = GetAllTweaks();
        // Plan-switching tweaks go first so the CPU powercfg values land on the plan that stays active.
        var toApply = all.Where(x => x.IsEnabled && x.IsCompatible && !x.IsApplied)
            .OrderBy(x => x.Id is "power.revert-to-balanced" or "power.rekos-extreme-plan" ? 0 : 1).ToList();

        DispatchIfNecessary(() =>
        {
            // A maximum of 1 keeps the progress range valid when nothing is selected.
            ProgressMaximum = toApply.Count > 0 ? toApply.Count : 1;
            ProgressValue = 0;
        });

        var registryTweaks = toApply
            .Where(x => x.RegTweakInfo != null)
            .Select(x => x.RegTweakInfo!)
            .ToList();

        if (registryTweaks.Any())
        {
            string preFlightBackup = RollbackGuardian.CreatePreFlightSnapshot(registryTweaks, "Batch Apply Execution");
            // An empty returned path means the snapshot failed; this is logged but does not stop
            // the batch.
            if (!string.IsNullOrEmpty(preFlightBackup))
            {
                AddLog($"[INFO] Backup pre-vuelo creado por RollbackGuardian: {preFlightBackup}");
            }
            else
            {
                AddLog("[WARN] Falló la creación del backup .reg pre-vuelo.");
            }
        }

        if (!IsHeadless)
        {
            try
            {
                string backupsDir = BackupStorageHelper.GetBackupsDirectory();
                string desktopBackupsDir = BackupStorageHelper.GetDesktopBackupsDirectory();
                string regPath = Path.Combine(backupsDir, "RECOIL_REVERT_ORIGINAL.reg");

                // Every registry tweak is passed, not only those in this batch, so the revert file
                // covers the whole list.
                var currentAll = all.Where(x => x.RegTweakInfo != null).Select(x => x.RegTweakInfo!).ToList();
                _registryService.ExportBackupReg(currentAll, regPath);
                _systemUtilities.GenerateRevertCommandsScript(backupsDir);

                bool isEsLocale = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);
                string leemePath = Path.Combine(backupsDir, isEsLocale ? "LEEME_REVERSION.txt" : "README_REVERT.txt");
                string leemeContent = isEsLocale
                    ? "INSTRUCCIONES DE RESTAURACIÓN:\r\n" +
                      "1. Para restaurar el registro, haz doble clic en 'RECOIL_REVERT_ORIGINAL.reg' y acepta la advertencia.\r\n" +
                      "2. Para restaurar los comandos y servicios, haz clic derecho en 'RECOIL_REVERT_COMMANDS.cmd' y selecciona 'Ejecutar como administrador'.\r\n" +
                      "3. Reinicia tu computadora."
                    : "RESTORATION INSTRUCTIONS:\r\n" +
                      "1. To restore the registry, double-click 'RECOIL_REVERT_ORIGINAL.reg' and accept the prompt.\r\n" +
                      "2. To restore commands and services, right-click 'RECOIL_REVERT_COMMANDS.cmd' and select 'Run as administrator'.\r\n" +
                      "3. Restart your computer.";
                string fileName = isEsLocale ? "LEEME_REVERSION.txt" : "README_REVERT.txt";
                File.WriteAllText(leemePath, leemeContent);

                // The message assumes the desktop copy worked and falls back to backupsDir only if
                // copying throws; when both directories are the same, nothing is copied.
                string savedIn = $"{backupsDir} y Escritorio";
                try
                {
                    if (desktopBackupsDir != backupsDir && File.Exists(regPath))
                    {
                        File.Copy(regPath, Path.Combine(desktopBackupsDir, "RECOIL_REVERT_ORIGINAL.reg"), true);
                        string cmdPath = Path.Combine(backupsDir, "RECOIL_REVERT_COMMANDS.cmd");
                        if (File.Exists(cmdPath))
                            File.Copy(cmdPath, Path.Combine(desktopBackupsDir, "RECOIL_REVERT_COMMANDS.cmd"), true);
                        File.Copy(leemePath, Path.Combine(desktopBackupsDir, fileName), true);
                    }
                }
                catch (Exception ex)
                {
                    savedIn = backupsDir;
                    AddLog($"[WARN] No se pudieron copiar los respaldos a {desktopBackupsDir}: {ex.Message}");
                }

                AddLog($"[OK] Respaldos y script de reversión generados en: {savedIn}");
            }
            catch (Exception ex)
            {
                // Backup problems are only warnings; the tweaks below are still applied.
                AddLog($"[WARN] No se pudieron generar los respaldos de reversión: {ex.Message}");
            }
        }

        foreach (var t in toApply)
        {
            // This check sits outside the try, so cancellation leaves the method, skipping the
            // rest of the batch and UpdateActivePowerPlan; with no _activeCts nothing is checked.
            _activeCts?.Token.ThrowIfCancellationRequested();
            try
            {
                if (!t.IsCompatible)
                {
                    AddLog($"[OMITIDO] {t.Name} omitido por incompatibilidad de hardware: {t.IncompatibilityReason}");
                    continue;
                }

                if (t.ApplyAction != null)
                {
                    AddLog($"[*] Aplicando: {t.Name}");
                    // A false result leaves IsApplied unset, and an exception goes to the catch
                    // and the loop continues.
                    bool success = await t.ApplyAction();
                    if (success)
                    {
                        DispatchIfNecessary(() =>
                        {
                            t.IsApplied = true;
                            t.StatusText = isEs ? "Aplicado" : "Applied";
                        });
                        AddLog($"[OK] {t.Name} aplicado.");
                    }
                    else
                    {
                        AddLog($"[FAIL] {t.Name} falló.");
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog(isEs ? $"[ERROR] Excepción al aplicar {t.Name}: {ex.Message}" : $"[ERROR] Exception applying {t.Name}: {ex.Message}");
            }
            finally
            {
                // Runs for every item, skipped ones included, so ProgressValue ends equal to the
                // count.
                DispatchIfNecessary(() => ProgressValue++);
            }
        }
        UpdateActivePowerPlan();
    }

    /// <summary>
    /// Reverts applied tweaks the user has unchecked. With A applied and checked and B applied and
    /// unchecked, only B is reverted, and if both are checked, both are. No backups are taken and
    /// cancellation is not checked.
    /// </summary>
    public async Task RevertAsync()
    {
        bool isEs = CurrentLanguage == "ES";
        var all = GetAllTweaks();
        var toRevert = all.Where(x => !x.IsEnabled && x.IsApplied).ToList();

        // Fallback: if no unchecked tweak is still applied, revert every applied tweak.
        if (toRevert.Count == 0)
        {
            toRevert = all.Where(x => x.IsApplied).ToList();
        }

        if (toRevert.Count == 0)
        {
            AddLog(isEs ? "[INFO] No hay optimizaciones aplicadas para restaurar." : "[INFO] No applied tweaks to restore.");
            return;
        }

        DispatchIfNecessary(() =>
        {
            ProgressMaximum = toRevert.Count > 0 ? toRevert.Count : 1;
            ProgressValue = 0;
        });

        foreach (var t in toRevert)
        {
            try
            {
                if (t.RevertAction != null)
                {
                    AddLog($"[*] Revirtiendo: {t.Name}");
                    bool success = await t.RevertAction();
                    if (success)
                    {
                        DispatchIfNecessary(() =>
                        {
                            t.IsApplied = false;
                            t.StatusText = isEs ? "No Aplicado" : "Not Applied";
                            // Clearing IsEnabled as well means the next apply pass skips this
                            // tweak unless it is checked again.
                            t.IsEnabled = false;
                        });
                        AddLog($"[OK] {t.Name} revertido.");
                    }
                    else
                    {
                        AddLog($"[FAIL] {t.Name} falló.");
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog(isEs ? $"[ERROR] Excepción al revertir {t.Name}: {ex.Message}" : $"[ERROR] Exception reverting {t.Name}: {ex.Message}");
            }
            finally
            {
                DispatchIfNecessary(() => ProgressValue++);
            }
        }
        UpdateActivePowerPlan();
    }
}
