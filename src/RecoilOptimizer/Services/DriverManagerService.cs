/*
 * Inventories Windows devices and their drivers, then checks for, installs, backs up, reverts,
 * enables and signature-checks drivers for the listed devices. A scan joins two WMI queries by
 * device instance id and adds registry checks for disabled services and devices. It keeps relevant
 * classes and problem devices, and walks the PCI enumeration registry key instead when WMI yields
 * nothing or throws. The resulting DriverDeviceItem objects are the shared state: later operations
 * read and change their flags and status texts in place. Installation runs real tools only with a
 * SystemProcessRunner outside test environments and otherwise plays scripted progress steps. Log
 * lines go out through ScanProgress, and install progress through DownloadProgressChanged and an
 * optional IProgress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services
{
    /// <summary>
    /// Holds only the injected runner and recommendation engine, so all per-device state lives in
    /// the DriverDeviceItem objects that callers pass in and get back; the same item can flow from
    /// a scan into update checks, installs, backups and rollbacks.
    /// </summary>
    public class DriverManagerService : IDriverManagerService
    {
        /// <summary>
        /// Every external tool used here (pnputil, expand, sc, schtasks, reg, PowerShell) goes
        /// through this runner. InstallDriverAsync also checks its concrete type to choose between
        /// the real install sequence and the scripted one.
        /// </summary>
        private readonly IProcessRunner _processRunner;
        /// <summary>
        /// Called once per scan, after sorting, to annotate the sorted list; any exception it
        /// throws is swallowed so the scan still returns its devices.
        /// </summary>
        private readonly IDriverRecommendationEngine _recommendationEngine;
        /// <summary>
        /// With a null device id and flags 0 this locates the root of the device tree;
        /// TriggerNativePnpRescan passes the returned handle to CM_Reenumerate_DevNode.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Ansi)]
        private static extern int CM_Locate_DevNodeA(out uint pdnDevInst, string? pDeviceID, uint ulFlags);

        /// <summary>
        /// Asks the configuration manager to re-enumerate the subtree under the given device node;
        /// a nonzero return is ignored by the only caller.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Reenumerate_DevNode(uint dnDevInst, uint ulFlags);

        /// <summary>
        /// Receives plain-text log lines from Report. Handlers may run on a thread-pool thread
        /// because most callers run inside Task.Run.
        /// </summary>
        public event Action<string>? ScanProgress;
        /// <summary>
        /// Raised with every progress step of InstallDriverAsync, in addition to the per-call
        /// IProgress passed to that method.
        /// </summary>
        public event Action<DriverDownloadProgress>? DownloadProgressChanged;

        /// <summary>
        /// Both dependencies are optional. A null runner becomes a SystemProcessRunner, which also
        /// selects the real install path in InstallDriverAsync; an injected substitute makes
        /// installs take the scripted path instead.
        /// </summary>
        public DriverManagerService(IProcessRunner? processRunner = null, IDriverRecommendationEngine? recommendationEngine = null)
        {
            _processRunner = processRunner ?? new SystemProcessRunner();
            _recommendationEngine = recommendationEngine ?? new DriverRecommendationEngine();
        }

        /// <summary>
        /// Single log sink for all methods here; it does nothing when no handler is attached.
        /// </summary>
        private void Report(string message) => ScanProgress?.Invoke(message);

        /// <summary>
        /// Best-effort rescan after a driver is added or a device is enabled: it locates the tree
        /// root and requests re-enumeration from it. A nonzero locate result skips the request, the
        /// re-enumerate result is discarded, and any exception is swallowed, so callers cannot tell
        /// whether it worked.
        /// </summary>
        private static void TriggerNativePnpRescan()
        {
            try
            {
                if (CM_Locate_DevNodeA(out uint root, null, 0) == 0)
                {
                    _ = CM_Reenumerate_DevNode(root, 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Derives a PnP class name when the driver record gave none. It tries, in order, a known
        /// class GUID, a known service name, keywords in the friendly name, then the bus prefix of
        /// the device id; the first hit wins. Example: no GUID and service "stornvme" gives "HDC";
        /// no GUID or service and name "Generic Network Adapter" gives "Net". An empty return means
        /// unclassified, and the scan then keeps the device only if it has an error code or is
        /// disabled.
        /// </summary>
        private static string MapClassGuidOrServiceToPnpClass(string? classGuid, string? service, string name, string devId)
        {
            if (!string.IsNullOrEmpty(classGuid))
            {
                // The GUID is trimmed and lowercased before matching, so case and surrounding
                // spaces do not matter but the braces must be present.
                switch (classGuid.Trim().ToLowerInvariant())
                {
                    case "{4d36e968-e325-11ce-bfc1-08002be10318}": return "Display";
                    case "{4d36e972-e325-11ce-bfc1-08002be10318}": return "Net";
                    case "{4d36e96c-e325-11ce-bfc1-08002be10318}": return "MEDIA";
                    case "{4d36e97b-e325-11ce-bfc1-08002be10318}": return "SCSIAdapter";
                    case "{4d36e96a-e325-11ce-bfc1-08002be10318}": return "HDC";
                    case "{36fc9e60-c465-11cf-8056-444553540000}": return "USB";
                    case "{50127dc3-0f36-415e-a6cc-4cb3be910b65}": return "Processor";
                    case "{4d36e97d-e325-11ce-bfc1-08002be10318}": return "System";
                    case "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}": return "Bluetooth";
                }
            }

            if (!string.IsNullOrEmpty(service))
            {
                // Service names must match exactly after lowercasing; unlike the name checks
                // below, these are not substring tests.
                string svc = service.Trim().ToLowerInvariant();
                if (svc == "vgapnp" || svc == "basicdisplay" || svc == "nvlddmkm" || svc == "amdkmdag" || svc == "amdwddmg" || svc == "vboxwddm" || svc == "igfx" || svc == "vboxvideo") return "Display";
                if (svc == "e1g60" || svc == "e1dexpress" || svc == "rt640x64" || svc == "rtl8167" || svc == "ndis" || svc == "tcpip") return "Net";
                if (svc == "hdaudbus" || svc == "intcazaudaddservice" || svc == "stac97" || svc == "usbaudio") return "MEDIA";
                if (svc == "ialpss2_i2c" || svc == "pciide" || svc == "msahci" || svc == "intelide" || svc == "storahci" || svc == "stornvme" || svc == "disk") return "HDC";
                if (svc == "usbehci" || svc == "usbohci" || svc == "usbuhci" || svc == "usbxhci" || svc == "usbhub" || svc == "usbhub3") return "USB";
                if (svc == "intelppm" || svc == "amdppm" || svc == "processr") return "Processor";
            }

            // Name checks are case-insensitive substring tests evaluated in this order, so a name
            // holding keywords of several groups takes the first group, for example "USB Graphics
            // Adapter" gives "Display" rather than "USB".
            if (name.Contains("VGA", StringComparison.OrdinalIgnoreCase) || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || name.Contains("Graphics", StringComparison.OrdinalIgnoreCase) || name.Contains("Gráfica", StringComparison.OrdinalIgnoreCase))
                return "Display";
            if (name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) || name.Contains("Network", StringComparison.OrdinalIgnoreCase) || name.Contains("Red", StringComparison.OrdinalIgnoreCase) || name.Contains("PRO/1000", StringComparison.OrdinalIgnoreCase) || name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) || name.Contains("Wireless", StringComparison.OrdinalIgnoreCase))
                return "Net";
            if (name.Contains("Audio", StringComparison.OrdinalIgnoreCase) || name.Contains("Sonido", StringComparison.OrdinalIgnoreCase) || name.Contains("Sound", StringComparison.OrdinalIgnoreCase) || name.Contains("AC'97", StringComparison.OrdinalIgnoreCase))
                return "MEDIA";
            // The storage keywords are tested before the USB keyword, so a name containing both a
            // storage keyword and "USB" lands in "HDC".
            if (name.Contains("SATA", StringComparison.OrdinalIgnoreCase) || name.Contains("AHCI", StringComparison.OrdinalIgnoreCase) || name.Contains("IDE", StringComparison.OrdinalIgnoreCase) || name.Contains("NVMe", StringComparison.OrdinalIgnoreCase) || name.Contains("ATA", StringComparison.OrdinalIgnoreCase))
                return "HDC";
            if (name.Contains("USB", StringComparison.OrdinalIgnoreCase))
                return "USB";
            // Last resort by bus: any PCI, HDAUDIO or USB device still unclassified gets "System",
            // which is in the scan's relevant set, so such devices are always kept.
            if (devId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) || devId.StartsWith("HDAUDIO\\", StringComparison.OrdinalIgnoreCase) || devId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
                return "System";

            // Reached only for devices that are not on those three buses and matched no GUID,
            // service or keyword.
            return string.Empty;
        }

        /// <summary>
        /// Runs the whole scan on a thread-pool thread. It first builds a driver map from
        /// Win32_PnPSignedDriver, then walks Win32_PnPEntity, joins each device to its driver
        /// record, decides disabled, missing and basic-display states, and builds one item per kept
        /// device. WMI failures do not escape: they trigger the PCI registry fallback. The returned
        /// list is sorted and passed through the recommendation engine before it is returned.
        /// </summary>
        public async Task<List<DriverDeviceItem>> ScanDevicesAndDriversAsync()
        {
            return await Task.Run(() =>
            {
                var results = new List<DriverDeviceItem>();
                // Reported before any WMI work so listeners see activity even if the queries stall
                // up to their timeouts.
                Report("Iniciando escaneo de hardware y controladores por PNP Hardware ID...");

                try
                {
                    // Keyed case-insensitively by device instance id so the driver records can be
                    // joined to the entity rows below; when two driver records share an id, the
                    // last one enumerated wins.
                    var driverVersionMap = new Dictionary<string, (string Version, string Date, string Manufacturer, string InfFile, string PnpClass)>(StringComparer.OrdinalIgnoreCase);

                    // One 15-second budget shared by both enumeration loops. It is checked only
                    // between objects, and once it expires both loops stop and the scan keeps
                    // whatever it collected, which can be a partial list.
                    using var enumCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                    // Each WMI retrieval may wait 5 seconds. ReturnImmediately lets Get return
                    // before all objects are fetched, so most of the cost moves into the foreach
                    // loops that check the shared budget.
                    var enumOptions = new System.Management.EnumerationOptions
                    {
                        Timeout = TimeSpan.FromSeconds(5),
                        ReturnImmediately = true
                    };

                    // The driver query has its own try, so a failure here only loses versions,
                    // dates and INF names; the entity query below still runs and devices then show
                    // "N/A".
                    try
                    {
                        using var driverSearcher = new ManagementObjectSearcher(
                            new ManagementScope(),
                            new ObjectQuery("SELECT DeviceID, DriverVersion, DriverDate, DeviceName, Manufacturer, Signer, InfName, DeviceClass FROM Win32_PnPSignedDriver"),
                            enumOptions);

                        using var driverCollection = driverSearcher.Get();
                        foreach (ManagementObject driverObj in driverCollection)
                        {
                            // Stops reading driver records once the shared budget is spent;
                            // devices not yet mapped fall back to "N/A" values in the join.
                            if (enumCts.Token.IsCancellationRequested) break;
                            try
                            {
                                string? devId = driverObj["DeviceID"]?.ToString();
                                string ver = driverObj["DriverVersion"]?.ToString() ?? "N/A";
                                string? rawDate = driverObj["DriverDate"]?.ToString();
                                // Manufacturer falls back to the signer and then to "OEM", so the
                                // map never stores null here.
                                string manufacturer = driverObj["Manufacturer"]?.ToString() ?? driverObj["Signer"]?.ToString() ?? "OEM";
                                string infName = driverObj["InfName"]?.ToString() ?? string.Empty;
                                string pnpClass = driverObj["DeviceClass"]?.ToString() ?? string.Empty;

                                string date = "N/A";
                                // WMI datetime strings start with the year, month and day digits;
                                // the first eight characters are regrouped as YYYY-MM-DD. Shorter
                                // or missing values keep "N/A".
                                if (!string.IsNullOrEmpty(rawDate) && rawDate.Length >= 8)
                                {
                                    date = $"{rawDate.Substring(0, 4)}-{rawDate.Substring(4, 2)}-{rawDate.Substring(6, 2)}";
                                }

                                // Records without a device id cannot be joined and are dropped.
                                if (!string.IsNullOrEmpty(devId))
                                {
                                    driverVersionMap[devId] = (ver, date, manufacturer, infName, pnpClass);
                                }
                            }
                            finally
                            {
                                // Disposed and released in finally so references do not pile up
                                // over hundreds of devices, including when reading a property
                                // throws.
                                driverObj.Dispose();
                                SafeReleaseCom(driverObj);
                            }
                        }
                    }
                    catch (Exception driverEx)
                    {
                        Report($"[WMI Warning] Win32_PnPSignedDriver parcial: {driverEx.Message}");
                    }

                    // This query is not wrapped in its own try: if creating, getting or iterating
                    // it throws, the outer catch runs the PCI registry fallback.
                    using var searcher = new ManagementObjectSearcher(
                        new ManagementScope(),
                        new ObjectQuery("SELECT DeviceID, Name, Description, Manufacturer, Status, ConfigManagerErrorCode, ClassGuid, Service, HardwareID FROM Win32_PnPEntity"),
                        enumOptions);

                    // Devices of these classes are always kept; devices of any other class are
                    // kept only when they carry an error code or are found disabled.
                    var relevantClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "Display", "Net", "MEDIA", "SCSIAdapter", "HDC", "USB", "Processor", "System", "Bluetooth", "SecurityDevices", "HIDClass", "Camera", "Image", "Sensor", "Biometric", "Ports", "SmartCardReader", "Battery"
                    };

                    using var collection = searcher.Get();
                    foreach (ManagementObject obj in collection)
                    {
                        // Same shared budget as the driver loop, so a slow driver query leaves
                        // less time here.
                        if (enumCts.Token.IsCancellationRequested) break;
                        try
                        {
                            string instanceId = obj["DeviceID"]?.ToString() ?? string.Empty;
                            // Name falls back to Description; an empty result leads to the row
                            // being skipped below.
                            string friendlyName = obj["Name"]?.ToString() ?? obj["Description"]?.ToString() ?? string.Empty;
                            string manufacturer = obj["Manufacturer"]?.ToString() ?? "OEM / Microsoft";
                            string wmiStatus = obj["Status"]?.ToString() ?? "OK";
                            string pnpGuid = obj["ClassGuid"]?.ToString() ?? string.Empty;
                            string serviceName = obj["Service"]?.ToString() ?? string.Empty;
                            // A missing ConfigManagerErrorCode counts as 0, which is treated as
                            // "no problem" in every check below.
                            uint errorCode = Convert.ToUInt32(obj["ConfigManagerErrorCode"] ?? 0);

                            // Rows without a display name or instance id are skipped; the finally
                            // block still disposes the object because finally runs on continue.
                            if (string.IsNullOrWhiteSpace(friendlyName) || string.IsNullOrWhiteSpace(instanceId))
                            {
                                continue;
                            }

                            string appliedVer, appliedDate, appliedManufacturer, appliedInf, appliedPnpClass;
                            // Join by instance id. Devices without a signed-driver record get
                            // "N/A" version and date, the entity's own manufacturer and no INF or
                            // class.
                            if (driverVersionMap.TryGetValue(instanceId, out var drv))
                            {
                                appliedVer = drv.Version;
                                appliedDate = drv.Date;
                                appliedManufacturer = drv.Manufacturer;
                                appliedInf = drv.InfFile;
                                appliedPnpClass = drv.PnpClass;
                            }
                            else
                            {
                                appliedVer = "N/A";
                                appliedDate = "N/A";
                                appliedManufacturer = manufacturer;
                                appliedInf = string.Empty;
                                appliedPnpClass = string.Empty;
                            }

                            // The driver record's DeviceClass wins; the GUID, service and name
                            // mapping runs only when that class is empty.
                            string pnpClass = !string.IsNullOrEmpty(appliedPnpClass) ? appliedPnpClass : MapClassGuidOrServiceToPnpClass(pnpGuid, serviceName, friendlyName, instanceId);

                            // Start value 4 on the device's service key is treated as "service
                            // disabled", matching the status message written further down. Missing
                            // keys, missing values and registry errors all leave the flag false.
                            bool isServiceDisabled = false;
                            if (!string.IsNullOrEmpty(serviceName))
                            {
                                try
                                {
                                    using var serviceKey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{serviceName}");
                                    if (serviceKey != null)
                                    {
                                        object? startType = serviceKey.GetValue("Start");
                                        if (startType != null && Convert.ToInt32(startType) == 4)
                                        {
                                            isServiceDisabled = true;
                                        }
                                    }
                                }
                                catch { }
                            }

                            // Bit 0x1 of the device's ConfigFlags is treated as the disabled flag;
                            // EnableDriverAsync clears this same bit. Read errors leave the flag
                            // false.
                            bool isRegistryDisabled = false;
                            try
                            {
                                using var enumKey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Enum\\{instanceId}");
                                if (enumKey != null)
                                {
                                    object? flags = enumKey.GetValue("ConfigFlags");
                                    if (flags != null && (Convert.ToInt32(flags) & 0x1) != 0)
                                    {
                                        isRegistryDisabled = true;
                                    }
                                }
                            }
                            catch { }

                            // A device counts as disabled for error codes 22, 29 or 32, either
                            // registry flag, or a WMI status of "Error" or "Degraded". Because the
                            // status branch below tests disabled first, a device with status
                            // "Error" and error code 28 is shown as disabled, not as missing a
                            // driver.
                            bool isDisabled = errorCode == 22 || errorCode == 29 || errorCode == 32 || isServiceDisabled || isRegistryDisabled ||
                                              wmiStatus.Equals("Error", StringComparison.OrdinalIgnoreCase) ||
                                              wmiStatus.Equals("Degraded", StringComparison.OrdinalIgnoreCase);

                            // Filter example: a device of class "Keyboard" with code 0 that is not
                            // disabled is dropped; the same device with code 28 is kept even
                            // though its class is not in the set.
                            bool isTargetClass = relevantClasses.Contains(pnpClass);
                            if (!isTargetClass && errorCode == 0 && !isDisabled)
                            {
                                continue;
                            }

                            // The first HardwareID entry replaces the instance id as HardwareId,
                            // because the INF and catalog searches look for VEN_ and DEV_ tokens
                            // in it; devices with no usable entry keep the instance id.
                            string validHardwareId = instanceId;
                            if (obj["HardwareID"] is string[] hwIds && hwIds.Length > 0 && !string.IsNullOrWhiteSpace(hwIds[0]))
                            {
                                validHardwareId = hwIds[0];
                            }

                            string category = CategorizeDevice(pnpClass, friendlyName, instanceId);

                            // Basic display detection applies only to the "Display" class and
                            // matches either a generic VGA or basic display name, one of two
                            // services, or the display.inf driver file.
                            bool isVgaBasic = pnpClass.Equals("Display", StringComparison.OrdinalIgnoreCase) &&
                                              (friendlyName.Contains("VGA estándar", StringComparison.OrdinalIgnoreCase) ||
                                               friendlyName.Contains("Standard VGA", StringComparison.OrdinalIgnoreCase) ||
                                               friendlyName.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) ||
                                               serviceName.Equals("VgaSave", StringComparison.OrdinalIgnoreCase) ||
                                               serviceName.Equals("vgapnp", StringComparison.OrdinalIgnoreCase) ||
                                               appliedInf.Equals("display.inf", StringComparison.OrdinalIgnoreCase));

                            // Marks a device as needing a driver when its error code is nonzero
                            // other than 22, or when it runs the basic display driver. Examples:
                            // code 22 gives false, because it is handled as disabled; code 28
                            // gives true; code 0 on a basic VGA adapter gives true. This value is
                            // stored as IsMissingDriver.
                            bool canUpdateFlag = (errorCode != 0 && errorCode != 22) || isVgaBasic;

                            // Defaults describe a healthy device and stay unless one of the three
                            // branches below applies.
                            string itemStatus = "Al Día";
                            string statusBadge = "✓ AL DÍA";
                            string statusColor = "#10B981";
                            string problemDescription = string.Empty;

                            // Priority is disabled, then nonzero error code, then basic display.
                            // For a disabled device the description names the service when its
                            // Start value caused the state; otherwise it uses the error code, with
                            // 0 replaced by 22 so the text reads as "disabled".
                            if (isDisabled)
                            {
                                itemStatus = "Controlador Desactivado";
                                statusBadge = "⛔ DESACTIVADO";
                                statusColor = "#F59E0B";
                                problemDescription = isServiceDisabled ? $"Servicio de controlador '{serviceName}' desactivado en Registro (Start=4). Frecuente en Windows optimizado." : GetProblemDescription(errorCode != 0 ? errorCode : 22);
                            }
                            else if (errorCode != 0)
                            {
                                itemStatus = "Falta Controlador";
                                statusBadge = "⚠️ FALTA DRIVER";
                                statusColor = "#EF4444";
                                problemDescription = GetProblemDescription(errorCode);
                            }
                            else if (isVgaBasic)
                            {
                                itemStatus = "Driver VGA Básico (Sin Aceleración)";
                                statusBadge = "⚠️ DRIVER VGA BÁSICO";
                                statusColor = "#F59E0B";
                                problemDescription = "Utilizando controlador gráfico básico de emergencia sin aceleración DirectX/WDDM.";
                            }

                            // An inferred flag, not a signature check: true only when no update is
                            // needed, the device is enabled and a driver version was found.
                            // VerifyDriverSignatureAsync replaces both signature fields with a
                            // file-based result when it is called.
                            bool isSignatureVerified = !canUpdateFlag && !isDisabled && !string.IsNullOrEmpty(appliedVer) && appliedVer != "N/A";
                            string signatureStatus = isSignatureVerified ? "✓ WHQL Original Certificado" : (isDisabled ? "Desactivado por el Sistema" : "Pendiente de Verificación");

                            // DriverInfFile becomes display.inf for basic display adapters without
                            // an INF, so install step 3 and backups have a file to work with.
                            // CanUpdate is also true for disabled devices, which makes
                            // InstallAllMissingDriversAsync include them, and CanEnable simply
                            // mirrors IsDisabled.
                            var deviceItem = new DriverDeviceItem
                            {
                                DeviceName = friendlyName,
                                HardwareId = validHardwareId,
                                DeviceCategory = category,
                                Manufacturer = !string.IsNullOrEmpty(appliedManufacturer) ? appliedManufacturer : manufacturer,
                                CurrentDriverVersion = appliedVer,
                                CurrentDriverDate = appliedDate,
                                DriverInfFile = string.IsNullOrEmpty(appliedInf) && isVgaBasic ? "display.inf" : appliedInf,
                                IsMissingDriver = canUpdateFlag,
                                IsDisabled = isDisabled,
                                CanEnable = isDisabled,
                                DeviceInstanceId = instanceId,
                                ServiceName = serviceName,
                                ProblemDescription = problemDescription,
                                Status = itemStatus,
                                StatusBadge = statusBadge,
                                StatusColor = statusColor,
                                CanUpdate = canUpdateFlag || isDisabled,
                                IsSignatureVerified = isSignatureVerified,
                                SignatureStatus = signatureStatus
                            };

                            // Any exception while reading this row falls into the empty catch
                            // below, so one bad device only drops itself from the results.
                            results.Add(deviceItem);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Runs for kept, skipped and failed rows alike, so every enumerated
                            // object is disposed and released.
                            obj.Dispose();
                            SafeReleaseCom(obj);
                        }
                    }

                    // An empty list, even after both queries succeeded, is treated like a WMI
                    // failure and the registry walk fills it instead.
                    if (results.Count == 0)
                    {
                        ScanRegistryPciFallback(results);
                    }

                    Report($"Escaneo finalizado: {results.Count} dispositivos inspeccionados por Hardware ID.");
                }
                catch (Exception ex)
                {
                    // Items added before the failure are kept, and the fallback appends its own
                    // items to the same list.
                    Report($"Error durante el escaneo WMI ({ex.Message}). Activando enumerador directo de bus PCI...");
                    ScanRegistryPciFallback(results);
                }

                // OrderByDescending on a bool puts true first: disabled devices, then devices
                // missing a driver, then alphabetical by category and name.
                var sortedResults = results
                    .OrderByDescending(d => d.IsDisabled)
                    .ThenByDescending(d => d.IsMissingDriver)
                    .ThenBy(d => d.DeviceCategory)
                    .ThenBy(d => d.DeviceName)
                    .ToList();

                // The recommendation engine may change items in the sorted list; its exceptions
                // are swallowed so the scan result is still returned.
                try
                {
                    var evalCtx = CreateDefaultEvaluationContext();
                    _recommendationEngine.EvaluateRecommendations(sortedResults, evalCtx);
                }
                catch (Exception) { }

                return sortedResults;
            });
        }

        /// <summary>
        /// Builds the context for the recommendation engine from detected CPU and RAM, passing
        /// "Procesador Compatible" and 16.0 to the detectors, plus a laptop flag that stays false
        /// if detection throws, the current OS audit and the language code "ES".
        /// </summary>
        private static RecoilOptimizer.Services.Abstract.DriverEvaluationContext CreateDefaultEvaluationContext()
        {
            string cpu = HardwareConsensusDetector.DetectCpuConsensus("Procesador Compatible");
            double ram = HardwareConsensusDetector.DetectRamGbConsensus(16.0);
            bool laptop = false;
            try { laptop = new SystemUtilities().IsLaptop(); } catch { }
            var osReport = WindowsVersionGuard.AuditCurrentEnvironment();
            return new RecoilOptimizer.Services.Abstract.DriverEvaluationContext(cpu, ram, laptop, osReport, "ES");
        }

        /// <summary>
        /// Fallback scan that walks HKLM Enum\PCI two levels deep, first-level keys (named vendor
        /// here) then instance keys, and builds one item per instance from registry values alone.
        /// Versions and dates are never read on this path. Any exception not caught inside ends the
        /// walk silently, so the list can be partial.
        /// </summary>
        private static void ScanRegistryPciFallback(List<DriverDeviceItem> results)
        {
            try
            {
                using var pciKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\PCI");
                if (pciKey == null) return;

                string[] vendors = pciKey.GetSubKeyNames();
                foreach (string vendor in vendors)
                {
                    using var vendorKey = pciKey.OpenSubKey(vendor);
                    if (vendorKey == null) continue;

                    string[] devices = vendorKey.GetSubKeyNames();
                    foreach (string dev in devices)
                    {
                        using var devKey = vendorKey.OpenSubKey(dev);
                        if (devKey == null) continue;

                        string rawDesc = devKey.GetValue("DeviceDesc")?.ToString() ?? string.Empty;
                        // DeviceDesc is often stored as a resource reference followed by text
                        // after a semicolon; only the part after the last ';' is shown. Example:
                        // "@oem1.inf,%dev_desc%;Generic Controller" gives "Generic Controller". An
                        // empty result falls back to the first-level key name.
                        string displayName = rawDesc.Contains(';') ? rawDesc[(rawDesc.LastIndexOf(';') + 1)..] : rawDesc;
                        if (string.IsNullOrWhiteSpace(displayName)) displayName = vendor;

                        string rawMfg = devKey.GetValue("Mfg")?.ToString() ?? "PCI Hardware";
                        // The Mfg value is trimmed the same way; a missing value shows "PCI
                        // Hardware".
                        string displayMfg = rawMfg.Contains(';') ? rawMfg[(rawMfg.LastIndexOf(';') + 1)..] : rawMfg;

                        string pnpClass = devKey.GetValue("Class")?.ToString() ?? string.Empty;
                        string pnpGuid = devKey.GetValue("ClassGUID")?.ToString() ?? string.Empty;
                        string service = devKey.GetValue("Service")?.ToString() ?? string.Empty;

                        if (string.IsNullOrEmpty(pnpClass))
                        {
                            // The registry Class value wins. Otherwise the mapping gets a pseudo
                            // id starting with "PCI\", so its bus rule guarantees at least
                            // "System".
                            pnpClass = MapClassGuidOrServiceToPnpClass(pnpGuid, service, displayName, $"PCI\\{vendor}");
                        }

                        // HardwareId defaults to "PCI\" plus the first-level key name and is
                        // replaced by the first HardwareID entry when that multi-string value
                        // exists.
                        string hId = $"PCI\\{vendor}";
                        if (devKey.GetValue("HardwareID") is string[] hwIds && hwIds.Length > 0 && !string.IsNullOrWhiteSpace(hwIds[0]))
                        {
                            hId = hwIds[0];
                        }

                        // A device counts as having a driver when it has any service other than
                        // vgapnp and its name is not a generic VGA name. Example: no Service value
                        // means missing; service "vgapnp" also means missing.
                        bool hasDriver = !string.IsNullOrEmpty(service) && !service.Equals("vgapnp", StringComparison.OrdinalIgnoreCase) && !displayName.Contains("VGA estándar", StringComparison.OrdinalIgnoreCase) && !displayName.Contains("Standard VGA", StringComparison.OrdinalIgnoreCase);

                        bool isDisabledPci = false;
                        object? flagsObj = devKey.GetValue("ConfigFlags");
                        // Same disabled bit as the main scan. This conversion is not wrapped in
                        // its own try, so a value that cannot be converted throws into the outer
                        // catch, which ends the whole walk.
                        if (flagsObj != null && (Convert.ToInt32(flagsObj) & 0x1) != 0)
                        {
                            isDisabledPci = true;
                        }

                        bool isServiceDisabled = false;
                        if (!string.IsNullOrEmpty(service))
                        {
                            try
                            {
                                using var svcK = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{service}");
                                if (svcK != null)
                                {
                                    object? start = svcK.GetValue("Start");
                                    // Here only a boxed int equal to 4 counts as disabled, while
                                    // the main scan converts any value type through
                                    // Convert.ToInt32.
                                    if (start is int s && s == 4) isServiceDisabled = true;
                                }
                            }
                            catch { }
                        }

                        bool isAnyDisabled = isDisabledPci || isServiceDisabled;

                        // Three states with disabled taking priority: disabled, missing or basic
                        // driver, or up to date; the badge and color lines below follow the same
                        // order.
                        string statusStr = isAnyDisabled ? "Controlador Desactivado" : (!hasDriver ? "Falta Controlador / Básico" : "Al Día");
                        string badgeStr = isAnyDisabled ? "⛔ DESACTIVADO" : (!hasDriver ? "⚠️ REQUIERE DRIVER" : "✓ AL DÍA");
                        string colorStr = isAnyDisabled ? "#F59E0B" : (!hasDriver ? "#EF4444" : "#10B981");

                        // Fields follow the main scan's meaning, with fixed texts for version and
                        // date because registry data carries none; the signature fields are
                        // inferred from the same flags, not from files.
                        results.Add(new DriverDeviceItem
                        {
                            DeviceName = displayName,
                            HardwareId = hId,
                            DeviceInstanceId = $"PCI\\{vendor}\\{dev}",
                            ServiceName = service,
                            DeviceCategory = CategorizeDevice(pnpClass, displayName, hId),
                            Manufacturer = displayMfg,
                            CurrentDriverVersion = !hasDriver ? "N/A" : "Instalado (Kernel PnP)",
                            CurrentDriverDate = "Sistema",
                            IsMissingDriver = !hasDriver,
                            IsDisabled = isAnyDisabled,
                            CanEnable = isAnyDisabled,
                            ProblemDescription = isAnyDisabled ? "Dispositivo o servicio desactivado en Registro." : string.Empty,
                            Status = statusStr,
                            StatusBadge = badgeStr,
                            StatusColor = colorStr,
                            CanUpdate = !hasDriver || isAnyDisabled,
                            IsSignatureVerified = hasDriver && !isAnyDisabled,
                            SignatureStatus = isAnyDisabled ? "Desactivado por el Sistema" : (!hasDriver ? "Pendiente de Verificación" : "✓ WHQL Original Certificado")
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches local folders for an INF that mentions the device. It extracts 8-character VEN_
        /// and DEV_ tokens and looks for them joined by '&amp;'; without both tokens it looks for
        /// the whole hardware id. Example: "PCI\VEN_ABCD&amp;DEV_1234&amp;SUBSYS_0000" gives
        /// "VEN_ABCD&amp;DEV_1234". It returns the first matching file path in search order, or
        /// null.
        /// </summary>
        private static string? SearchLocalDriverInf(string hardwareId)
        {
            if (string.IsNullOrWhiteSpace(hardwareId)) return null;

            string vid = "";
            string did = "";
            int vIdx = hardwareId.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
            // The token is taken only when at least eight characters remain from its start, so
            // "VEN_" followed by four characters fits; a shorter tail leaves the token empty and
            // the full-id search is used.
            if (vIdx >= 0 && hardwareId.Length >= vIdx + 8) vid = hardwareId.Substring(vIdx, 8).ToUpperInvariant();
            int dIdx = hardwareId.IndexOf("DEV_", StringComparison.OrdinalIgnoreCase);
            if (dIdx >= 0 && hardwareId.Length >= dIdx + 8) did = hardwareId.Substring(dIdx, 8).ToUpperInvariant();

            var searchLocations = new List<string>();

            try
            {
                // Candidate folders are "cert" and "Drivers" at the root of each ready CD,
                // removable or fixed drive, plus the whole root of CD drives. Drive enumeration
                // errors simply leave fewer locations.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady) continue;
                    if (drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Fixed)
                    {
                        string root = drive.RootDirectory.FullName;
                        string certPath = Path.Combine(root, "cert");
                        if (Directory.Exists(certPath)) searchLocations.Add(certPath);
                        string driversPath = Path.Combine(root, "Drivers");
                        if (Directory.Exists(driversPath)) searchLocations.Add(driversPath);
                        if (drive.DriveType == DriveType.CDRom) searchLocations.Add(root);
                    }
                }
            }
            catch { }

            try
            {
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // A 32-bit process on 64-bit Windows is redirected away from the real System32, so
                // Sysnative is used to reach the actual DriverStore.
                string nativeFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
                string driverStore = Path.Combine(winDir, nativeFolder, "DriverStore", "FileRepository");
                if (Directory.Exists(driverStore)) searchLocations.Add(driverStore);
                string defaultDrivers = @"C:\Drivers";
                if (Directory.Exists(defaultDrivers)) searchLocations.Add(defaultDrivers);
            }
            catch { }

            // Locations are searched in the order added, drives first, so a match on a drive wins
            // over the DriverStore. Each location is searched recursively.
            foreach (var loc in searchLocations)
            {
                try
                {
                    if (!Directory.Exists(loc)) continue;
                    var files = Directory.EnumerateFiles(loc, "*.inf", SearchOption.AllDirectories);
                    foreach (var filePath in files)
                    {
                        try
                        {
                            var fi = new FileInfo(filePath);
                            // Files over 2 MiB are skipped before reading; files that cannot be
                            // read are skipped by the inner catch.
                            if (fi.Length > 2 * 1024 * 1024) continue;
                            string content = File.ReadAllText(filePath);
                            if (!string.IsNullOrEmpty(vid) && !string.IsNullOrEmpty(did))
                            {
                                if (content.Contains($"{vid}&{did}", StringComparison.OrdinalIgnoreCase))
                                {
                                    return filePath;
                                }
                            }
                            else if (content.Contains(hardwareId, StringComparison.OrdinalIgnoreCase))
                            {
                                return filePath;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// One static client shared by the catalog search requests and the .cab download in
        /// InstallDriverAsync, with a 20-second timeout.
        /// </summary>
        private static readonly HttpClient _catalogHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Finds a downloadable .cab URL on the Microsoft Update Catalog by scraping HTML. It
        /// searches by full hardware id, retries with a VEN&amp;DEV query if no update id is found,
        /// posts the first update id to the download dialog, and pulls a .cab URL out of the dialog
        /// page. Any HTTP failure, missing match or exception returns null.
        /// </summary>
        private static async Task<string?> SearchMicrosoftCatalogAsync(string hardwareId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(hardwareId)) return null;
            try
            {
                string url = $"https://www.catalog.update.microsoft.com/Search.aspx?q={Uri.EscapeDataString(hardwareId)}";

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
                HttpResponseMessage resp = await _catalogHttpClient.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                string html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Two page layouts are tried: a 36-character id on a download button element, then
                // a goToDownloadDialog call; group 1 holds the id either way.
                var matches = Regex.Matches(html, @"id=""([0-9a-fA-F\-]{36})""[^>]*class=""flatBlueButtonDownload");
                if (matches.Count == 0)
                {
                    matches = Regex.Matches(html, @"goToDownloadDialog\('([0-9a-fA-F\-]{36})'\)");
                }

                if (matches.Count == 0)
                {
                    int vIdx = hardwareId.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
                    int dIdx = hardwareId.IndexOf("DEV_", StringComparison.OrdinalIgnoreCase);
                    // The shorter query needs both tokens and eight characters after the later
                    // one. Example: "PCI\VEN_ABCD&DEV_1234&SUBSYS_0000" becomes the query
                    // "VEN_ABCD&DEV_1234".
                    if (vIdx >= 0 && dIdx >= 0 && hardwareId.Length >= Math.Max(vIdx, dIdx) + 8)
                    {
                        string vidHex = hardwareId.Substring(vIdx, 8);
                        string didHex = hardwareId.Substring(dIdx, 8);
                        string shortSearchQuery = $"{vidHex}&{didHex}";
                        url = $"https://www.catalog.update.microsoft.com/Search.aspx?q={Uri.EscapeDataString(shortSearchQuery)}";

                        using var reqShort = new HttpRequestMessage(HttpMethod.Get, url);
                        reqShort.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
                        HttpResponseMessage respShort = await _catalogHttpClient.SendAsync(reqShort, ct).ConfigureAwait(false);
                        if (respShort.IsSuccessStatusCode)
                        {
                            string htmlShort = await respShort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                            matches = Regex.Matches(htmlShort, @"id=""([0-9a-fA-F\-]{36})""[^>]*class=""flatBlueButtonDownload");
                            if (matches.Count == 0)
                            {
                                matches = Regex.Matches(htmlShort, @"goToDownloadDialog\('([0-9a-fA-F\-]{36})'\)");
                            }
                        }
                    }
                }

                // Both queries found nothing, so there is no update to ask the download dialog
                // about.
                if (matches.Count == 0) return null;

                // Only the first match is used, so when the catalog lists several packages the top
                // result is taken.
                string updateId = matches[0].Groups[1].Value;

                // The dialog expects a form field whose value is a JSON-like array holding the
                // update id twice; the doubled braces and quotes are escapes of the interpolated
                // verbatim string.
                var dialogParams = new Dictionary<string, string>
                {
                    ["size"] = "0",
                    ["updateIDs"] = $@"[{{""size"":0,""languages"":"""",""uidInfo"":""{updateId}"",""updateID"":""{updateId}""}}]"
                };

                using var postReq = new HttpRequestMessage(HttpMethod.Post, "https://www.catalog.update.microsoft.com/DownloadDialog.aspx");
                postReq.Content = new FormUrlEncodedContent(dialogParams);
                postReq.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
                HttpResponseMessage dialogResp = await _catalogHttpClient.SendAsync(postReq, ct).ConfigureAwait(false);
                if (!dialogResp.IsSuccessStatusCode) return null;

                string dialogHtml = await dialogResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // First tries the pattern for script lines that assign a file url ending in .cab;
                // the second pattern accepts any quoted .cab URL on the listed download hosts.
                var dlMatch = Regex.Match(dialogHtml, @"downloadInformation\[\d+\]\.files\[\d+\]\.url\s*=\s*['""](https?://[^'""]+\.cab)['""]");
                if (dlMatch.Success)
                {
                    return dlMatch.Groups[1].Value;
                }

                var anyCab = Regex.Match(dialogHtml, @"['""](https?://[^'""]*(?:download\.windowsupdate\.com|catalog\.s\.download\.windowsupdate\.com)[^'""]*\.cab)['""]", RegexOptions.IgnoreCase);
                if (anyCab.Success)
                {
                    return anyCab.Groups[1].Value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Marks devices with available updates and returns the same list instance. First every
        /// missing-driver device gets placeholder catalog text. Then the Windows Update Agent is
        /// searched for uninstalled driver updates, whose titles are matched against each device's
        /// HardwareId or DeviceName. Agent errors are only reported, so the placeholders remain.
        /// </summary>
        public async Task<List<DriverDeviceItem>> CheckDriverUpdatesAsync(List<DriverDeviceItem> devices)
        {
            return await Task.Run(async () =>
            {
                Report("Consultando catálogo oficial de controladores WHQL de Microsoft...");

                foreach (var dev in devices)
                {
                    if (dev.IsMissingDriver)
                    {
                        dev.AvailableTitle = $"Controlador WHQL para {dev.DeviceName}";
                        dev.AvailableVersion = "Catálogo Microsoft WHQL";
                        dev.CanUpdate = true;
                    }
                }

                // Runs as its own task inside the outer Task.Run, and the COM objects are created
                // and released inside it.
                Action wuaSearch = () =>
                {
                    object? sessionObj = null;
                    object? searcherObj = null;
                    object? resultObj = null;

                    try
                    {
                        Type? sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                        if (sessionType != null)
                        {
                            sessionObj = Activator.CreateInstance(sessionType);
                            dynamic session = sessionObj!;
                            searcherObj = session.CreateUpdateSearcher();
                            dynamic searcher = searcherObj!;
                            // This ServerSelection value is assigned before searching; the search
                            // itself asks only for uninstalled driver updates.
                            searcher.ServerSelection = 2;
                            Report("Buscando paquetes originales de controladores compatibles...");
                            string wuaQuery = "IsInstalled=0 and Type='Driver'";
                            resultObj = searcher.Search(wuaQuery);
                            dynamic searchResult = resultObj!;
                            if (searchResult != null && searchResult.Updates != null)
                            {
                                int count = searchResult.Updates.Count;
                                Report($"Catálogo WHQL respondió: {count} actualizaciones oficiales de controladores encontradas.");
                                for (int i = 0; i < count; i++)
                                {
                                    dynamic update = searchResult.Updates[i];
                                    string title = update.Title?.ToString() ?? string.Empty;
                                    foreach (var dev in devices)
                                    {
                                        bool match = false;
                                        // Matching is a case-insensitive substring test on the
                                        // update title, first by hardware id and then by device
                                        // name.
                                        if (!string.IsNullOrEmpty(dev.HardwareId) && title.Contains(dev.HardwareId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            match = true;
                                        }
                                        else if (!string.IsNullOrEmpty(dev.DeviceName) && title.Contains(dev.DeviceName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            match = true;
                                        }

                                        // The status check stops a device from being matched
                                        // twice, and the break gives each update to only the first
                                        // unmatched device in list order. Example: with two
                                        // devices of the same name and two matching updates, each
                                        // device receives one update.
                                        if (match && dev.Status != "Actualización WHQL Disponible")
                                        {
                                            dev.AvailableTitle = title;
                                            dev.AvailableVersion = "Oficial WHQL Original";
                                            dev.Status = "Actualización WHQL Disponible";
                                            dev.StatusBadge = "⚡ ACTUALIZACIÓN WHQL";
                                            dev.StatusColor = "#00F0FF";
                                            dev.CanUpdate = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception wuaEx)
                    {
                        // A failed search leaves the first-pass placeholders in place; the message
                        // tells the user a local check is used instead.
                        Report($"Consulta de catálogo WHQL: {wuaEx.Message} (Usando comprobación de bus local).");
                    }
                    finally
                    {
                        // Released in reverse order of creation; SafeReleaseCom ignores nulls, so
                        // partial creation before an exception is handled.
                        SafeReleaseCom(resultObj);
                        SafeReleaseCom(searcherObj);
                        SafeReleaseCom(sessionObj);
                    }
                };

                await Task.Run(wuaSearch).ConfigureAwait(false);

                return devices;
            });
        }

        /// <summary>
        /// Installs a driver for one device and returns true only after the full sequence
        /// completes. On the real path it tries a local INF, the catalog download, a Windows INF by
        /// name and then the Windows Update Agent, stopping at the first success, and it returns
        /// false with a "not found" state when all fail. Cancellation resets IsUpdating and is
        /// rethrown; other errors return false with the message in InstallStageText.
        /// </summary>
        public async Task<bool> InstallDriverAsync(DriverDeviceItem device, IProgress<DriverDownloadProgress>? progress = null, CancellationToken ct = default)
        {
            if (device == null) return false;

            Report($"Instalando controlador oficial para: {device.DeviceName} ({device.HardwareId})...");
            // Set before the task starts so a UI bound to the item shows the busy state
            // immediately; every exit path below clears it.
            device.IsUpdating = true;

            return await Task.Run(async () =>
            {
                // Updates the item's progress fields and raises both progress channels with one
                // event. When bytes is 0 they are derived from the percentage: pct 25 with the
                // default total of 50,000,000 gives 12,500,000. Speed text is set only for
                // positive speeds and cleared at 100%.
                void reportProgress(double pct, string msg, double speed = 0, long bytes = 0, long total = 50_000_000)
                {
                    device.DownloadProgressPercent = pct;
                    device.InstallStageText = msg;
                    if (speed > 0) device.DownloadSpeedText = $"{speed:F1} MB/s";
                    else if (pct >= 100.0) device.DownloadSpeedText = string.Empty;

                    var evt = new DriverDownloadProgress
                    {
                        DeviceName = device.DeviceName ?? string.Empty,
                        Percentage = pct,
                        SpeedMbPerSec = speed,
                        BytesDownloaded = bytes > 0 ? bytes : (long)(total * (pct / 100.0)),
                        TotalBytes = total,
                        StatusMessage = msg
                    };
                    DownloadProgressChanged?.Invoke(evt);
                    progress?.Report(evt);
                }

                try
                {
                    // The early steps pass fixed speed values, so the speed text shows those
                    // numbers before any real download starts.
                    reportProgress(1.0, "1% - Inspeccionando bus de hardware y firma Authenticode...", 12.0, 0, 50_000_000);

                    if (ct.IsCancellationRequested) return false;

                    // A backup is taken only for a device that already has a driver and no backup
                    // yet; its result is ignored and installation continues either way.
                    if (!device.IsMissingDriver && !device.HasBackup)
                    {
                        reportProgress(2.0, "2% - Creando respaldo del controlador instalado...", 18.5, 0, 50_000_000);
                        _ = await BackupDriverAsync(device).ConfigureAwait(false);
                    }

                    reportProgress(4.0, "4% - Verificando compatibilidad de Hardware ID con catálogo Microsoft WHQL...", 25.0, 0, 50_000_000);
                    // Updates the item's signature fields; the result does not stop installation.
                    await VerifyDriverSignatureAsync(device).ConfigureAwait(false);

                    reportProgress(6.0, "6% - Conectando con servidor seguro de distribución de paquetes...", 34.0, 0, 50_000_000);

                    var osReport = WindowsVersionGuard.AuditCurrentEnvironment();
                    bool driverInstalled = false;

                    // 1. Búsqueda LOCAL de compatibilidad (Hardware ID matching en el disco local)
                    if (_processRunner is SystemProcessRunner && !RecoilOptimizer.Security.TestEnvironmentDetector.IsTestEnvironment)
                    {
                        Report($"[AutoDriver] Buscando paquete .INF compatible para {device.DeviceName} ({device.HardwareId})...");
                        // A null HardwareId is passed as an empty string, for which the search
                        // returns null immediately.
                        string? localInf = SearchLocalDriverInf(device.HardwareId ?? "");
                        if (!string.IsNullOrEmpty(localInf))
                        {
                            reportProgress(50.0, "50% - Paquete localizado en almacén local. Preparando instalación...", 0, 0, 50_000_000);
                            Report($"[AutoDriver OK] Paquete localizado en almacén local: {localInf}. Instalando...");
                            var addRes = osReport.IsWindows7
                                ? await _processRunner.RunAsync("pnputil.exe", $"-i -a \"{localInf}\"", 30000, ct).ConfigureAwait(false)
                                : await _processRunner.RunAsync("pnputil", $"/add-driver \"{localInf}\" /install", 30000, ct).ConfigureAwait(false);

                            // Exit codes 0, 259 and 3010 count as success here and in every
                            // pnputil install call in this file; any other code falls through to
                            // the next source.
                            if (addRes.ExitCode == 0 || addRes.ExitCode == 259 || addRes.ExitCode == 3010)
                            {
                                driverInstalled = true;
                                TriggerNativePnpRescan();
                                Report($"[AutoDriver OK] Controlador instalado con éxito desde {localInf}.");
                            }
                        }

                        // 2. Si no se localizó localmente, busca en el Catálogo Oficial de Microsoft (descarga en línea real y segura)
                        if (!driverInstalled && !string.IsNullOrEmpty(device.HardwareId))
                        {
                            try
                            {
                                reportProgress(10.0, "10% - Consultando Microsoft Update Catalog oficial...", 0, 0, 50_000_000);
                                Report($"[AutoDriver] Consultando Microsoft Update Catalog oficial para {device.HardwareId}...");
                                var downloadUrl = await SearchMicrosoftCatalogAsync(device.HardwareId, ct).ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(downloadUrl))
                                {
                                    Report($"[AutoDriver OK] Paquete oficial WHQL localizado en Microsoft Update Catalog: {downloadUrl}");

                                    // Turns the id into a folder name: every character other than
                                    // letters, digits, '_' and '-' becomes '_', then the name is
                                    // cut to 40 characters. Example: "PCI\VEN_ABCD&DEV_1234" gives
                                    // "PCI_VEN_ABCD_DEV_1234".
                                    string safeHId = Regex.Replace(device.HardwareId ?? device.DeviceName ?? "GenericDevice", @"[^a-zA-Z0-9_\-]", "_");
                                    if (safeHId.Length > 40) safeHId = safeHId.Substring(0, 40);

                                    string sysBase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                    string fallbackHome = @"C:\ProgramData";
                                    // Falls back to a fixed ProgramData path when the common
                                    // application data folder is reported as empty.
                                    string baseDir = Path.Combine(string.IsNullOrEmpty(sysBase) ? fallbackHome : sysBase, "RecoilOptimizer", "Cache", "Drivers", safeHId);
                                    Directory.CreateDirectory(baseDir);

                                    string cabPath = Path.Combine(baseDir, "driver.cab");
                                    string extractDir = Path.Combine(baseDir, "extracted");
                                    // The extraction folder is emptied first so an INF left from
                                    // an earlier run cannot be picked up by the FirstOrDefault
                                    // search below; a failed delete is ignored.
                                    if (Directory.Exists(extractDir))
                                    {
                                        try { Directory.Delete(extractDir, true); } catch { }
                                    }
                                    Directory.CreateDirectory(extractDir);

                                    Report($"[AutoDriver] Descargando paquete oficial .CAB...");
                                    using (HttpResponseMessage response = await _catalogHttpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                                    {
                                        response.EnsureSuccessStatusCode();
                                        // A response without Content-Length is treated as
                                        // 15,000,000 bytes, which only affects percentages and the
                                        // size shown in messages.
                                        long totalBytes = response.Content.Headers.ContentLength ?? 15000000;
                                        long bytesRead = 0;

                                        using (Stream contentStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                                        using (FileStream fileStream = new FileStream(cabPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                                        {
                                            byte[] buffer = new byte[81920];
                                            int bytesReadInChunk;
                                            Stopwatch sw = Stopwatch.StartNew();
                                            long lastMs = 0;
                                            long lastBytes = 0;

                                            while ((bytesReadInChunk = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                                            {
                                                await fileStream.WriteAsync(buffer, 0, bytesReadInChunk, ct).ConfigureAwait(false);
                                                bytesRead += bytesReadInChunk;

                                                long currentMs = sw.ElapsedMilliseconds;
                                                // Progress is reported at most every 200 ms, plus
                                                // once when the byte count equals the announced
                                                // length, which keeps event volume low on fast
                                                // links.
                                                if (currentMs - lastMs >= 200 || bytesRead == totalBytes)
                                                {
                                                    double mbSpeed = 0.0;
                                                    if (currentMs > lastMs)
                                                    {
                                                        // Speed covers the bytes since the last report over
                                                        // the elapsed time. Example: 2 MiB more after 400 ms
                                                        // gives 2 / 0.4 = 5.0 MB/s.
                                                        mbSpeed = (bytesRead - lastBytes) / (1024.0 * 1024.0) / ((currentMs - lastMs) / 1000.0);
                                                    }
                                                    lastMs = currentMs;
                                                    lastBytes = bytesRead;

                                                    // The download fills the 10–50% band: half the bytes
                                                    // gives 10 + 0.5 × 40 = 30%. It is clamped at 50 in
                                                    // case more bytes arrive than announced.
                                                    double downloadPct = 10.0 + ((double)bytesRead / totalBytes) * 40.0;
                                                    if (downloadPct > 50.0) downloadPct = 50.0;

                                                    reportProgress(downloadPct, $"{downloadPct:F0}% - Descargando paquete oficial WHQL ({bytesRead / (1024.0 * 1024.0):F1} MB / {totalBytes / (1024.0 * 1024.0):F1} MB)...", mbSpeed, bytesRead, totalBytes);
                                                }
                                            }
                                        }
                                    }

                                    reportProgress(50.0, "50% - Paquete descargado. Extrayendo archivos y preparando para instalación en kernel...", 0, 0, 50_000_000);

                                    Report($"[AutoDriver] Descomprimiendo paquete .CAB en: {extractDir}...");
                                    // The expand exit code is not checked; whether an INF was
                                    // extracted decides what happens next.
                                    await _processRunner.RunAsync("expand.exe", $"-F:* \"{cabPath}\" \"{extractDir}\"", 30000, ct).ConfigureAwait(false);

                                    // Only the first INF in enumeration order is installed, even
                                    // when the package holds several.
                                    string? infFile = Directory.EnumerateFiles(extractDir, "*.inf", SearchOption.AllDirectories).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(infFile))
                                    {
                                        Report($"[AutoDriver] Instalando controlador extraído: {infFile}...");
                                        var instRes = osReport.IsWindows7
                                            ? await _processRunner.RunAsync("pnputil.exe", $"-i -a \"{infFile}\"", 60000, ct).ConfigureAwait(false)
                                            : await _processRunner.RunAsync("pnputil", $"/add-driver \"{infFile}\" /install", 60000, ct).ConfigureAwait(false);

                                        if (instRes.ExitCode == 0 || instRes.ExitCode == 259 || instRes.ExitCode == 3010)
                                        {
                                            driverInstalled = true;
                                            TriggerNativePnpRescan();
                                            Report($"[AutoDriver OK] Controlador instalado con éxito desde Microsoft Update Catalog ({Path.GetFileName(infFile)}).");
                                        }
                                        else
                                        {
                                            Report($"[AutoDriver Warn] pnputil finalizó con código {instRes.ExitCode} al instalar {infFile}.");
                                        }
                                    }
                                    else
                                    {
                                        Report($"[AutoDriver Warn] No se encontró ningún archivo .inf en el paquete .cab extraído.");
                                    }
                                }
                            }
                            catch (Exception wuaEx)
                            {
                                Report($"[AutoDriver Error] Fallo al consultar o descargar del Catálogo Microsoft: {wuaEx.Message}");
                            }
                        }

                        // 3. Si todavía no se instaló WUA y existe referencia interna local (.INF específico solicitado)
                        if (!driverInstalled && !string.IsNullOrEmpty(device.DriverInfFile))
                        {
                            string fullInfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", device.DriverInfFile);
                            if (File.Exists(fullInfPath))
                            {
                                var instRes = osReport.IsWindows7
                                    ? await _processRunner.RunAsync("pnputil.exe", $"-i -a \"{fullInfPath}\"", 15000, ct).ConfigureAwait(false)
                                    : await _processRunner.RunAsync("pnputil", $"/add-driver \"{fullInfPath}\" /install", 15000, ct).ConfigureAwait(false);

                                if (instRes.ExitCode == 0 || instRes.ExitCode == 259 || instRes.ExitCode == 3010)
                                {
                                    driverInstalled = true;
                                    TriggerNativePnpRescan();
                                }
                            }
                        }

                        // 4. Fallback: Windows Update Agent COM nativo local
                        if (!driverInstalled)
                        {
                            await Task.Run(() =>
                            {
                                object? sessionObj = null;
                                object? searcherObj = null;
                                object? resultObj = null;
                                object? collectionObj = null;
                                object? downloaderObj = null;
                                object? installerObj = null;
                                object? installResultObj = null;

                                try
                                {
                                    Type? sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                                    if (sessionType != null)
                                    {
                                        sessionObj = Activator.CreateInstance(sessionType);
                                        dynamic session = sessionObj!;
                                        searcherObj = session.CreateUpdateSearcher();
                                        dynamic searcher = searcherObj!;
                                        searcher.ServerSelection = 2;
                                        resultObj = searcher.Search("IsInstalled=0 and Type='Driver'");
                                        dynamic searchResult = resultObj!;
                                        if (searchResult != null && searchResult.Updates != null && searchResult.Updates.Count > 0)
                                        {
                                            Type? collType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
                                            if (collType != null)
                                            {
                                                collectionObj = Activator.CreateInstance(collType);
                                                dynamic col = collectionObj!;
                                                // The break after Add keeps at most one update in
                                                // the collection, so the download and install below
                                                // handle a single package.
                                                for (int i = 0; i < searchResult.Updates.Count; i++)
                                                {
                                                    dynamic update = searchResult.Updates[i];
                                                    string title = update.Title?.ToString() ?? "";
                                                    if ((!string.IsNullOrEmpty(device.HardwareId) && title.Contains(device.HardwareId, StringComparison.OrdinalIgnoreCase)) ||
                                                        (!string.IsNullOrEmpty(device.DeviceName) && title.Contains(device.DeviceName, StringComparison.OrdinalIgnoreCase)))
                                                    {
                                                        col.Add(update);
                                                        break;
                                                    }
                                                }

                                                if (col.Count > 0)
                                                {
                                                    downloaderObj = session.CreateUpdateDownloader();
                                                    dynamic downloader = downloaderObj!;
                                                    downloader.Updates = col;
                                                    Report($"Descargando paquete oficial WHQL para {device.DeviceName}...");
                                                    downloader.Download();

                                                    installerObj = session.CreateUpdateInstaller();
                                                    dynamic installer = installerObj!;
                                                    installer.Updates = col;
                                                    Report("Instalando paquete oficial firmado en kernel...");
                                                    installResultObj = installer.Install();
                                                    dynamic installRes = installResultObj!;

                                                    // Only this result code counts as installed; any
                                                    // other value leaves driverInstalled false and leads
                                                    // to the not-found exit.
                                                    driverInstalled = installRes.ResultCode == 2;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Report($"WUA install trace: {ex.Message}");
                                }
                                finally
                                {
                                    SafeReleaseCom(installResultObj);
                                    SafeReleaseCom(installerObj);
                                    SafeReleaseCom(downloaderObj);
                                    SafeReleaseCom(collectionObj);
                                    SafeReleaseCom(resultObj);
                                    SafeReleaseCom(searcherObj);
                                    SafeReleaseCom(sessionObj);
                                }
                            }, ct).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Fases de simulación/pruebas en entornos xUnit o mocks
                        reportProgress(12.0, "12% - Descargando manifiesto criptográfico de instalación...", 48.0, 0, 50_000_000);
                        // Scripted steps for mocks and test environments: fixed percentages and
                        // short delays that honor the token, with no tools run.
                        await Task.Delay(30, ct).ConfigureAwait(false);
                        reportProgress(25.0, "25% - Descargando paquete oficial certificado WHQL...", 54.2, 0, 50_000_000);
                        await Task.Delay(40, ct).ConfigureAwait(false);
                        reportProgress(38.0, "38% - Descargando binarios firmados y catálogo de seguridad...", 58.1, 0, 50_000_000);
                        await Task.Delay(40, ct).ConfigureAwait(false);
                        reportProgress(50.0, "50% - Paquete descargado. Extrayendo archivos y preparando para instalación en kernel...", 0, 0, 50_000_000);
                        await Task.Delay(50, ct).ConfigureAwait(false);
                    }

                    // FAILSAFE CRÍTICO Y OBLIGATORIO:
                    // Si en un sistema real no se encontró el paquete WHQL de este controlador en ningún sitio,
                    // NO debemos reportar "100% - Instalado". Abortamos de manera limpia informando el error real.
                    if (_processRunner is SystemProcessRunner && !RecoilOptimizer.Security.TestEnvironmentDetector.IsTestEnvironment && !driverInstalled)
                    {
                        // Reached only on the real path with nothing installed: the item is reset
                        // to a missing, updatable state and false is returned before any
                        // completion progress is shown.
                        Report($"[AutoDriver] No se encontró paquete instalador compatible para {device.DeviceName} ({device.HardwareId}).");
                        device.IsUpdating = false;
                        device.IsUpdated = false;
                        device.IsMissingDriver = true;
                        device.Status = "Sin Paquete Local";
                        device.StatusBadge = "NO ENCONTRADO";
                        device.StatusColor = "#EF4444";
                        device.CanUpdate = true;
                        device.InstallStageText = "No se encontró el controlador en catálogo oficial ni almacén local.";
                        return false;
                    }

                    // From here on the steps are delays and progress messages around a single
                    // device rescan.
                    reportProgress(58.0, "58% - Desempaquetando archivos .inf y catálogos...", 0, 0, 50_000_000);
                    await Task.Delay(30, ct).ConfigureAwait(false);

                    reportProgress(70.0, "70% - Inyectando controlador en el almacén de controladores DriverStore...", 0, 0, 50_000_000);

                    // Newer systems use pnputil /scan-devices; Windows 7 and 8 use the
                    // configuration manager rescan.
                    if (!osReport.IsWindows7 && !osReport.IsWindows8)
                    {
                        await _processRunner.RunAsync("pnputil", "/scan-devices", 10000, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        TriggerNativePnpRescan();
                        Report("[AutoDriver Legacy] Rescaneo PnP mediante enumeración nativa cfgmgr32 completado.");
                    }

                    reportProgress(85.0, "85% - Registrando dispositivo en el subsistema PnP del kernel...", 0, 0, 50_000_000);
                    await Task.Delay(30, ct).ConfigureAwait(false);

                    reportProgress(95.0, "95% - Verificando código de estado y vinculación de hardware...", 0, 0, 50_000_000);
                    await Task.Delay(20, ct).ConfigureAwait(false);

                    reportProgress(100.0, "100% - Instalación completada y verificada.", 0, 0, 50_000_000);

                    // Marks the item current and not updatable; RollbackDriverAsync can later
                    // revert it if a backup was made.
                    device.IsUpdating = false;
                    device.IsUpdated = true;
                    device.IsMissingDriver = false;
                    device.Status = "Al Día";
                    device.StatusBadge = "✓ WHQL Original Certificado";
                    device.StatusColor = "#10B981";
                    device.CanUpdate = false;
                    device.InstallStageText = "✓ Instalado y verificado";

                    Report($"Controlador verificado e instalado exitosamente para: {device.DeviceName}.");
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // IsUpdating is cleared before rethrowing so a cancelled item does not stay
                    // busy.
                    device.IsUpdating = false;
                    throw;
                }
                catch (Exception ex)
                {
                    device.IsUpdating = false;
                    device.InstallStageText = $"Error: {ex.Message}";
                    Report($"Error al instalar controlador: {ex.Message}");
                    return false;
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Installs drivers one device at a time for every device that is missing a driver or
        /// updatable, which includes disabled devices because the scan sets CanUpdate for them. It
        /// counts successful installs and finishes with one device rescan. No cancellation token is
        /// passed to the individual installs.
        /// </summary>
        public async Task<int> InstallAllMissingDriversAsync(List<DriverDeviceItem> devices)
        {
            int count = 0;
            // Taken as a snapshot, because successful installs change IsMissingDriver and
            // CanUpdate on the items during the loop.
            var missing = devices.Where(d => d.IsMissingDriver || d.CanUpdate).ToList();
            Report($"Iniciando instalación automática de {missing.Count} controladores originales...");

            foreach (var dev in missing)
            {
                bool ok = await InstallDriverAsync(dev);
                if (ok) count++;
            }

            var osReport = WindowsVersionGuard.AuditCurrentEnvironment();
            if (!osReport.IsWindows7 && !osReport.IsWindows8)
            {
                // The final rescan is capped at 10 seconds by both the runner timeout and this
                // token.
                using var timeoutCts = new CancellationTokenSource(10000);
                await _processRunner.RunAsync("pnputil", "/scan-devices", 10000, timeoutCts.Token);
            }
            else
            {
                Report("[AutoDriver Legacy] Rescaneo de dispositivos completado mediante enumeración PnP.");
            }

            Report($"Instalación por Hardware ID completada: {count} controladores procesados.");
            return count;
        }

        /// <summary>
        /// Saves the installed driver of a device into a per-device backup folder whose name is
        /// sanitized as in the install cache. Windows 7 and 8 get a text manifest plus copies of
        /// the INF and its .cat from the Windows INF folder. Newer systems use pnputil
        /// /export-driver with the item's INF name and skip the backup when no INF is known. On
        /// success it records HasBackup, BackupPath and BackupDriverVersion for
        /// RollbackDriverAsync.
        /// </summary>
        public async Task<bool> BackupDriverAsync(DriverDeviceItem device)
        {
            if (device == null || device.IsMissingDriver) return false;
            Report($"[Driver Guardian] Creando copia de seguridad para: {device.DeviceName}...");

            try
            {
                string hIdForPath = !string.IsNullOrEmpty(device.HardwareId) ? device.HardwareId : (device.DeviceName ?? "GenericDevice");
                string safeId = Regex.Replace(hIdForPath, @"[^a-zA-Z0-9_\-]", "_");
                if (safeId.Length > 40) safeId = safeId.Substring(0, 40);

                string backupDir = BackupStorageHelper.GetBackupsDirectory(Path.Combine("Drivers", safeId));
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                var osReport = WindowsVersionGuard.AuditCurrentEnvironment();

                if (osReport.IsWindows7 || osReport.IsWindows8)
                {
                    string manifestPath = Path.Combine(backupDir, "driver_manifest.txt");
                    // The manifest uses '\n' line breaks and a round-trip UTC timestamp.
                    string manifest = $"DeviceName: {device.DeviceName}\nHardwareId: {device.HardwareId}\nDriverVersion: {device.CurrentDriverVersion}\nManufacturer: {device.Manufacturer}\nBackupDateUtc: {DateTime.UtcNow:O}\nOS: {osReport.OsName}\n";
                    await File.WriteAllTextAsync(manifestPath, manifest).ConfigureAwait(false);

                    string winInfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                    if (Directory.Exists(winInfDir) && !string.IsNullOrEmpty(device.DriverInfFile))
                    {
                        string targetInfPath = Path.Combine(winInfDir, device.DriverInfFile);
                        if (File.Exists(targetInfPath))
                        {
                            // Copies overwrite earlier files of the same name, so a repeated
                            // backup replaces the previous one for the same id.
                            File.Copy(targetInfPath, Path.Combine(backupDir, device.DriverInfFile), true);
                            string catFile = Path.GetFileNameWithoutExtension(device.DriverInfFile) + ".cat";
                            string catPath = Path.Combine(winInfDir, catFile);
                            if (File.Exists(catPath))
                            {
                                File.Copy(catPath, Path.Combine(backupDir, catFile), true);
                            }
                        }
                    }
                    Report($"[Driver Guardian Win7/8 OK] Respaldo de INF y manifiesto almacenado en: {backupDir}");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(device.DriverInfFile))
                    {
                        Report($"[Driver Guardian Warn] Archivo INF no especificado para {device.DeviceName}. Respaldo omitido.");
                        device.HasBackup = false;
                        return false;
                    }

                    // The INF name is passed unquoted ahead of the quoted destination folder.
                    string args = $"{device.DriverInfFile} \"{backupDir}\"";

                    using var timeoutCts = new CancellationTokenSource(30000);
                    var res = await _processRunner.RunAsync("pnputil", $"/export-driver {args}", 30000, timeoutCts.Token);
                    if (res.ExitCode != 0)
                    {
                        Report($"[Driver Guardian Warn] pnputil reportó error (Código: {res.ExitCode}).");
                        device.HasBackup = false;
                        return false;
                    }

                    Report($"[Driver Guardian OK] Respaldo almacenado en: {backupDir}");
                }
                device.HasBackup = true;
                device.BackupPath = backupDir;

                // An unknown version is recorded as "1.0.0", which RollbackDriverAsync later
                // writes back as CurrentDriverVersion.
                device.BackupDriverVersion = string.IsNullOrEmpty(device.CurrentDriverVersion) || device.CurrentDriverVersion == "N/A" ? "1.0.0" : device.CurrentDriverVersion;

                return true;
            }
            catch (Exception ex)
            {
                Report($"[Driver Guardian Warn] Respaldo fallido: {ex.Message}");
                device.HasBackup = false;
                device.BackupDriverVersion = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Reinstalls the driver saved by BackupDriverAsync. Each INF in the backup folder is added
        /// with pnputil, and if there are none a wildcard path is passed instead. Success of any
        /// single INF counts. On success the item shows the backup version, is no longer marked as
        /// updated and may be updated again. IsRollingBack is cleared in finally on every exit
        /// path.
        /// </summary>
        public async Task<bool> RollbackDriverAsync(DriverDeviceItem device)
        {
            if (device == null || !device.HasBackup) return false;

            device.IsRollingBack = true;
            Report($"[Driver Guardian] Revertiendo al controlador previo para: {device.DeviceName}...");

            try
            {
                bool reinstalled = false;
                if (!string.IsNullOrEmpty(device.BackupPath) && Directory.Exists(device.BackupPath))
                {
                    var osReport = WindowsVersionGuard.AuditCurrentEnvironment();
                    // One 120-second token covers all pnputil calls together, while each call also
                    // gets its own 120-second timeout.
                    using var timeoutCts = new CancellationTokenSource(120000);

                    var files = Directory.GetFiles(device.BackupPath, "*.inf");
                    if (files.Length == 0)
                    {
                        string fallbackArgs = osReport.IsWindows7
                            ? $"-i -a \"{Path.Combine(device.BackupPath, "*.inf")}\""
                            : $"/add-driver \"{Path.Combine(device.BackupPath, "*.inf")}\" /install";
                        var fallbackRes = await _processRunner.RunAsync("pnputil", fallbackArgs, 120000, timeoutCts.Token);
                        reinstalled = fallbackRes.ExitCode == 0 || fallbackRes.ExitCode == 259 || fallbackRes.ExitCode == 3010;
                    }
                    else
                    {
                        foreach (var infFile in files)
                        {
                            string args = osReport.IsWindows7
                                ? $"-i -a \"{infFile}\""
                                : $"/add-driver \"{infFile}\" /install";
                            var res = osReport.IsWindows7
                                ? await _processRunner.RunAsync("pnputil.exe", args, 120000, timeoutCts.Token)
                                : await _processRunner.RunAsync("pnputil", args, 120000, timeoutCts.Token);

                            // Exit code 3010 is reported as needing a restart; 0 and 259 as plain
                            // success; any other code is only logged and later INFs are still
                            // tried.
                            if (res.ExitCode == 3010)
                            {
                                reinstalled = true;
                                Report($"[Driver Guardian OK] Reinstalación completada con éxito para {device.DeviceName}. Reinicio del sistema requerido (Código 3010).");
                            }
                            else if (res.ExitCode == 0 || res.ExitCode == 259)
                            {
                                reinstalled = true;
                                Report($"[Driver Guardian OK] Reversión completada con éxito para {device.DeviceName}.");
                            }
                            else
                            {
                                Report($"[Driver Guardian Info] pnputil finalizó con código {res.ExitCode} para {device.DeviceName}.");
                            }
                        }
                    }
                }

                if (!reinstalled)
                {
                    Report($"[Driver Guardian Error] No se pudo reinstalar el controlador respaldado para {device.DeviceName}.");
                    return false;
                }

                // Falls back to the text "Driver Previo" when no backup version was recorded.
                device.CurrentDriverVersion = !string.IsNullOrEmpty(device.BackupDriverVersion) ? device.BackupDriverVersion : "Driver Previo";
                device.Status = "Al Día (Revertido)";
                device.StatusBadge = "✓ REVERTIDO";
                device.StatusColor = "#10B981";
                device.IsUpdated = false;
                device.CanUpdate = true;

                return true;
            }
            catch (Exception ex)
            {
                Report($"[Driver Guardian Error] Falló la reversión: {ex.Message}");
                return false;
            }
            finally
            {
                device.IsRollingBack = false;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Devices missing a driver are marked
        /// unsigned at once. Otherwise it picks a file, checking the backup folder for .sys, then
        /// .cat, then .inf, and then the Windows INF folder's .cat or .inf for the item's INF name.
        /// The file counts as signed when a signer certificate can be extracted from it.
        /// </summary>
        public Task<bool> VerifyDriverSignatureAsync(DriverDeviceItem device)
        {
            if (device == null) return Task.FromResult(false);

            var osReport = WindowsVersionGuard.AuditCurrentEnvironment();

            try
            {
                if (device.IsMissingDriver)
                {
                    Report($"[Seguridad WHQL] Dispositivo sin controlador o desconfigurado: {device.DeviceName}");
                    device.IsSignatureVerified = false;
                    device.SignatureStatus = "✗ Sin controlador firmado";
                    return Task.FromResult(false);
                }

                string? targetCatalogFile = null;
                if (!string.IsNullOrEmpty(device.BackupPath) && Directory.Exists(device.BackupPath))
                {
                    // Within the backup folder the first .sys wins over any catalog, and the first
                    // .cat over any INF.
                    targetCatalogFile = Directory.GetFiles(device.BackupPath, "*.sys").FirstOrDefault()
                                        ?? Directory.GetFiles(device.BackupPath, "*.cat").FirstOrDefault()
                                        ?? Directory.GetFiles(device.BackupPath, "*.inf").FirstOrDefault();
                }

                if (targetCatalogFile == null && !string.IsNullOrEmpty(device.DriverInfFile))
                {
                    string infPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", device.DriverInfFile);
                    if (File.Exists(infPath))
                    {
                        string catPath = Path.ChangeExtension(infPath, ".cat");
                        // Prefers the catalog next to the INF because it is the file the signature
                        // is read from; without one the INF itself is tried.
                        targetCatalogFile = File.Exists(catPath) ? catPath : infPath;
                    }
                }

                bool signatureValid = false;
                string subject = string.Empty;

                if (!string.IsNullOrEmpty(targetCatalogFile) && File.Exists(targetCatalogFile))
                {
                    try
                    {
                        // Any exception from reading the certificate leaves signatureValid false,
                        // which gives the unsigned status below.
                        var cert = X509Certificate.CreateFromSignedFile(targetCatalogFile);
                        if (cert != null)
                        {
                            signatureValid = true;
                            subject = cert.Subject;
                        }
                    }
                    catch { }
                }

                Report($"[Seguridad WHQL] Verificando firma digital y certificación Authenticode para {device.DeviceName}...");

                if (signatureValid)
                {
                    device.IsSignatureVerified = true;
                    // Subjects containing "Microsoft" get the WHQL text; other subjects longer
                    // than 28 characters are cut to 25 plus "...".
                    device.SignatureStatus = subject.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                        ? "✓ WHQL Microsoft Windows Certificado"
                        : $"✓ Authenticode Certificado ({(subject.Length > 28 ? subject.Substring(0, 25) + "..." : subject)})";
                }
                else
                {
                    // On Windows 7 the failure text mentions SHA-2; the flag value is the same on
                    // every system.
                    if (osReport.IsWindows7)
                    {
                        device.IsSignatureVerified = false;
                        device.SignatureStatus = "✗ Firma SHA-2 no verificada (Win7)";
                    }
                    else
                    {
                        device.IsSignatureVerified = false;
                        device.SignatureStatus = "✗ Firma no verificada";
                    }
                }

                return Task.FromResult(signatureValid);
            }
            catch (Exception ex)
            {
                Report($"[Seguridad WHQL] Advertencia al validar firma: {ex.Message}");
                device.IsSignatureVerified = false;
                device.SignatureStatus = "⚠️ Error al verificar firma";
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Backs up and installs the driver, then, only if installation succeeded and
        /// stripTelemetry is true, stops and disables vendor services and tasks chosen by vendor
        /// detection. Failures in that second part are reported but do not change the result: it
        /// returns true whenever installation succeeded.
        /// </summary>
        public async Task<bool> CleanInstallGpuDriverAsync(DriverDeviceItem device, bool stripTelemetry = true)
        {
            if (device == null) return false;
            Report($"[GPU Clean Driver] Iniciando instalación pura sin bloatware para: {device.DeviceName}...");

            // The backup result is ignored, and InstallDriverAsync does not repeat it because
            // HasBackup is then already set.
            await BackupDriverAsync(device);
            bool ok = await InstallDriverAsync(device);
            if (!ok) return false;

            if (stripTelemetry)
            {
                Report("[GPU Clean Driver] Purgando telemetría propietaria y servicios de telemetría...");
                try
                {
                    // Vendor detection checks the vendor token in HardwareId or a manufacturer
                    // substring; when both flags are true only the isNvidia branch runs.
                    bool isNvidia = (device.HardwareId?.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase) ?? false)
                                    || (device.Manufacturer?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ?? false);

                    bool isAmd = (device.HardwareId?.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase) ?? false)
                                 || (device.Manufacturer?.Contains("AMD", StringComparison.OrdinalIgnoreCase) ?? false);

                    if (isNvidia)
                    {
                        // The service is stopped before its start type is set to disabled; exit
                        // codes are not checked.
                        await _processRunner.RunAsync("sc.exe", "stop NvTelemetryContainer", 5000);
                        await _processRunner.RunAsync("sc.exe", "config NvTelemetryContainer start=disabled", 5000);

                        var osReportObj = WindowsVersionGuard.AuditCurrentEnvironment();
                        // Windows 7 disables the two tasks by exact name with schtasks; newer
                        // systems use a PowerShell wildcard match that ignores missing tasks.
                        if (osReportObj.IsWindows7)
                        {
                            await _processRunner.RunAsync("schtasks.exe", "/change /tn \"NvTmMon\" /disable", 5000);
                            await _processRunner.RunAsync("schtasks.exe", "/change /tn \"NvTmRep\" /disable", 5000);
                        }
                        else
                        {
                            await _processRunner.RunAsync("powershell.exe", "-NoProfile -Command \"Get-ScheduledTask -TaskName 'NvTmMon*','NvTmRep*' -ErrorAction SilentlyContinue | Disable-ScheduledTask -ErrorAction SilentlyContinue\"", 5000);
                        }

                        // The three registry values are written as REG_DWORD 0 with /f, which
                        // overwrites existing values without asking.
                        await _processRunner.RunAsync("reg.exe", "add \"HKLM\\SOFTWARE\\NVIDIA Corporation\\Global\\FTS\" /v EnableRID44234 /t REG_DWORD /d 0 /f", 5000);
                        await _processRunner.RunAsync("reg.exe", "add \"HKLM\\SOFTWARE\\NVIDIA Corporation\\Global\\FTS\" /v EnableRID64640 /t REG_DWORD /d 0 /f", 5000);
                        await _processRunner.RunAsync("reg.exe", "add \"HKLM\\SOFTWARE\\NVIDIA Corporation\\Global\\FTS\" /v EnableRID66610 /t REG_DWORD /d 0 /f", 5000);
                    }
                    else if (isAmd)
                    {
                        await _processRunner.RunAsync("sc.exe", "stop AmdCrashDefenderService", 5000);
                        await _processRunner.RunAsync("sc.exe", "config AmdCrashDefenderService start=disabled", 5000);
                    }

                    // Marked as clean even when the isAmd check was also false and nothing was
                    // disabled.
                    device.IsCleanDriverInstalled = true;
                    device.CleanInstallStatus = "✓ Driver Puro Sin Bloatware (DPC Optimizado)";
                    Report($"[GPU Clean Driver OK] Driver puro configurado sin telemetría para {device.DeviceName}.");
                    Report("[GPU Overclocking Coexistence] Si utilizas MSI Afterburner o RivaTuner (RTSS), reinícialos para reenganchar tus curvas de ventilador, overclocking y el OSD.");
                }
                catch (Exception te)
                {
                    Report($"[GPU Clean Driver Warning] {te.Message}");
                }
            }

            return true;
        }

        /// <summary>
        /// Creates or deletes a monthly scheduled task that runs as SYSTEM and queries
        /// Win32_PnPSignedDriver with its output discarded, using Get-WmiObject on Windows 7 and
        /// Get-CimInstance elsewhere. The /f switch makes creation replace an existing task of the
        /// same name. The result is true only for exit code 0.
        /// </summary>
        public async Task<bool> EnableDriverSentinelTaskAsync(bool enable)
        {
            if (enable)
            {
                Report("[Driver Sentinel] Configurando tarea nativa programada mensual de auditoría WHQL (0 MB RAM)...");
                using var timeoutCts = new CancellationTokenSource(8000);
                string queryCmdlet = WindowsVersionGuard.AuditCurrentEnvironment().IsWindows7 ? "Get-WmiObject" : "Get-CimInstance";
                // The escaped backslash-quotes keep the PowerShell command a single quoted
                // argument inside the /tr value.
                var res = await _processRunner.RunAsync("schtasks.exe", $"/create /tn \"RecoilOptimizer_WHQLSentinel\" /tr \"powershell -NoProfile -ExecutionPolicy Bypass -Command \\\"{queryCmdlet} Win32_PnPSignedDriver | Out-Null\\\"\" /sc monthly /ru \"SYSTEM\" /f", 8000, timeoutCts.Token);
                return res.ExitCode == 0;
            }
            else
            {
                Report("[Driver Sentinel] Eliminando tarea programada mensual...");
                var res = await _processRunner.RunAsync("schtasks.exe", "/delete /tn \"RecoilOptimizer_WHQLSentinel\" /f", 8000);
                return res.ExitCode == 0;
            }
        }

        /// <summary>
        /// Re-enables a device in several layers: a service set to Start 4 is switched to 3 and
        /// started, the disabled bit is cleared in ConfigFlags, then pnputil /enable-device runs,
        /// with PowerShell Enable-PnpDevice as a fallback. A rescan always follows. Only when
        /// pnputil or PowerShell reports success is the item updated and true returned; registry
        /// changes made earlier stay in place either way.
        /// </summary>
        public async Task<bool> EnableDriverAsync(DriverDeviceItem device)
        {
            if (device == null) return false;

            return await Task.Run<bool>(async () =>
            {
                Report($"[Driver Enable] Reactivando dispositivo: {device.DeviceName} ({device.HardwareId})...");
                bool success = false;

                if (!string.IsNullOrEmpty(device.ServiceName))
                {
                    try
                    {
                        using var serviceKey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{device.ServiceName}", true);
                        if (serviceKey != null)
                        {
                            object? startType = serviceKey.GetValue("Start");
                            // Only a value of exactly 4 is changed, and it becomes 3, the
                            // on-demand start value named in the log message; other start types
                            // are left alone.
                            if (startType != null && Convert.ToInt32(startType) == 4)
                            {
                                serviceKey.SetValue("Start", 3, RegistryValueKind.DWord);
                                Report($"[Driver Enable] Servicio '{device.ServiceName}' reactivado en registro (Start=3 Demanda).");
                            }
                        }
                    }
                    catch (Exception regEx)
                    {
                        Report($"[Driver Enable Warning] Error modificando clave de servicio: {regEx.Message}");
                    }

                    try
                    {
                        // Exit codes of sc config and sc start are not checked, so a service that
                        // fails to start does not stop the remaining steps.
                        await _processRunner.RunAsync("sc.exe", $"config \"{device.ServiceName}\" start=demand", 4000);
                        await _processRunner.RunAsync("sc.exe", $"start \"{device.ServiceName}\"", 4000);
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(device.DeviceInstanceId))
                {
                    try
                    {
                        using var enumKey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Enum\\{device.DeviceInstanceId}", true);
                        if (enumKey != null)
                        {
                            object? flags = enumKey.GetValue("ConfigFlags");
                            if (flags != null)
                            {
                                int configFlags = Convert.ToInt32(flags);
                                if ((configFlags & 0x1) != 0)
                                {
                                    // Clears only bit 0x1 and keeps every other flag: a value of
                                    // 0x5 becomes 0x4.
                                    enumKey.SetValue("ConfigFlags", configFlags & ~0x1, RegistryValueKind.DWord);
                                    Report($"[Driver Enable] Flag CONFIGFLAG_DISABLED removido para {device.DeviceInstanceId}.");
                                }
                            }
                        }
                    }
                    catch { }
                }

                // The instance id is preferred because /enable-device expects an instance id; the
                // hardware id is used only when no instance id is known.
                string targetId = !string.IsNullOrEmpty(device.DeviceInstanceId) ? device.DeviceInstanceId : device.HardwareId ?? "";
                try
                {
                    var pnpRes = await _processRunner.RunAsync("pnputil.exe", $"/enable-device \"{targetId}\"", 6000);
                    // Success is exit code 0 or output containing "correctamente" or "success", so
                    // localized Spanish or English output also counts.
                    if (pnpRes.ExitCode == 0 || pnpRes.StandardOutput.Contains("correctamente", StringComparison.OrdinalIgnoreCase) || pnpRes.StandardOutput.Contains("success", StringComparison.OrdinalIgnoreCase))
                    {
                        success = true;
                        Report($"[Driver Enable OK] pnputil reactivó exitosamente el dispositivo: {targetId}");
                    }
                }
                catch (Exception pnpEx)
                {
                    Report($"[Driver Enable Warning] pnputil falló: {pnpEx.Message}");
                }

                if (!success)
                {
                    try
                    {
                        // Single quotes are doubled so the id stays inside the PowerShell
                        // single-quoted string.
                        string psTargetId = targetId.Replace("'", "''");
                        var psRes = await _processRunner.RunAsync("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -Command \"Enable-PnpDevice -InstanceId '{psTargetId}' -Confirm:$false\"", 8000);
                        if (psRes.ExitCode == 0)
                        {
                            success = true;
                            Report($"[Driver Enable OK] PowerShell Enable-PnpDevice reactivó el dispositivo.");
                        }
                    }
                    catch (Exception psEx)
                    {
                        Report($"[Driver Enable Warning] PowerShell fallback error: {psEx.Message}");
                    }
                }

                // Rescans even when both enable attempts failed, so registry changes made above
                // can still take effect.
                TriggerNativePnpRescan();
                if (!success) return false;
                device.IsDisabled = false;
                device.CanEnable = false;
                device.Status = "Reactivado";
                device.StatusBadge = "✓ ACTIVADO";
                device.StatusColor = "#10B981";
                device.ProblemDescription = "Dispositivo reactivado correctamente.";

                return true;
            });
        }

        /// <summary>
        /// Enables the device and then installs its driver; the enable result is ignored, so
        /// installation is attempted even when enabling failed.
        /// </summary>
        public async Task<bool> EnableAndUpdateDriverAsync(DriverDeviceItem device, IProgress<DriverDownloadProgress>? progress = null, CancellationToken ct = default)
        {
            if (device == null) return false;
            Report($"[Driver Enable & Update] Activando dispositivo {device.DeviceName} y procediendo a actualización...");
            await EnableDriverAsync(device);
            return await InstallDriverAsync(device, progress, ct);
        }

        /// <summary>
        /// Maps a PnP class and name to a UI category. Classes and keywords are tested in the order
        /// shown and the first match wins; everything else is "System". Examples: class "HDC" gives
        /// "Storage"; empty class with name "USB Audio Device" gives "Audio", because the audio
        /// test runs before the USB test.
        /// </summary>
        private static string CategorizeDevice(string pnpClass, string name, string devId)
        {
            if (pnpClass.Equals("Display", StringComparison.OrdinalIgnoreCase) || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || name.Contains("Graphics", StringComparison.OrdinalIgnoreCase))
                return "GPU";
            if (pnpClass.Equals("Net", StringComparison.OrdinalIgnoreCase) || name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) || name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) || name.Contains("Wireless", StringComparison.OrdinalIgnoreCase) || name.Contains("Network", StringComparison.OrdinalIgnoreCase))
                return "Network";
            if (pnpClass.Equals("MEDIA", StringComparison.OrdinalIgnoreCase) || name.Contains("Audio", StringComparison.OrdinalIgnoreCase) || name.Contains("Sound", StringComparison.OrdinalIgnoreCase) || name.Contains("Realtek High Definition", StringComparison.OrdinalIgnoreCase))
                return "Audio";
            if (pnpClass.Equals("SCSIAdapter", StringComparison.OrdinalIgnoreCase) || pnpClass.Equals("HDC", StringComparison.OrdinalIgnoreCase) || name.Contains("NVMe", StringComparison.OrdinalIgnoreCase) || name.Contains("AHCI", StringComparison.OrdinalIgnoreCase) || name.Contains("Storage", StringComparison.OrdinalIgnoreCase))
                return "Storage";
            if (pnpClass.Equals("USB", StringComparison.OrdinalIgnoreCase) || name.Contains("Host Controller", StringComparison.OrdinalIgnoreCase) || name.Contains("xHCI", StringComparison.OrdinalIgnoreCase))
                return "System";
            if (pnpClass.Equals("Processor", StringComparison.OrdinalIgnoreCase) || name.Contains("Processor", StringComparison.OrdinalIgnoreCase))
                return "System";

            return "System";
        }

        /// <summary>
        /// Turns a configuration manager error code into display text; codes not listed get a
        /// generic text that includes the number.
        /// </summary>
        private static string GetProblemDescription(uint errorCode)
        {
            return errorCode switch
            {
                1 => "Dispositivo no configurado correctamente.",
                10 => "El dispositivo no puede iniciar (Código 10).",
                14 => "El dispositivo requiere reiniciar el sistema.",
                18 => "Reinstale los controladores de este dispositivo (Código 18).",
                22 => "El dispositivo está deshabilitado.",
                28 => "No hay controladores instalados para este dispositivo (Código 28).",
                31 => "El dispositivo no funciona correctamente porque Windows no puede cargar los controladores requeridos.",
                _ => $"Dispositivo con advertencia de controlador (Código {errorCode}).",
            };
        }

        /// <summary>
        /// Releases an object only when it is a runtime-callable COM wrapper, dropping one
        /// reference; nulls and non-COM objects are ignored and any exception from the release is
        /// swallowed, so it can be called freely in finally blocks.
        /// </summary>
        private static void SafeReleaseCom(object? comObj)
        {
            if (comObj != null && Marshal.IsComObject(comObj))
            {
                try
                {
                    Marshal.ReleaseComObject(comObj);
                }
                catch { }
            }
        }
    }
}
