/*
 * View-model commands for the driver page: scanning devices, installing, enabling, backing up,
 * rolling back and verifying drivers, and switching the list filter and language. Each command
 * calls the driver manager service, then recomputes the summary counters from the cached
 * `_allDriverDevices` list and refreshes the visible list. `IsDriverScanning` guards the bulk
 * operations against each other. Per-device commands are guarded by the item's own `IsUpdating`
 * flag, and some success paths show a banner that a delayed task hides again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Runs in two phases so the user sees the device list before the slower update lookup
        /// finishes. Phase one publishes the plain scan with its counts. Phase two replaces the
        /// list and counts with the results of the update check. If phase two throws, the phase-one
        /// list and counts stay on screen and only the status text shows the error.
        /// </summary>
        [RelayCommand]
        public async Task ScanDriversAsync()
        {
            // A scan already in progress makes a second call a no-op, so the cached list is never
            // replaced by two overlapping runs.
            if (IsDriverScanning) return;

            IsDriverScanning = true;
            DriverScanStatusText = CurrentLanguage == "ES" ? "Escaneando dispositivos y consultando catálogo WHQL..." : "Scanning devices and querying WHQL catalog...";
            AddLog("[Drivers] Iniciando escaneo de dispositivos y Hardware IDs...");

            try
            {
                // 1. Escaneo estructural PnP rápido inicial
                var scannedDevices = await _driverManagerService.ScanDevicesAndDriversAsync();
                // The cache is cleared and refilled in place rather than swapped, so every other
                // command that reads `_allDriverDevices` sees the new contents.
                _allDriverDevices.Clear();
                _allDriverDevices.AddRange(scannedDevices);
                FilterDriversList();

                TotalDevicesCount = scannedDevices.Count;
                MissingDriversCount = scannedDevices.Count(d => d.IsMissingDriver);
                DisabledDriversCount = scannedDevices.Count(d => d.IsDisabled);
                AvailableUpdatesCount = scannedDevices.Count(d => d.CanUpdate);
                // The recommendation count reads the cache, which at this point holds exactly the
                // same items as `scannedDevices`.
                RecommendedDisableCount = _allDriverDevices.Count(d => d.Recommendation == DriverRecommendation.RecommendedDisable);

                // 2. Consulta de actualizaciones oficiales más recientes
                var updatedDevices = await _driverManagerService.CheckDriverUpdatesAsync(scannedDevices);
                _allDriverDevices.Clear();
                _allDriverDevices.AddRange(updatedDevices);
                FilterDriversList();

                TotalDevicesCount = updatedDevices.Count;
                MissingDriversCount = updatedDevices.Count(d => d.IsMissingDriver);
                DisabledDriversCount = updatedDevices.Count(d => d.IsDisabled);
                AvailableUpdatesCount = updatedDevices.Count(d => d.CanUpdate);
                RecommendedDisableCount = _allDriverDevices.Count(d => d.Recommendation == DriverRecommendation.RecommendedDisable);

                // The counts in the message come from the properties just set, so they describe
                // the second phase, not the first.
                var statusMsg = CurrentLanguage == "ES"
                    ? $"[Drivers] Escaneo completado: {TotalDevicesCount} dispositivos auditados, {DisabledDriversCount} desactivados, {MissingDriversCount} con falta de driver, {AvailableUpdatesCount} actualizaciones WHQL disponibles."
                    : $"[Drivers] Scan completed: {TotalDevicesCount} devices audited, {DisabledDriversCount} disabled, {MissingDriversCount} missing drivers, {AvailableUpdatesCount} WHQL updates ready.";

                DriverScanStatusText = statusMsg;
                AddLog(statusMsg);
            }
            catch (Exception ex)
            {
                AddLog($"[Drivers Error] {ex.Message}");
                DriverScanStatusText = $"Error: {ex.Message}";
            }
            finally
            {
                // Clearing the flag in `finally` keeps the scan and bulk-install commands usable
                // after a failed scan.
                IsDriverScanning = false;
            }
        }

        /// <summary>
        /// Installs a driver for one device. On success, it recounts every summary figure from the
        /// cached items rather than rescanning, so the counts reflect whatever state the items hold
        /// after the install call.
        /// </summary>
        [RelayCommand]
        public async Task UpdateDriverAsync(DriverDeviceItem? device)
        {
            // `IsUpdating` acts as a per-item lock, so clicking the same row twice while an
            // operation runs does nothing; other devices stay unaffected.
            if (device == null || device.IsUpdating) return;

            device.IsUpdating = true;
            AddLog($"[Drivers] Iniciando instalación oficial para: {device.DeviceName} ({device.HardwareId})...");

            try
            {
                bool success = await _driverManagerService.InstallDriverAsync(device);
                // A false result is only logged, and the counters and list are left as they were.
                if (success)
                {
                    AddLog($"[Drivers OK] Controlador WHQL instalado y verificado para {device.DeviceName}.");
                    // Recalcular indicadores estadísticos locales
                    DisabledDriversCount = _allDriverDevices.Count(d => d.IsDisabled);
                    MissingDriversCount = _allDriverDevices.Count(d => d.IsMissingDriver);
                    AvailableUpdatesCount = _allDriverDevices.Count(d => d.CanUpdate);
                    RecommendedDisableCount = _allDriverDevices.Count(d => d.Recommendation == DriverRecommendation.RecommendedDisable);

                    FilterDriversList();
                }
                else
                {
                    AddLog($"[Drivers FAIL] No se pudo instalar el controlador para {device.DeviceName}.");
                }
            }
            catch (Exception ex)
            {
                AddLog($"[Drivers Error] {ex.Message}");
            }
            finally
            {
                // Released in `finally`, so the row becomes actionable again even after an
                // exception.
                device.IsUpdating = false;
            }
        }

        /// <summary>
        /// Re-enables a disabled device and follows the same lock, recount and refresh pattern as
        /// the single-device install.
        /// </summary>
        [RelayCommand]
        public async Task EnableDriverAsync(DriverDeviceItem? device)
        {
            if (device == null || device.IsUpdating) return;

            device.IsUpdating = true;
            AddLog($"[Drivers] Reactivando dispositivo en el bus PnP: {device.DeviceName} ({device.HardwareId})...");

            try
            {
                bool success = await _driverManagerService.EnableDriverAsync(device);
                if (success)
                {
                    AddLog($"[Drivers OK] Dispositivo '{device.DeviceName}' reactivado correctamente.");
                    // Recalcular indicadores estadísticos locales inmediatamente
                    DisabledDriversCount = _allDriverDevices.Count(d => d.IsDisabled);
                    MissingDriversCount = _allDriverDevices.Count(d => d.IsMissingDriver);
                    AvailableUpdatesCount = _allDriverDevices.Count(d => d.CanUpdate);
                    RecommendedDisableCount = _allDriverDevices.Count(d => d.Recommendation == DriverRecommendation.RecommendedDisable);

                    FilterDriversList();
                }
                else
                {
                    AddLog($"[Drivers FAIL] No se pudo reactivar el dispositivo {device.DeviceName}.");
                }
            }
            catch (Exception ex)
            {
                AddLog($"[Drivers Error] {ex.Message}");
            }
            finally
            {
                device.IsUpdating = false;
            }
        }

        /// <summary>
        /// Combines enabling and updating into one service call, so a single success flag covers
        /// both steps, and the per-item lock is held across the whole operation.
        /// </summary>
        [RelayCommand]
        public async Task EnableAndUpdateDriverAsync(DriverDeviceItem? device)
        {
            if (device == null || device.IsUpdating) return;

            device.IsUpdating = true;
            AddLog($"[Drivers] Reactivando e instalando controlador oficial para: {device.DeviceName} ({device.HardwareId})...");

            try
            {
                bool success = await _driverManagerService.EnableAndUpdateDriverAsync(device);
                if (success)
                {
                    AddLog($"[Drivers OK] Dispositivo '{device.DeviceName}' reactivado y actualizado exitosamente.");
                    // Recalcular indicadores estadísticos locales
                    DisabledDriversCount = _allDriverDevices.Count(d => d.IsDisabled);
                    MissingDriversCount = _allDriverDevices.Count(d => d.IsMissingDriver);
                    AvailableUpdatesCount = _allDriverDevices.Count(d => d.CanUpdate);
                    RecommendedDisableCount = _allDriverDevices.Count(d => d.Recommendation == DriverRecommendation.RecommendedDisable);

                    FilterDriversList();
                }
                else
                {
                    AddLog($"[Drivers FAIL] No se pudo completar la reactivación/actualización para {device.DeviceName}.");
                }
            }
            catch (Exception ex)
            {
                AddLog($"[Drivers Error] {ex.Message}");
            }
            finally
            {
                device.IsUpdating = false;
            }
        }

        /// <summary>
        /// Installs drivers in bulk for every device that can be updated, is missing a driver or is
        /// disabled.
        /// </summary>
        [RelayCommand]
        public async Task UpdateAllMissingDriversAsync()
        {
            // Shares the scan flag, so a bulk install cannot start while a scan or another bulk
            // install runs.
            if (IsDriverScanning) return;

            // When the visible list has items, only those are targeted, so a category filter
            // narrows the batch. The full cache is used only when the visible list is empty. For
            // example, five visible rows with one updatable, one missing and one disabled device
            // give three targets.
            var targetDevices = (DriverItems.Count > 0 ? DriverItems.AsEnumerable() : _allDriverDevices)
                .Where(d => d.CanUpdate || d.IsMissingDriver || d.IsDisabled)
                .ToList();

            // With nothing to do, the command returns before setting the scan flag, so the UI
            // never flickers into a busy state.
            if (!targetDevices.Any())
            {
                AddLog("[Drivers] No hay controladores pendientes de instalación.");
                return;
            }

            IsDriverScanning = true;
            DriverScanStatusText = CurrentLanguage == "ES"
                ? $"Instalando {targetDevices.Count} controladores oficiales certificados..."
                : $"Installing {targetDevices.Count} official certified drivers...";

            AddLog($"[Drivers] Instalando en lote {targetDevices.Count} controladores oficiales certificados WHQL...");

            try
            {
                // The reported success count comes from the service and can be lower than the
                // number of targets.
                int successCount = await _driverManagerService.InstallAllMissingDriversAsync(targetDevices);

                DisabledDriversCount = _allDriverDevices.Count(d => d.IsDisabled);
                MissingDriversCount = _allDriverDevices.Count(d => d.IsMissingDriver);
                AvailableUpdatesCount = _allDriverDevices.Count(d => d.CanUpdate);
                RecommendedDisableCount = _allDriverDevices.Count(d => d.Recommendation == DriverRecommendation.RecommendedDisable);

                FilterDriversList();

                var finalMsg = CurrentLanguage == "ES"
                    ? $"[Drivers OK] Se instalaron correctamente {successCount} controladores oficiales."
                    : $"[Drivers OK] Successfully installed {successCount} official drivers.";

                DriverScanStatusText = finalMsg;
                AddLog(finalMsg);
                SuccessBannerText = finalMsg;
                ShowSuccessBanner = true;
                // The delay continuation runs off the UI thread, so hiding the banner goes through
                // `DispatchIfNecessary`. The discard means nobody awaits or observes this timer.
                _ = Task.Delay(4000).ContinueWith(_ => DispatchIfNecessary(() => { ShowSuccessBanner = false; }));
            }
            catch (Exception ex)
            {
                AddLog($"[Drivers Error] {ex.Message}");
            }
            finally
            {
                IsDriverScanning = false;
            }
        }

        /// <summary>
        /// Stores the chosen category and refreshes the list, so the category change and the
        /// visible rows always move together.
        /// </summary>
        [RelayCommand]
        public void SetDriverCategory(string category)
        {
            SelectedDriverCategory = category;
            FilterDriversList();
        }

        /// <summary>
        /// Rebuilds the visible list from the cache on the UI thread. "Instalados" keeps devices
        /// that have a driver, "Faltantes" keeps only devices missing one, and any other value,
        /// including null, shows everything. For example, with 10 cached devices of which 2 lack a
        /// driver, "Instalados" shows 8 rows and "Faltantes" shows 2.
        /// </summary>
        public void ApplyDriverFilter()
        {
            DispatchIfNecessary(() =>
            {
                // Clearing before refilling means the list briefly shows nothing, and no stale
                // rows from the previous category survive.
                DriverItems.Clear();
                IEnumerable<DriverDeviceItem> filtered;

                if (SelectedDriverCategory == "Instalados")
                {
                    filtered = _allDriverDevices.Where(d => !d.IsMissingDriver);
                }
                else if (SelectedDriverCategory == "Faltantes")
                {
                    filtered = _allDriverDevices.Where(d => d.IsMissingDriver);
                }
                else
                {
                    filtered = _allDriverDevices;
                }

                foreach (var d in filtered) DriverItems.Add(d);
            });
        }

        /// <summary>
        /// Backs up one device's driver. This command has no busy flag, so repeated clicks start
        /// repeated backups.
        /// </summary>
        [RelayCommand]
        public async Task BackupDriverAsync(DriverDeviceItem? device)
        {
            if (device == null) return;
            AddLog($"[Driver Guardian] Iniciando copia de seguridad para: {device.DeviceName}...");
            bool success = await _driverManagerService.BackupDriverAsync(device);
            if (success)
            {
                // Counts every cached item with a backup, not just this one, so the figure is a
                // running total.
                BackedUpDriversCount = _allDriverDevices.Count(d => d.HasBackup);
                AddLog($"[Driver Guardian OK] Controlador respaldado exitosamente para {device.DeviceName}.");
                SuccessBannerText = CurrentLanguage == "ES" ? $"Respaldo creado para {device.DeviceName}" : $"Backup created for {device.DeviceName}";
                ShowSuccessBanner = true;
                _ = Task.Delay(3000).ContinueWith(_ => DispatchIfNecessary(() => { ShowSuccessBanner = false; }));
            }
        }

        [RelayCommand]
        public async Task RollbackDriverAsync(DriverDeviceItem? device)
        {
            // A rollback is only attempted for items that report an existing backup and are not
            // already rolling back; this method never sets `IsRollingBack` itself.
            if (device == null || !device.HasBackup || device.IsRollingBack) return;
            AddLog($"[Driver Guardian] Revertiendo a versión anterior para: {device.DeviceName}...");
            bool success = await _driverManagerService.RollbackDriverAsync(device);
            if (success)
            {
                FilterDriversList();
                AddLog($"[Driver Guardian OK] Controlador revertido con éxito para {device.DeviceName}.");
                SuccessBannerText = CurrentLanguage == "ES" ? $"Controlador revertido para {device.DeviceName}" : $"Driver rolled back for {device.DeviceName}";
                ShowSuccessBanner = true;
                _ = Task.Delay(3000).ContinueWith(_ => DispatchIfNecessary(() => { ShowSuccessBanner = false; }));
            }
        }

        /// <summary>
        /// Logs `SignatureStatus` after the service call, so the message shows whatever value the
        /// item holds once verification finishes.
        /// </summary>
        [RelayCommand]
        public async Task VerifyDriverSignatureAsync(DriverDeviceItem? device)
        {
            if (device == null) return;
            await _driverManagerService.VerifyDriverSignatureAsync(device);
            AddLog($"[Seguridad WHQL] Certificado verificado para {device.DeviceName}: {device.SignatureStatus}");
        }

        /// <summary>
        /// Backs up every installed driver one at a time; awaiting inside the loop keeps at most
        /// one backup running.
        /// </summary>
        [RelayCommand]
        public async Task BackupAllDriversAsync()
        {
            if (IsDriverScanning) return;
            // Devices missing a driver are skipped because they have nothing installed to copy. An
            // empty result ends the command silently, without a log entry.
            var installedDrivers = _allDriverDevices.Where(d => !d.IsMissingDriver).ToList();
            if (!installedDrivers.Any()) return;

            AddLog($"[Driver Guardian] Creando respaldo masivo de {installedDrivers.Count} controladores instalados...");
            foreach (var device in installedDrivers)
            {
                await _driverManagerService.BackupDriverAsync(device);
            }

            // The total includes items backed up by earlier calls, so the logged number can exceed
            // the count processed in this run.
            BackedUpDriversCount = _allDriverDevices.Count(d => d.HasBackup);
            AddLog($"[Driver Guardian OK] Se respaldaron {BackedUpDriversCount} controladores en \\Backups\\Drivers.");
            SuccessBannerText = CurrentLanguage == "ES"
                ? $"Se respaldaron {BackedUpDriversCount} controladores con éxito."
                : $"Successfully backed up {BackedUpDriversCount} drivers.";
            ShowSuccessBanner = true;
            _ = Task.Delay(3000).ContinueWith(_ => DispatchIfNecessary(() => { ShowSuccessBanner = false; }));
        }

        /// <summary>
        /// Applies only to items flagged as GPU devices and passes the item's own clean-install
        /// flag through to the service.
        /// </summary>
        [RelayCommand]
        public async Task CleanInstallGpuDriverAsync(DriverDeviceItem? device)
        {
            if (device == null || !device.IsGpuDevice) return;
            AddLog($"[GPU Clean Driver] Iniciando instalación limpia sin telemetría para: {device.DeviceName}...");
            bool success = await _driverManagerService.CleanInstallGpuDriverAsync(device, device.IsCleanInstallRequested);
            if (success)
            {
                FilterDriversList();
                AddLog($"[GPU Clean Driver OK] Controlador gráfico instalado en modo puro sin bloatware.");
                SuccessBannerText = CurrentLanguage == "ES" ? $"Instalación limpia completada para {device.DeviceName}" : $"Clean install completed for {device.DeviceName}";
                ShowSuccessBanner = true;
                _ = Task.Delay(3000).ContinueWith(_ => DispatchIfNecessary(() => { ShowSuccessBanner = false; }));
            }
        }

        /// <summary>
        /// Flips the scheduled audit task. The bound flag changes only after the service reports
        /// success, so a failed call leaves the toggle showing the previous state.
        /// </summary>
        [RelayCommand]
        public async Task ToggleDriverSentinelTaskAsync()
        {
            bool nextState = !IsDriverSentinelTaskEnabled;
            bool success = await _driverManagerService.EnableDriverSentinelTaskAsync(nextState);
            if (success)
            {
                IsDriverSentinelTaskEnabled = nextState;
                string msg = nextState
                    ? (CurrentLanguage == "ES" ? "Auditoría Driver Sentinel mensual activada." : "Monthly Driver Sentinel audit enabled.")
                    : (CurrentLanguage == "ES" ? "Auditoría Driver Sentinel desactivada." : "Driver Sentinel audit disabled.");
                AddLog($"[Driver Sentinel] {msg}");
                SuccessBannerText = msg;
                ShowSuccessBanner = true;
                _ = Task.Delay(3000).ContinueWith(_ => DispatchIfNecessary(() => { ShowSuccessBanner = false; }));
            }
        }

        /// <summary>
        /// Switches between the two supported languages and then has each cached device re-render
        /// its texts using `CurrentLanguage` as it stands once `SetLanguage` returns.
        /// </summary>
        [RelayCommand]
        public void ToggleLanguage()
        {
            SetLanguage(CurrentLanguage == "ES" ? "EN" : "ES");
            // Walks the full cache rather than the visible list, so rows hidden by the current
            // filter are also up to date when the filter changes.
            foreach (var d in _allDriverDevices) d.ApplyLanguage(CurrentLanguage);
        }
    }
}
