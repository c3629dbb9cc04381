using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Services.Abstract
{
    /// <summary>
    /// Interface for hardware device scanning and driver management (update, backup, rollback).
    /// </summary>
    public interface IDriverManagerService
    {
        /// <summary>
        /// Scans all PnP hardware devices and compares current drivers with installed drivers in the store.
        /// </summary>
        Task<List<DriverDeviceItem>> ScanDevicesAndDriversAsync();

        /// <summary>
        /// Checks each device for its latest available driver version.
        /// </summary>
        Task<List<DriverDeviceItem>> CheckDriverUpdatesAsync(List<DriverDeviceItem> devices);

        /// <summary>
        /// Downloads and installs a new driver package for a specific device.
        /// </summary>
        Task<bool> InstallDriverAsync(DriverDeviceItem device, IProgress<DriverDownloadProgress>? progress = null, CancellationToken ct = default);

        /// <summary>
        /// Batch-installs drivers for all devices that are missing one.
        /// </summary>
        /// <param name="devices">The current full list of drivers and devices in the system.</param>
        /// <returns>The total count of successfully installed drivers.</returns>
        Task<int> InstallAllMissingDriversAsync(List<DriverDeviceItem> devices);
        
        /// <summary>
        /// Backs up a device's driver package.
        /// </summary>
        Task<bool> BackupDriverAsync(DriverDeviceItem device);

        /// <summary>
        /// Re-installs a driver from its backup.
        /// </summary>
        Task<bool> RollbackDriverAsync(DriverDeviceItem device);

        /// <summary>
        /// Checks whether a driver's digital signature is valid and trusted by Windows.
        /// </summary>
        Task<bool> VerifyDriverSignatureAsync(DriverDeviceItem device);
        
        /// <summary>
        /// Removes the current GPU display driver and performs a clean install,
        /// optionally stripping telemetry components.
        /// </summary>
        Task<bool> CleanInstallGpuDriverAsync(DriverDeviceItem device, bool stripTelemetry = true);
        
        /// <summary>
        /// Enables or disables the background Driver Sentinel task.
        /// </summary>
        Task<bool> EnableDriverSentinelTaskAsync(bool enable);

        /// <summary>
        /// Enables a driver for the given device.
        /// </summary>
        Task<bool> EnableDriverAsync(DriverDeviceItem device);

        /// <summary>
        /// Enables a driver and updates it to its latest version.
        /// </summary>
        Task<bool> EnableAndUpdateDriverAsync(DriverDeviceItem device, IProgress<DriverDownloadProgress>? progress = null, CancellationToken ct = default);

        /// <summary>
        /// Fires whenever a device scan or update check is running to report current progress status.
        /// </summary>
        event Action<string>? ScanProgress;

        /// <summary>
        /// Fires while a driver package is downloading to report download progress.
        /// </summary>
        event Action<DriverDownloadProgress>? DownloadProgressChanged;
    }
}
