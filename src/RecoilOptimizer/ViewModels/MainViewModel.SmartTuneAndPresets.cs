/*
 * Chooses which tweak toggles are switched on, either by reading detected hardware (SmartTune) or
 * by applying one of three fixed presets, and updates the profile labels, log and status shown to
 * the user. Every path first calls EvaluateHardwareCompatibility so each tweak's IsCompatible is
 * current, then writes IsEnabled across the tweak collections, almost always gated by IsCompatible
 * so an incompatible tweak stays off. Tweaks are recognised by substring matches on both
 * EnglishName and Name, so renaming a tweak in either language can silently change which rule
 * applies to it. SelectProfile maps a command parameter string to one of the presets; the presets
 * clear every tweak before re-enabling their own subset, while SmartTune assigns each group it
 * handles directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.Views;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Exposed through the toolkit-generated SmartTuneCommand, which can only execute while
        /// CanExecuteAction returns true. Hardware strings come from the bound properties and are
        /// re-queried only when empty or still a placeholder. Every tweak group is then assigned by
        /// vendor, RAM size, storage kind, form factor and refresh rate. Finally the profile
        /// labels, log, banner and totals are refreshed.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAction))]
        public void SmartTune()
        {
            // Language is read once here, and every user-facing string below picks its Spanish or
            // English text from this flag.
            bool isSpanish = CurrentLanguage == "ES";

            // Refresh any hardware value that is still missing or a placeholder.
            string cpu = CpuModel ?? string.Empty;
            // Both the Spanish loading text and the "Unknown CPU" fallback count as missing, so a
            // later run after a failed detection retries the query. The result is written back so
            // the bound property shows it too.
            if (string.IsNullOrWhiteSpace(cpu) || cpu == "Detectando hardware..." || cpu == "Unknown CPU")
            {
                cpu = _systemUtilities.GetCpuModel();
                CpuModel = cpu;
            }

            string gpu = GpuModel ?? string.Empty;
            // Same refresh rule as the CPU, with "Unknown GPU" as the fallback text.
            if (string.IsNullOrWhiteSpace(gpu) || gpu == "Detectando hardware..." || gpu == "Unknown GPU")
            {
                gpu = _systemUtilities.GetGpuModel();
                GpuModel = gpu;
            }

            string ram = DetectedRam ?? string.Empty;
            // RAM uses the bare "Unknown" placeholder. The string fetched here is parsed for a GB
            // figure further down.
            if (string.IsNullOrWhiteSpace(ram) || ram == "Detectando hardware..." || ram == "Unknown")
            {
                ram = _systemUtilities.GetSystemRam();
                DetectedRam = ram;
            }

            // Called before any IsEnabled is assigned, since almost every rule below ANDs its
            // condition with IsCompatible.
            EvaluateHardwareCompatibility();

            // CPU vendor routing
            bool isAmdCpu = cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase)
                || cpu.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)
                || cpu.Contains("Threadripper", StringComparison.OrdinalIgnoreCase);
            // AMD is tested first and Intel only when AMD did not match, so a string naming both
            // vendors routes to AMD. The regex uses word boundaries and optional spaces, so "Core
            // i7-12700K" or "Core Ultra 7" match even without the word Intel.
            bool isIntelCpu = !isAmdCpu
                && (cpu.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                    || cpu.Contains("Xeon", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(cpu, @"\b(Core\s*i[3579]|Core\s*Ultra|Pentium|Celeron)\b", RegexOptions.IgnoreCase));

            // At most one vendor group ends up enabled, and the other is forced off even when
            // compatible. A CPU matching neither vendor gets both groups off.
            if (isAmdCpu)
            {
                foreach (var tweak in AmdCpuTweaks) tweak.IsEnabled = tweak.IsCompatible;
                foreach (var tweak in IntelCpuTweaks) tweak.IsEnabled = false;
            }
            else if (isIntelCpu)
            {
                foreach (var tweak in IntelCpuTweaks) tweak.IsEnabled = tweak.IsCompatible;
                foreach (var tweak in AmdCpuTweaks) tweak.IsEnabled = false;
            }
            else
            {
                foreach (var tweak in AmdCpuTweaks) tweak.IsEnabled = false;
                foreach (var tweak in IntelCpuTweaks) tweak.IsEnabled = false;
            }

            // General CPU tweaks ignore the vendor and follow compatibility alone.
            foreach (var tweak in GeneralCpuTweaks) tweak.IsEnabled = tweak.IsCompatible;

            // GPU vendor routing
            bool isNvidiaGpu = gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("GTX", StringComparison.OrdinalIgnoreCase);
            // AMD GPU detection is independent of the NVIDIA test. It only drives the AMD Radeon
            // and Direct GPU Display Scheduling rules in the gaming group below.
            bool isAmdGpu = gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase);
            // Case-insensitive substring test on "Arc"; the flag only chooses between the two
            // branches inside the NVIDIA loop.
            bool isIntelArcGpu = gpu.Contains("Arc", StringComparison.OrdinalIgnoreCase);

            // With an NVIDIA adapter, every compatible tweak in this group is enabled. Otherwise
            // only tweaks whose name mentions HAGS, Hardware GPU Scheduling or Shader Cache can
            // stay on.
            foreach (var tweak in NvidiaGpuTweaks)
            {
                if (isNvidiaGpu)
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                    continue;
                }

                // Non-NVIDIA adapters (Arc included) only keep the vendor-neutral tweaks.
                bool vendorNeutral = tweak.EnglishName.Contains("HAGS", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Hardware GPU Scheduling", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("HAGS", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Hardware GPU Scheduling", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Shader Cache", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Shader Cache", StringComparison.OrdinalIgnoreCase);

                if (isIntelArcGpu)
                {
                    tweak.IsEnabled = vendorNeutral && tweak.IsCompatible;
                }
                else
                {
                    tweak.IsEnabled = vendorNeutral && tweak.IsCompatible;
                }
            }

            // RAM size in GB
            double ramGb = 0d;
            // Takes the first number in the detected RAM text, with an optional dot decimal,
            // parsed with the invariant culture. For example, "15.9 GB" gives 15.9, while "15,9
            // GB" stops at the comma and gives 15.
            Match ramMatch = Regex.Match(ram, @"\d+(\.\d+)?");
            if (ramMatch.Success && double.TryParse(ramMatch.Value, CultureInfo.InvariantCulture, out double parsedRam))
            {
                ramGb = parsedRam;
                // Values labelled MB, or any value above 1024, are treated as megabytes. For
                // example, "16384 MB" becomes 16384 / 1024 = 16.0, rounded to one decimal.
                if (ram.Contains("MB", StringComparison.OrdinalIgnoreCase) || ramGb > 1024d)
                {
                    ramGb = Math.Round(ramGb / 1024d, 1);
                }
            }
            else
            {
                // When no number is found, the service is asked for a numeric size instead. Zero
                // or negative results fall back to 16 GB, which also lets the Lock Kernel in RAM
                // rule below pass.
                ramGb = _systemUtilities.GetSystemRamGb();
                if (ramGb <= 0d)
                {
                    ramGb = 16d;
                }
            }

            // Buckets round to the nearest standard module size: 12.0 GB maps to the 8GB Profile,
            // 12.1 to the 16GB Profile, and anything above 48 to the 64GB Profile.
            string ramProfile;
            if (ramGb <= 3d) ramProfile = "2GB Profile";
            else if (ramGb <= 6d) ramProfile = "4GB Profile";
            else if (ramGb <= 12d) ramProfile = "8GB Profile";
            else if (ramGb <= 24d) ramProfile = "16GB Profile";
            else if (ramGb <= 48d) ramProfile = "32GB Profile";
            else ramProfile = "64GB Profile";

            // Tweaks whose name ends in "Profile" are mutually exclusive: only the one whose name
            // equals the chosen bucket can be enabled. The kernel lock needs at least 16 GB, and
            // every other RAM tweak follows compatibility.
            foreach (var tweak in RamTweaks)
            {
                if (tweak.EnglishName.EndsWith("Profile", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.EndsWith("Profile", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = (tweak.EnglishName.Equals(ramProfile, StringComparison.OrdinalIgnoreCase)
                        || tweak.Name.Equals(ramProfile, StringComparison.OrdinalIgnoreCase)) && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("Lock Kernel in RAM", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Lock Kernel in RAM", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = ramGb >= 16d && tweak.IsCompatible;
                }
                else
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // Storage
            string storage = StorageDriveType ?? string.Empty;
            // Only an empty or "Unknown" drive type triggers a fresh query. The result is stored
            // for display and for the summary text.
            if (string.IsNullOrWhiteSpace(storage) || storage == "Unknown")
            {
                storage = _systemUtilities.GetStorageDriveType();
                StorageDriveType = storage;
            }

            // The NVMe and slow-storage flags are independent substring tests. The Spanish label
            // "Mecánico" is matched alongside HDD, eMMC and SD Card.
            bool isNvme = storage.Contains("NVMe", StringComparison.OrdinalIgnoreCase);
            bool isSlowStorage = storage.Contains("HDD", StringComparison.OrdinalIgnoreCase)
                || storage.Contains("Mecánico", StringComparison.OrdinalIgnoreCase)
                || storage.Contains("eMMC", StringComparison.OrdinalIgnoreCase)
                || storage.Contains("SD Card", StringComparison.OrdinalIgnoreCase);

            // Telemetry tweaks have no hardware condition.
            foreach (var tweak in TelemetryTweaks) tweak.IsEnabled = tweak.IsCompatible;

            // SysMain and Superfetch entries are matched through either name, and every other
            // service tweak follows compatibility.
            foreach (var tweak in SystemServicesTweaks)
            {
                if (tweak.EnglishName.Contains("SysMain", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("SysMain", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Superfetch", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Superfetch", StringComparison.OrdinalIgnoreCase))
                {
                    // Prefetching still helps slow storage.
                    tweak.IsEnabled = !isSlowStorage && tweak.IsCompatible;
                }
                else
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // On laptops, any hibernation tweak is forced off even when compatible. Desktops treat
            // it like every other cleanup tweak.
            foreach (var tweak in CleanupTweaks)
            {
                if (IsLaptop
                    && (tweak.Name.Contains("Hibernation", StringComparison.OrdinalIgnoreCase)
                        || tweak.EnglishName.Contains("Hibernation", StringComparison.OrdinalIgnoreCase)))
                {
                    tweak.IsEnabled = false;
                    continue;
                }
                tweak.IsEnabled = tweak.IsCompatible;
            }

            // A refresh rate already known is reused; otherwise the primary display is queried,
            // and zero or negative results fall back to 60 Hz. Writing it back means later runs
            // skip the query, and it feeds the summary text.
            int refreshRate = DisplayRefreshRateHz > 0 ? DisplayRefreshRateHz : _systemUtilities.GetPrimaryDisplayRefreshRate();
            if (refreshRate <= 0)
            {
                refreshRate = 60;
            }
            DisplayRefreshRateHz = refreshRate;

            // The first matching name wins, so a tweak whose name fits two rules is judged only by
            // the earlier one.
            foreach (var tweak in GamingTweaks)
            {
                if (tweak.EnglishName.Contains("Multi-Plane Overlay", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Multi-Plane Overlay", StringComparison.OrdinalIgnoreCase))
                {
                    // Multi-Plane Overlay is only enabled at 120 Hz or more, so the 60 Hz fallback
                    // leaves it off.
                    tweak.IsEnabled = DisplayRefreshRateHz >= 120 && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("AMD Radeon", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("AMD Radeon", StringComparison.OrdinalIgnoreCase))
                {
                    // The AMD Radeon tweak depends only on the GPU vendor flag, not on form
                    // factor.
                    tweak.IsEnabled = isAmdGpu && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("Direct GPU Display Scheduling", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Direct GPU Display Scheduling", StringComparison.OrdinalIgnoreCase))
                {
                    // An NVIDIA adapter always counts as discrete. An AMD one does too unless its
                    // name contains Vega, Radeon Graphics or Radeon 610M, so "AMD Radeon 610M" is
                    // treated as integrated. The tweak then needs both a laptop and a discrete
                    // adapter.
                    bool hasDiscreteGpu = isNvidiaGpu
                        || (isAmdGpu
                            && !gpu.Contains("Vega", StringComparison.OrdinalIgnoreCase)
                            && !gpu.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase)
                            && !gpu.Contains("Radeon 610M", StringComparison.OrdinalIgnoreCase));
                    tweak.IsEnabled = IsLaptop && hasDiscreteGpu && tweak.IsCompatible;
                }
                else
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // Checks run in order and the first match decides. APST needs NVMe; the standby and AC
            // rules are laptop-only; ASPM, idle response, RekOS and C0 are desktop-only; and the
            // balanced-revert tweak is never enabled here.
            foreach (var tweak in EnergyTweaks)
            {
                if (tweak.EnglishName.Contains("APST", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("APST", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = isNvme && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("AC Plugged-In", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("AC Plugged-In", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = IsLaptop && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("PCIe ASPM", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("PCIe ASPM", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = !IsLaptop && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("USB Selective Suspend", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("USB Selective Suspend", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("Processor Idle Response", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Processor Idle Response", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = !IsLaptop && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("RekOS", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("RekOS", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = !IsLaptop && tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("Revert to Balanced", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Revert to Balanced", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = false;
                }
                else if (tweak.EnglishName.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("IDLEDISABLE", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Deep C-States", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("C0", StringComparison.OrdinalIgnoreCase))
                {
                    // This branch also catches any localized Name containing "C0". It is reached
                    // only by tweaks that no earlier branch claimed.
                    tweak.IsEnabled = !IsLaptop && tweak.IsCompatible;
                }
                else
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // Shell tweaks follow compatibility alone.
            foreach (var tweak in ShellTweaks) tweak.IsEnabled = tweak.IsCompatible;

            // Counted after every group has been assigned, so the number in the log and status
            // text matches the final IsEnabled state.
            int selectedCount = GetAllTweaks().ToList().Count(t => t.IsEnabled);

            ActiveProfileShortName = isSpanish ? "SmartTune (Auto)" : "SmartTune (Auto)";
            // The profile title embeds the CPU string as found or refreshed above.
            ActiveProfileName = isSpanish
                ? "SmartTune Calibrado (" + cpu + ")"
                : "SmartTune Calibrated (" + cpu + ")";
            ActiveProfileBadge = isSpanish ? "CALIBRACIÓN AUTOMÁTICA" : "AUTO CALIBRATED";
            ActiveProfileIcon = "⚡";
            ActiveProfileColor = "#A855F7";
            ActiveProfileDescription = isSpanish
                ? $"Perfil personalizado y autocalibrado para tu hardware específico ({cpu} + {gpu} + {ram}). Aplica las optimizaciones recomendadas según tu factor de forma y tasa de refresco."
                : $"Custom profile automatically calibrated for your hardware ({cpu} + {gpu} + {ram}). Applies recommended optimizations tailored to your form factor and refresh rate.";
            ActiveProfileSafety = isSpanish
                ? "Calibración adaptativa por consenso de hardware: solo activa optimizaciones 100% compatibles con tus componentes detectados."
                : "Adaptive hardware consensus calibration: only activates optimizations 100% compatible with detected components.";

            // SmartTune is not one of the three presets, so all three preset flags are cleared.
            IsGamingProfileActive = false;
            IsBalancedProfileActive = false;
            IsOfficeProfileActive = false;

            string summary = isSpanish
                ? $"[Smart Tune] Hardware detectado: {cpu} + {gpu} + {ram} [{FormFactorBadge} | {DisplayRefreshRateHz}Hz | {StorageDriveType}]. Se seleccionaron automáticamente {selectedCount} optimizaciones recomendadas para tu equipo."
                : $"[Smart Tune] Detected hardware: {cpu} + {gpu} + {ram} [{FormFactorBadge} | {DisplayRefreshRateHz}Hz | {StorageDriveType}]. Automatically selected {selectedCount} recommended optimizations for your system.";

            // The same summary text goes to the log and to the success banner.
            AddLog(summary);
            SuccessBannerText = summary;
            ShowSuccessBanner = true;
            StatusMessage = isSpanish
                ? $"Smart Tune: {selectedCount} optimizaciones seleccionadas"
                : $"Smart Tune: {selectedCount} optimizations selected";
            UpdateTotalCount();

            // Hide the banner after a short delay.
            Task.Run(async () =>
            {
                // The 4000 ms delay runs on a thread-pool task that is not awaited, so SmartTune
                // returns at once. The hide is routed through DispatchIfNecessary because the
                // continuation does not resume on the UI thread.
                await Task.Delay(4000);
                DispatchIfNecessary(() => ShowSuccessBanner = false);
            });
        }

        /// <summary>
        /// Extreme gaming preset, bound as ApplyGamingPresetCommand and also reached through
        /// SelectProfile. Everything is cleared first, so only the groups and named tweaks
        /// re-enabled below end up on. ISLC is switched on, and the profile type and UI state are
        /// updated last.
        /// </summary>
        [RelayCommand]
        private void ApplyGamingPreset()
        {
            EvaluateHardwareCompatibility();

            foreach (var tweak in GetAllTweaks()) tweak.IsEnabled = false;

            string cpu = CpuModel ?? string.Empty;
            // Passed the CPU string alone, with both numeric arguments set to zero. The result
            // only affects the core-parking and C0 Lock tweaks in the AMD group.
            bool isDualCcdX3d = HardwareConsensusDetector.IsAmdDualCcdX3d(cpu, 0, 0);

            // Gaming, general CPU and telemetry tweaks are taken whole, limited only by
            // compatibility.
            foreach (var tweak in GamingTweaks) tweak.IsEnabled = tweak.IsCompatible;
            foreach (var tweak in GeneralCpuTweaks) tweak.IsEnabled = tweak.IsCompatible;
            foreach (var tweak in TelemetryTweaks) tweak.IsEnabled = tweak.IsCompatible;

            // Only cleanup tweaks naming Windows Update, Driver Overwrite, Edge or SuperFetch are
            // re-enabled; the rest stay off from the clearing pass.
            foreach (var tweak in CleanupTweaks)
            {
                if (tweak.EnglishName.Contains("Windows Update", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Driver Overwrite", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Windows Update", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("SuperFetch", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("SuperFetch", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            string gpu = GpuModel ?? string.Empty;
            // Uses the same NVIDIA substrings as SmartTune. Non-NVIDIA adapters keep only the
            // HAGS, Hardware GPU Scheduling and Shader Cache tweaks, and the rest are set off
            // explicitly.
            bool isNvidiaGpu = gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase)
                || gpu.Contains("GTX", StringComparison.OrdinalIgnoreCase);

            foreach (var tweak in NvidiaGpuTweaks)
            {
                if (isNvidiaGpu)
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
                else if (tweak.EnglishName.Contains("HAGS", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Hardware GPU Scheduling", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("HAGS", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Hardware GPU Scheduling", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Shader Cache", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Shader Cache", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
                else
                {
                    tweak.IsEnabled = false;
                }
            }

            // Only AMD or Ryzen select the AMD branch here. Any other CPU string, including an
            // empty one, gets the Intel tweaks filtered by compatibility.
            if (cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpu.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var tweak in AmdCpuTweaks)
                {
                    // Dual-CCD X3D parts rely on core parking to steer games onto the cache CCD.
                    bool parksCores = tweak.EnglishName.Contains("Core Parking", StringComparison.OrdinalIgnoreCase)
                        || tweak.Name.Contains("Core Parking", StringComparison.OrdinalIgnoreCase)
                        || tweak.EnglishName.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase)
                        || tweak.Name.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase);
                    // On a dual-CCD X3D part, the core parking and C0 Lock tweaks stay off even
                    // when compatible. All other AMD tweaks follow compatibility.
                    if (parksCores && isDualCcdX3d)
                    {
                        tweak.IsEnabled = false;
                    }
                    else
                    {
                        tweak.IsEnabled = tweak.IsCompatible;
                    }
                }
                foreach (var tweak in IntelCpuTweaks) tweak.IsEnabled = false;
            }
            else
            {
                foreach (var tweak in IntelCpuTweaks) tweak.IsEnabled = tweak.IsCompatible;
                foreach (var tweak in AmdCpuTweaks) tweak.IsEnabled = false;
            }

            // "Revert to Balanced" would undo the RekOS plan: left off, as in SmartTune and Recommended.
            foreach (var tweak in EnergyTweaks) tweak.IsEnabled = tweak.IsCompatible
                && !tweak.EnglishName.Contains("Revert to Balanced", StringComparison.OrdinalIgnoreCase)
                && !tweak.Name.Contains("Revert to Balanced", StringComparison.OrdinalIgnoreCase);

            // Shell tweaks matching Bing, Instant Local, Folder Discovery, the Spanish "Carpeta"
            // or Aero are the only ones re-enabled.
            foreach (var tweak in ShellTweaks)
            {
                if (tweak.EnglishName.Contains("Bing", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Instant Local", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Folder Discovery", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Bing", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Carpeta", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Aero", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Aero", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // Gaming is the only preset that turns ISLC on; Balanced and Office both set it off.
            IsIslcEnabled = true;
            SelectedProfileType = ProfileType.Gaming;
            // Runs after SelectedProfileType is assigned, so it sees the new value.
            UpdateProfileUiState();
            AddLog(CurrentLanguage == "ES"
                ? "[INFO] Perfil 'Gaming Extremo' seleccionado (todas las optimizaciones gaming compatibles activadas)."
                : "[INFO] 'Extreme Gaming' profile selected (all compatible gaming optimizations activated).");
        }

        /// <summary>
        /// Balanced preset. After clearing every tweak, it re-enables telemetry, the same cleanup
        /// families as Gaming, Modern Standby on laptops and the same shell subset. CPU, GPU, RAM,
        /// gaming and service tweaks stay off, and ISLC is disabled.
        /// </summary>
        [RelayCommand]
        private void ApplyBalancedPreset()
        {
            EvaluateHardwareCompatibility();

            foreach (var tweak in GetAllTweaks()) tweak.IsEnabled = false;

            foreach (var tweak in TelemetryTweaks) tweak.IsEnabled = tweak.IsCompatible;

            foreach (var tweak in CleanupTweaks)
            {
                // Driver Overwrite is matched only through EnglishName, while Windows Update, Edge
                // and SuperFetch are checked in both names.
                if (tweak.EnglishName.Contains("Windows Update", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Windows Update", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Driver Overwrite", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("SuperFetch", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("SuperFetch", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // Only the Modern Standby entry is touched, and only on laptops; every other energy
            // tweak stays off from the clearing pass.
            foreach (var tweak in EnergyTweaks)
            {
                if (tweak.EnglishName.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = IsLaptop && tweak.IsCompatible;
                }
            }

            foreach (var tweak in ShellTweaks)
            {
                if (tweak.EnglishName.Contains("Bing", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Instant Local", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Folder Discovery", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Bing", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Carpeta", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Aero", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Aero", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            IsIslcEnabled = false;
            SelectedProfileType = ProfileType.Balanced;
            UpdateProfileUiState();
            AddLog(CurrentLanguage == "ES"
                ? "[INFO] Perfil 'Equilibrado' seleccionado (telemetría suprimida, WU controlado, búsqueda local, carpetas rápidas)."
                : "[INFO] 'Balanced' profile selected (telemetry suppressed, WU controlled, local search, fast folders).");
        }

        /// <summary>
        /// Office preset, with the same telemetry, standby and shell selection as Balanced. Its
        /// cleanup filter omits Driver Overwrite, so that tweak stays off.
        /// </summary>
        [RelayCommand]
        private void ApplyOfficePreset()
        {
            EvaluateHardwareCompatibility();

            // Starting from all-off means any tweak group not reassigned below ends this preset
            // disabled.
            foreach (var tweak in GetAllTweaks()) tweak.IsEnabled = false;

            foreach (var tweak in TelemetryTweaks) tweak.IsEnabled = tweak.IsCompatible;

            foreach (var tweak in CleanupTweaks)
            {
                if (tweak.EnglishName.Contains("Windows Update", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Windows Update", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("SuperFetch", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("SuperFetch", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            foreach (var tweak in EnergyTweaks)
            {
                if (tweak.EnglishName.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = IsLaptop && tweak.IsCompatible;
                }
            }

            foreach (var tweak in ShellTweaks)
            {
                if (tweak.EnglishName.Contains("Bing", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Instant Local", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Folder Discovery", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Bing", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Carpeta", StringComparison.OrdinalIgnoreCase)
                    || tweak.EnglishName.Contains("Aero", StringComparison.OrdinalIgnoreCase)
                    || tweak.Name.Contains("Aero", StringComparison.OrdinalIgnoreCase))
                {
                    tweak.IsEnabled = tweak.IsCompatible;
                }
            }

            // Office keeps printing, network and audio services untouched.
            foreach (var tweak in SystemServicesTweaks) tweak.IsEnabled = false;
            foreach (var tweak in GeneralCpuTweaks) tweak.IsEnabled = false;
            foreach (var tweak in AmdCpuTweaks) tweak.IsEnabled = false;
            foreach (var tweak in IntelCpuTweaks) tweak.IsEnabled = false;
            foreach (var tweak in NvidiaGpuTweaks) tweak.IsEnabled = false;
            foreach (var tweak in RamTweaks) tweak.IsEnabled = false;
            foreach (var tweak in GamingTweaks) tweak.IsEnabled = false;

            // Office leaves ISLC off and marks itself as the selected profile before the UI state
            // is refreshed.
            IsIslcEnabled = false;
            SelectedProfileType = ProfileType.Office;
            UpdateProfileUiState();
            AddLog(CurrentLanguage == "ES"
                ? "[INFO] Perfil 'Oficina' seleccionado (Impresión, Red, Audio activos + búsqueda local + carpetas rápidas)."
                : "[INFO] 'Office' profile selected (Printing, Network, Audio active + local search + fast folders).");
        }

        /// <summary>
        /// Takes the preset name from the command parameter and parses it case-insensitively, so
        /// "gaming" and "Gaming" both run the gaming preset. An unparsable string returns without
        /// changes, and any ProfileType value other than the three handled here falls through the
        /// switch with no effect.
        /// </summary>
        [RelayCommand]
        private void SelectProfile(string profileTypeStr)
        {
            if (!Enum.TryParse<ProfileType>(profileTypeStr, true, out var profileType))
            {
                return;
            }

            switch (profileType)
            {
                case ProfileType.Office:
                    ApplyOfficePreset();
                    break;
                case ProfileType.Balanced:
                    ApplyBalancedPreset();
                    break;
                case ProfileType.Gaming:
                    ApplyGamingPreset();
                    break;
            }
        }
    }
}
