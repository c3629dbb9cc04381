/*
 * Marks each optimization tweak in the view model's collections as compatible or incompatible with
 * the detected machine, and writes a Spanish and an English reason for every rejection. The
 * detected CPU, GPU, storage, RAM, refresh rate and Windows version values are first reduced to a
 * set of flags, with system utility calls or fixed defaults used when a detected value is missing.
 * Each category collection is then walked with its own rules, matched against tweak names, badges
 * and SupportedOs. A final OS-only pass over GetAllTweaks can still reject a tweak that an earlier
 * loop accepted. Rejection also sets IsEnabled to false, while acceptance leaves IsEnabled
 * untouched, so the method only ever switches tweaks off; UpdateTotalCount runs once at the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Recomputes compatibility from the view model's current detection properties. Each call
    /// overwrites IsCompatible for every tweak it reaches, so running it again after detection
    /// values change replaces the earlier verdicts. A tweak switched off by an earlier run is never
    /// switched back on here.
    /// </summary>
    public void EvaluateHardwareCompatibility()
    {
        // Only the exact upper-case code "ES" selects Spanish for the displayed reason; any other
        // value, including "es", shows the English text. Both language texts are filled in on
        // every rejection, so the other language stays available on the tweak.
        bool isSpanish = CurrentLanguage == "ES";
        // Null detection strings become empty so the Contains checks below cannot fail on null. An
        // empty CPU or GPU name matches no vendor and appears as an empty value in "Detected:"
        // messages, e.g. "(Detected: )".
        string cpu = CpuModel ?? string.Empty;
        string gpu = GpuModel ?? string.Empty;
        string drive = StorageDriveType ?? string.Empty;

        // A stored build number of zero or less counts as not detected and is read from the system
        // instead. Example: WindowsBuildNumber 0 and a system value of 19045 give buildNumber
        // 19045; a stored 22631 is used as-is without asking the system.
        int buildNumber = WindowsBuildNumber > 0 ? WindowsBuildNumber : _systemUtilities.GetWindowsBuildNumber();
        // The OS name serves only as a text fallback for the version flags below, for when the
        // build number alone does not decide them.
        string osNameRaw = OperatingSystemName ?? _systemUtilities.GetOperatingSystemName();

        // Versions are decided newest first and each later flag excludes the earlier ones, so
        // exactly one of the four flags is true. Windows 11 is chosen if IsWindows11 is set, the
        // build is 22000 or higher, or the name mentions Windows 11. Example: build 22631 gives
        // Windows 11 whatever the name says.
        bool isWin11 = IsWindows11 || buildNumber >= 22000 || osNameRaw.Contains("Windows 11", StringComparison.OrdinalIgnoreCase);
        // Build 10240 to 21999, or a name mentioning "Windows 10", gives Windows 10. Example:
        // build 19045 with IsWindows11 false and no "Windows 11" in the name.
        bool isWin10 = !isWin11 && (buildNumber >= 10240 || osNameRaw.Contains("Windows 10", StringComparison.OrdinalIgnoreCase));
        // Build 9200 to 10239, or a name containing "Windows 8", gives Windows 8. This covers 8.1
        // as well, since build 9600 lies in that range and "Windows 8.1" contains "Windows 8".
        bool isWin8 = !isWin11 && !isWin10 && (buildNumber >= 9200 || osNameRaw.Contains("Windows 8", StringComparison.OrdinalIgnoreCase));
        // Windows 7 is the catch-all. Any machine not matched above counts as Windows 7, including
        // one whose build is 0 and whose name mentions none of the newer versions, so every
        // Windows 7-only rule below also applies to unidentified systems.
        bool isWin7 = !isWin11 && !isWin10 && !isWin8;

        // This label fills the "Detected:" part of OS messages. It never says 8.1, so a Windows
        // 8.1 machine is reported as "Windows 8".
        string detectedOsLabel = isWin11 ? "Windows 11" : isWin10 ? "Windows 10" : isWin8 ? "Windows 8" : "Windows 7";

        double systemRamGb = 0.0;
        // Takes the first number in the detected RAM text, with an optional decimal part. A
        // decimal comma is not part of the pattern, so "15,9 GB" yields 15.
        var ramMatch = System.Text.RegularExpressions.Regex.Match(DetectedRam ?? string.Empty, @"\d+(\.\d+)?");
        // The invariant culture makes "15.9" parse as 15.9 whatever the UI culture. A failed match
        // or parse leaves systemRamGb at 0, which triggers the fallbacks below.
        if (ramMatch.Success && double.TryParse(ramMatch.Value, System.Globalization.CultureInfo.InvariantCulture, out double parsedRam))
        {
            // A value is treated as megabytes when the text says MB or the number exceeds 1024,
            // and is then converted to gigabytes rounded to one decimal. Examples: "16384 MB"
            // gives 16.0; a bare "8192" gives 8.0; "31.9 GB" stays 31.9.
            systemRamGb = (DetectedRam ?? string.Empty).Contains("MB", StringComparison.OrdinalIgnoreCase) || parsedRam > 1024 
                ? Math.Round(parsedRam / 1024.0, 1) 
                : parsedRam;
        }
        // The system is asked for the RAM size only when the detected text gave no positive
        // number.
        if (systemRamGb <= 0)
        {
            systemRamGb = _systemUtilities.GetSystemRamGb();
        }
        // If both sources fail, 16 GB is assumed. That places the machine in the 16GB profile
        // bucket and lets the kernel-lock tweak through below.
        if (systemRamGb <= 0) systemRamGb = 16.0; // Safe default

        // AMD is tested first and Intel is defined below as not-AMD, so a CPU string naming both
        // vendors counts only as AMD.
        bool isAmdCpu = cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpu.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) || cpu.Contains("Threadripper", StringComparison.OrdinalIgnoreCase) || cpu.Contains("Epyc", StringComparison.OrdinalIgnoreCase);
        // Intel is recognised by the vendor word or Xeon, or by a whole-word family name such as
        // "Core i7", "Core Ultra", "Pentium" or "Celeron", ignoring case. Example: "Core i5-8400"
        // matches even without the word Intel.
        bool isIntelCpu = !isAmdCpu && (cpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) || cpu.Contains("Xeon", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(cpu, @"\b(Core\s*i[3579]|Core\s*Ultra|Pentium|Celeron)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        
        // The GPU flags are independent and can be true together; any name containing "RTX",
        // "GTX", "GeForce" or "NVIDIA" counts as NVIDIA.
        bool isNvidiaGpu = gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || gpu.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase) || gpu.Contains("GTX", StringComparison.OrdinalIgnoreCase);
        // "AMD" counts as a GPU only when "Ryzen" is absent, so a Ryzen processor string alone
        // does not mark an AMD GPU; a name that also contains "Radeon" still does.
        bool isAmdGpu = gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || (gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) && !gpu.Contains("Ryzen", StringComparison.OrdinalIgnoreCase));
        // Intel graphics are recognised only by the substring "Arc", in any case.
        bool isIntelGpu = gpu.Contains("Arc", StringComparison.OrdinalIgnoreCase);
        // A virtual or cloud adapter makes every NVIDIA-category tweak incompatible below, before
        // any other GPU rule is looked at.
        bool isVirtualGpu = Services.HardwareConsensusDetector.IsVirtualDisplay(gpu);
        
        // The storage flags are plain substring tests on the drive description. "Mecánico" lets a
        // Spanish-labelled mechanical drive match as well as "HDD", and eMMC and SD cards are
        // grouped with mechanical disks for the SysMain and Superfetch rules.
        bool isNVMe = drive.Contains("NVMe", StringComparison.OrdinalIgnoreCase);
        bool isMechanicalOrExternal = drive.Contains("HDD", StringComparison.OrdinalIgnoreCase) || drive.Contains("Mecánico", StringComparison.OrdinalIgnoreCase) || drive.Contains("eMMC", StringComparison.OrdinalIgnoreCase) || drive.Contains("SD Card", StringComparison.OrdinalIgnoreCase);
        // Either detector can flag a dual-CCD 3D V-Cache CPU. This flag gates the core parking, C0
        // lock, Game Bar and power plan rules below, and it is computed separately from isAmdCpu
        // rather than requiring it.
        bool isAmdDualCcd = Services.HardwareConsensusDetector.IsAmdDualCcdX3d(cpu, 0, Environment.ProcessorCount) || TopologyAgent.DetectArchitecture(cpu) == Services.Agents.HardwareTopologyAgent.CpuArchitectureType.Amd3dVCacheDualCcd;
        // N-series model numbers matched as whole words mark low-power Intel parts, which the next
        // line excludes from hybrid detection.
        bool isLowPowerIntel = System.Text.RegularExpressions.Regex.IsMatch(cpu, @"\b(N100|N200|N300|N95|N97)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A hybrid Intel CPU needs the Intel flag, must not be one of the N-series parts, and must
        // be recognised by either detector. Example: "Intel N100" is Intel but is never treated as
        // hybrid here, even if a detector reports it as hybrid.
        bool isIntelHybridCpu = isIntelCpu && !isLowPowerIntel && (Services.HardwareConsensusDetector.IsIntelHybridCpu(cpu) || TopologyAgent.DetectArchitecture(cpu) == Services.Agents.HardwareTopologyAgent.CpuArchitectureType.IntelHybridArchitecture);

        // A stored refresh rate of zero or less is replaced by the system's primary display rate,
        // and 60 Hz is assumed if that value is not positive either.
        int refreshRateHz = DisplayRefreshRateHz > 0 ? DisplayRefreshRateHz : _systemUtilities.GetPrimaryDisplayRefreshRate();
        if (refreshRateHz <= 0) refreshRateHz = 60;
        // Example: 144 Hz sets isHighHz; 60 Hz, including the 60 Hz fallback, does not, and the
        // Multi-Plane Overlay message then reports "60Hz".
        bool isHighHz = refreshRateHz >= 120;

        // AMD Dual-CCD X3D Core Parking Compatibility Evaluation
        foreach (var tweak in AmdCpuTweaks)
        {
            // Tweaks are recognised by substring in either EnglishName or Name, so renaming a
            // tweak can move it from one rule to another without any other change.
            bool isCoreParking = tweak.EnglishName.Contains("Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase);
            
            // A non-AMD CPU rejects every tweak in this collection, not only the core parking
            // ones.
            if (isAmdCpu)
            {
                // Only core parking or C0 lock tweaks are blocked on a dual-CCD X3D part; other
                // AMD tweaks on the same CPU fall to the compatible branch.
                if (isCoreParking && isAmdDualCcd)
                {
                    // Dual-CCD X3D CPU detected -> incompatible
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: En CPUs Dual-CCD X3D, aparcar el CCD1 es obligatorio para que los juegos usen la 3D V-Cache.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: On Dual-CCD X3D CPUs, parking CCD1 is mandatory for games to use 3D V-Cache.";
                    // The displayed reason is chosen from the language captured at the start of
                    // the call, while both stored texts stay available on the tweak.
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    // Rejection switches the tweak off. The compatible branches leave IsEnabled as
                    // it is, so this method never turns the tweak back on, even after a later run
                    // finds it compatible.
                    tweak.IsEnabled = false;
                }
                else
                {
                    // Standard AMD or single CCD X3D: fully compatible
                    tweak.IsCompatible = true;
                    // All three reason fields are cleared so that no text from an earlier run
                    // stays on a tweak that is now compatible.
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else
            {
                tweak.IsCompatible = false;
                // The detected CPU string is inserted as-is, so an undetected CPU yields
                // "(Detected: )".
                tweak.SpanishIncompatibilityReason = "Incompatible: Requiere CPU AMD Ryzen / Threadripper (Detectado: " + cpu + ").";
                tweak.EnglishIncompatibilityReason = "Incompatible: Requires AMD Ryzen / Threadripper CPU (Detected: " + cpu + ").";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
        }

        // Intel Core Parking Compatibility Evaluation
        foreach (var tweak in IntelCpuTweaks)
        {
            // The Thread Director test comes before the vendor check. On AMD or unknown CPUs,
            // Thread Director tweaks therefore get the hybrid-architecture message instead of the
            // generic Intel message.
            bool isThreadDirector = tweak.EnglishName.Contains("Thread Director", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Thread Director", StringComparison.OrdinalIgnoreCase);
            // Uses the same core parking and C0 lock markers as the AMD loop.
            bool isCoreParking = tweak.EnglishName.Contains("Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase);

            if (isThreadDirector)
            {
                // Acceptance needs a hybrid Intel CPU, which already implies an Intel CPU outside
                // the N-series.
                if (isIntelHybridCpu)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere arquitectura híbrida Intel (P-Cores + E-Cores, 12ª-14ª Gen o Core Ultra). Detectado: " + cpu + ".";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Intel hybrid architecture (P-Cores + E-Cores, 12th-14th Gen or Core Ultra). Detected: " + cpu + ".";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (isIntelCpu)
            {
                // On hybrid Intel CPUs, core parking and C0 lock tweaks are rejected with the
                // Thread Director reason given in the message. On non-hybrid Intel CPUs, and for
                // every other tweak in this list, the compatible branch applies.
                if (isCoreParking && isIntelHybridCpu)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Forzar desaparcamiento ciega al Intel Thread Director y hace que E-Cores compitan con P-Cores en juegos.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Forced unparking blinds Intel Thread Director, causing E-Cores to compete with P-Cores in games.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else
            {
                // Any CPU not classed as Intel, AMD included, rejects the Intel tweaks that are
                // not Thread Director tweaks.
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Requiere CPU Intel Core / Xeon (Detectado: " + cpu + ").";
                tweak.EnglishIncompatibilityReason = "Incompatible: Requires Intel Core / Xeon CPU (Detected: " + cpu + ").";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
        }

        // Nvidia GPU Compatibility Evaluation
        foreach (var tweak in NvidiaGpuTweaks)
        {
            // HAGS and shader cache tweaks get their own handling; every other tweak in this
            // collection requires an NVIDIA GPU.
            bool isHags = tweak.EnglishName.Contains("HAGS", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("HAGS", StringComparison.OrdinalIgnoreCase);
            bool isShaderCache = tweak.EnglishName.Contains("Shader Cache", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Shader Cache", StringComparison.OrdinalIgnoreCase);

            // The virtual-adapter rejection covers every tweak in the collection, and continue
            // skips the HAGS and vendor rules below, so none of them can reverse it.
            if (isVirtualGpu)
            {
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Desactivado en pantallas y adaptadores virtuales/cloud para prevenir inestabilidad.";
                tweak.EnglishIncompatibilityReason = "Incompatible: Disabled on virtual/cloud display adapters to prevent driver instability.";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
                continue;
            }

            if (isHags)
            {
                // HAGS needs Windows 11, or Windows 10 with build 19041 or later. Examples:
                // Windows 10 build 19045 passes and build 18363 fails. Windows 10 recognised only
                // by name, with build 0, fails because 0 is below 19041, and Windows 7 or 8 always
                // fails.
                if (!isWin11 && (!isWin10 || buildNumber < 19041))
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: HAGS requiere Windows 10 (Build 19041+) o Windows 11 (Detectado: " + detectedOsLabel + ").";
                    tweak.EnglishIncompatibilityReason = "Incompatible: HAGS requires Windows 10 (Build 19041+) or Windows 11 (Detected: " + detectedOsLabel + ").";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                    // continue skips the vendor check below, so the OS message is the one shown
                    // even on a GPU that would also fail that check.
                    continue;
                }
            }

            // Acceptance rules: an NVIDIA GPU accepts every tweak here, HAGS is also accepted on
            // Intel Arc or AMD GPUs, and shader cache tweaks are accepted on any non-virtual GPU.
            // Example: a Radeon card accepts HAGS but rejects the other NVIDIA tweaks.
            if (isNvidiaGpu || (isHags && (isIntelGpu || isAmdGpu)) || isShaderCache)
            {
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
            }
            else
            {
                tweak.IsCompatible = false;
                // The message depends on whether the rejected tweak is HAGS, which lists the GPU
                // families that support HAGS, or a plain NVIDIA tweak.
                tweak.SpanishIncompatibilityReason = isHags 
                    ? "Incompatible: Requiere GPU compatible con HAGS (NVIDIA Pascal+, AMD RDNA1+ o Intel Arc). Detectado: " + gpu + "."
                    : "Incompatible: Requiere tarjeta gráfica NVIDIA GeForce / RTX (GPU detectada: " + gpu + ").";
                tweak.EnglishIncompatibilityReason = isHags
                    ? "Incompatible: Requires HAGS-capable GPU (NVIDIA Pascal+, AMD RDNA1+, or Intel Arc). Detected: " + gpu + "."
                    : "Incompatible: Requires NVIDIA GeForce / RTX GPU (Detected GPU: " + gpu + ").";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
        }

        // Gaming & GPU Optimization Tweaks Compatibility Evaluation
        foreach (var tweak in GamingTweaks)
        {
            // The first matching name rule decides each gaming tweak, so a tweak whose name fits
            // two rules is judged only by the earlier one, and reordering this chain changes the
            // results.
            if (tweak.EnglishName.Contains("AMD Radeon", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("AMD Radeon", StringComparison.OrdinalIgnoreCase))
            {
                // Radeon tweaks follow the GPU flag only; the CPU vendor is not checked.
                if (isAmdGpu)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere GPU AMD Radeon (GPU detectada: " + gpu + ").";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires AMD Radeon GPU (Detected GPU: " + gpu + ").";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Multi-Plane Overlay", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Multi-Plane Overlay", StringComparison.OrdinalIgnoreCase))
            {
                // Multi-Plane Overlay tweaks need a refresh rate of at least 120 Hz.
                if (isHighHz)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    // The interpolated rate is the value after the fallbacks, so an undetected
                    // display reports 60Hz here.
                    tweak.SpanishIncompatibilityReason = $"Incompatible: Diseñado para monitores de alta frecuencia (≥120Hz). Pantalla actual: {refreshRateHz}Hz.";
                    tweak.EnglishIncompatibilityReason = $"Incompatible: Tailored for high refresh rate monitors (≥120Hz). Current display: {refreshRateHz}Hz.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Direct GPU Display Scheduling", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Direct GPU Display Scheduling", StringComparison.OrdinalIgnoreCase))
            {
                // Display scheduling tweaks are accepted on any laptop; only the laptop flag is
                // checked.
                if (IsLaptop)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo para portátiles con gráficos híbridos Optimus/Enduro.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to laptop systems with hybrid graphics (Optimus/Enduro).";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Game Bar", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Game Bar", StringComparison.OrdinalIgnoreCase))
            {
                // The dual-CCD test comes before the OS test, so on such a CPU Game Bar tweaks are
                // rejected even on Windows 10 or 11.
                if (isAmdDualCcd)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: En CPUs AMD Dual-CCD X3D (7900X3D/7950X3D), Xbox Game Bar es requerido por el driver de AMD para detectar juegos y forzarlos en la 3D V-Cache.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: On AMD Dual-CCD X3D CPUs (7900X3D/7950X3D), Xbox Game Bar is required by AMD drivers to detect games and schedule them on 3D V-Cache.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (isWin10 || isWin11)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 10 o Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 10 or Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("UDP Receive Offload", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("UDP Receive Offload", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("URO", StringComparison.OrdinalIgnoreCase))
            {
                // Requires Windows 11 with build 22621 or later. Example: build 22000 is classed
                // as Windows 11 but is rejected, while 22631 passes.
                if (isWin11 && buildNumber >= 22621)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    // The message shows only the OS label, not the build number, so a rejected
                    // build 22000 machine reads "Detected: Windows 11".
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 11 Build 22621 o superior (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 11 Build 22621 or higher (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("VBS", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("VBS", StringComparison.OrdinalIgnoreCase))
            {
                // VBS tweaks are accepted only on machines classed as Windows 11.
                if (isWin11)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("High-Polling Rate", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("High-Polling Rate", StringComparison.OrdinalIgnoreCase) || tweak.SpanishName.Contains("8000Hz", StringComparison.OrdinalIgnoreCase))
            {
                // High polling rate tweaks, also matched by "8000Hz" in the Spanish name, are
                // likewise accepted only on Windows 11.
                if (isWin11)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.SupportedOs == SupportedOsFlags.Windows7_Only || tweak.HardwareBadge.Contains("Windows 7", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Win7:", StringComparison.OrdinalIgnoreCase))
            {
                // Windows 7-only tweaks are marked by SupportedOs, a badge containing "Windows 7",
                // or "Win7:" anywhere in the English name. They are accepted only on machines
                // classed as Windows 7, which includes unidentified systems.
                if (isWin7)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 7 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 7 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.SupportedOs == SupportedOsFlags.Windows8_Only || tweak.HardwareBadge.Equals("Windows 8.1", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Win8:", StringComparison.OrdinalIgnoreCase))
            {
                // Windows 8-only tweaks match on SupportedOs, an exact "Windows 8.1" badge, or
                // "Win8:" anywhere in the English name; both 8 and 8.1 machines accept them.
                if (isWin8)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 8 u 8.1 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 8 or 8.1 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Dynamic Tick", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Dynamic Tick", StringComparison.OrdinalIgnoreCase))
            {
                // Dynamic Tick is rejected on Windows 7 first; the BitLocker check applies only on
                // newer systems.
                if (isWin7)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Dynamic Tick requiere Windows 8, 8.1, 10 o 11 (Detectado: " + detectedOsLabel + ").";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Dynamic Tick requires Windows 8, 8.1, 10 or 11 (Detected: " + detectedOsLabel + ").";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (IsBitLockerActive)
                {
                    // With BitLocker active, Dynamic Tick is rejected for the boot-measurement
                    // reason stated in the message, even on a supported OS.
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: BitLocker activo. Modificar el reloj de arranque BCD invalidará el PCR 7 del TPM y provocará bloqueo con clave de recuperación.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: BitLocker is active. Modifying BCD boot timers will invalidate TPM PCR 7 and trigger recovery key prompt.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else
            {
                // Gaming tweaks that match no rule are marked compatible without their reason
                // fields being changed; the final OS pass can still reject them.
                tweak.IsCompatible = true;
            }
        }

        // Energy Tweaks Compatibility Evaluation
        foreach (var tweak in EnergyTweaks)
        {
            // APST tweaks require the drive description to contain "NVMe".
            if (tweak.EnglishName.Contains("APST", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("APST", StringComparison.OrdinalIgnoreCase))
            {
                if (isNVMe)
                {
                    tweak.IsCompatible = true;
                    // Acceptance clears only the displayed reason; the Spanish and English reason
                    // fields keep whatever an earlier run wrote.
                    tweak.IncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere unidad de almacenamiento NVMe SSD (Disco detectado: " + drive + ").";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires NVMe SSD storage (Detected drive: " + drive + ").";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Modern Standby", StringComparison.OrdinalIgnoreCase))
            {
                // Modern Standby checks the OS before the form factor, so a Windows 10 desktop
                // gets the Windows 11 message, not the laptop one.
                if (!isWin11)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (!IsLaptop)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo para ordenadores portátiles (Laptops).";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to laptop / mobile form factor systems.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else if (tweak.EnglishName.Contains("AC Plugged-In", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("AC Plugged-In", StringComparison.OrdinalIgnoreCase))
            {
                // AC plugged-in tweaks are laptop-only, and acceptance clears only the displayed
                // reason.
                if (IsLaptop)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo para ordenadores portátiles (Laptops).";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to laptop / mobile form factor systems.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("PCIe ASPM", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("PCIe ASPM", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("CPU C0 Lock", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("CPU C0 Lock", StringComparison.OrdinalIgnoreCase))
            {
                // Laptops reject both PCIe ASPM and CPU C0 Lock tweaks first, whatever the CPU.
                if (IsLaptop)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo para ordenadores de sobremesa / torre (provoca sobrecalentamiento y agotamiento severo de batería en portátiles).";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to desktop PCs (causes severe overheating and rapid battery drain on laptops).";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (isAmdDualCcd && (tweak.EnglishName.Contains("CPU C0 Lock", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("CPU C0 Lock", StringComparison.OrdinalIgnoreCase)))
                {
                    // On desktops only the C0 lock variant is restricted further: dual-CCD X3D
                    // CPUs reject it first. PCIe ASPM tweaks reach the compatible branch on every
                    // desktop.
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: En CPUs AMD X3D de doble CCD (7900X3D/7950X3D), forzar C0 en todos los núcleos impide que el controlador de AMD aparque el CCD secundario.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: On dual-CCD AMD X3D CPUs (7900X3D/7950X3D), forcing C0 across all cores prevents AMD driver from parking the secondary CCD.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (isIntelHybridCpu && (tweak.EnglishName.Contains("CPU C0 Lock", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("CPU C0 Lock", StringComparison.OrdinalIgnoreCase)))
                {
                    // Hybrid Intel CPUs reject C0 lock next. Because this test comes after the
                    // dual-CCD one, the AMD message wins if both flags are set.
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: En arquitecturas Intel híbridas (P-Cores + E-Cores), forzar C0 desactiva la distribución térmica de Intel Thread Director.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: On Intel hybrid architectures (P-Cores + E-Cores), forcing C0 overrides Intel Thread Director thermal allocation.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else if (tweak.EnglishName.Contains("RekOS", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("RekOS", StringComparison.OrdinalIgnoreCase))
            {
                // Tweaks named RekOS are rejected on laptops, then on dual-CCD X3D CPUs, for the
                // Balanced-plan reason given in the message. Every other desktop accepts them.
                if (IsLaptop)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo para ordenadores de sobremesa / torre (sobrescribe los perfiles térmicos y de ventilación del fabricante en portátiles).";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to desktop PCs (overwrites OEM thermal profiles and fan curves on laptops).";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (isAmdDualCcd)
                {
                    // AMD Dual-CCD X3D (7900X3D/7950X3D) - requires native Windows Balanced plan for frequency hotplug & core parking
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: En CPUs AMD X3D de doble CCD (7900X3D/7950X3D), se requiere el plan Equilibrado nativo para que el driver PPM de AMD controle el aprovisionamiento de frecuencias y aparcamiento.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: On AMD Dual-CCD X3D CPUs (7900X3D/7950X3D), native Windows Balanced plan is required for AMD PPM driver to control frequency provisioning and core parking.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else if (tweak.EnglishName.Contains("USB Selective Suspend", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("USB Selective Suspend", StringComparison.OrdinalIgnoreCase))
            {
                // USB Selective Suspend is compatible everywhere; laptops only receive an added
                // recommendation.
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
                // The recommendation is written only for laptops and is never cleared in this
                // method, so it remains on the tweak even if a later run finds IsLaptop false.
                if (IsLaptop)
                {
                    tweak.SpanishHardwareRecommendation = "Recomendación: En portátiles se recomienda usar conectado a la corriente (AC).";
                    tweak.EnglishHardwareRecommendation = "Recommendation: On laptops, it is recommended to use while plugged into AC power.";
                }
            }
            else if (tweak.SupportedOs == SupportedOsFlags.Windows8_Only || tweak.HardwareBadge.Equals("Windows 8.1", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.StartsWith("Win8:", StringComparison.OrdinalIgnoreCase))
            {
                // This Windows 8 check needs the English name to start with "Win8:", whereas the
                // gaming list accepts "Win8:" anywhere in the name.
                if (isWin8)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 8 / 8.1 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 8 / 8.1 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Fast Startup", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Fast Startup", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Inicio Rápido", StringComparison.OrdinalIgnoreCase))
            {
                // Fast Startup, also matched by its Spanish Name, is rejected only on Windows 7,
                // including systems classed as Windows 7 because nothing newer was recognised.
                if (isWin7)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Inicio Rápido (Hiberboot) requiere Windows 8, 8.1, 10 o 11 (Detectado: " + detectedOsLabel + ").";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Fast Startup (Hiberboot) requires Windows 8, 8.1, 10 or 11 (Detected: " + detectedOsLabel + ").";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else
            {
                // Energy tweaks that match no rule are marked compatible without their reason
                // fields being changed.
                tweak.IsCompatible = true;
            }
        }

        // RAM Tweaks Compatibility Evaluation
        foreach (var tweak in RamTweaks)
        {
            if (tweak.EnglishName.Contains("Lock Kernel in RAM", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Lock Kernel in RAM", StringComparison.OrdinalIgnoreCase))
            {
                // The kernel lock needs at least 16 GB. Example: 15.9 GB fails, and because the :0
                // format rounds, its message reads "16 GB". The 16 GB default for undetected RAM
                // passes.
                if (systemRamGb >= 16.0)
                {
                    tweak.IsCompatible = true;
                    // As with APST, acceptance clears only the displayed reason and leaves the
                    // language-specific fields as they are.
                    tweak.IncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = $"Incompatible: Requiere mínimo 16 GB de RAM física para evitar agotamiento del kernel (RAM actual: {systemRamGb:0} GB).";
                    tweak.EnglishIncompatibilityReason = $"Incompatible: Requires at least 16 GB physical RAM to avoid pool exhaustion (Current RAM: {systemRamGb:0} GB).";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Profile", StringComparison.OrdinalIgnoreCase))
            {
                bool isCompatibleRam = false;
                // The profile size tag is the first space-separated word of the English name, and
                // it is also inserted into the rejection message.
                string profileRamTag = tweak.EnglishName.Split(' ')[0]; // e.g., "2GB"

                // Buckets by detected RAM: up to 3 GB gives 2GB, above 3 up to 6 gives 4GB, above
                // 6 up to 12 gives 8GB, above 12 up to 24 gives 16GB, above 24 up to 48 gives
                // 32GB, and above 48 gives 64GB. The ranges do not overlap, so one size fits at
                // most one bucket. Example: 15.9 GB accepts only a 16GB profile. 2GB and 4GB
                // compare the first word exactly, while the larger sizes search the whole English
                // name.
                if (profileRamTag == "2GB" && systemRamGb <= 3.0) isCompatibleRam = true;
                else if (profileRamTag == "4GB" && systemRamGb > 3.0 && systemRamGb <= 6.0) isCompatibleRam = true;
                else if (tweak.EnglishName.Contains("8GB") && systemRamGb > 6.0 && systemRamGb <= 12.0) isCompatibleRam = true;
                else if (tweak.EnglishName.Contains("16GB") && systemRamGb > 12.0 && systemRamGb <= 24.0) isCompatibleRam = true;
                else if (tweak.EnglishName.Contains("32GB") && systemRamGb > 24.0 && systemRamGb <= 48.0) isCompatibleRam = true;
                else if (tweak.EnglishName.Contains("64GB") && systemRamGb > 48.0) isCompatibleRam = true;

                if (isCompatibleRam)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    // Example text: "Designed for systems with 8GB RAM (Current RAM: 16 GB)", with
                    // the RAM value rounded to whole gigabytes.
                    tweak.SpanishIncompatibilityReason = $"Incompatible: Diseñado para equipos con {profileRamTag} de RAM (RAM actual: {systemRamGb:0} GB).";
                    tweak.EnglishIncompatibilityReason = $"Incompatible: Designed for systems with {profileRamTag} RAM (Current RAM: {systemRamGb:0} GB).";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else
            {
                // RAM tweaks that are not profiles and not the kernel lock are accepted without
                // their reason fields being changed.
                tweak.IsCompatible = true;
            }
        }

        // Telemetry & Services Tweaks Compatibility Evaluation
        foreach (var tweak in TelemetryTweaks)
        {
            // Cortana taskbar tweaks are Windows 10 only, so Windows 11 rejects them as well as
            // Windows 7 and 8.
            if (tweak.EnglishName.Contains("Cortana Taskbar", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Cortana Taskbar", StringComparison.OrdinalIgnoreCase))
            {
                if (isWin10)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 10 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 10 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (tweak.EnglishName.Contains("Copilot", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Copilot", StringComparison.OrdinalIgnoreCase) || tweak.HardwareBadge.Contains("Windows 11", StringComparison.OrdinalIgnoreCase) || tweak.EnglishHardwareBadge.Contains("Windows 11", StringComparison.OrdinalIgnoreCase))
            {
                // Copilot tweaks, and any telemetry tweak whose Spanish or English badge mentions
                // Windows 11, need Windows 11.
                if (isWin11)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else
            {
                // Every other telemetry tweak is accepted with its reasons cleared; the final OS
                // pass may still reject it.
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
            }
        }

        // Shell Optimization Tweaks Compatibility Evaluation
        foreach (var tweak in ShellTweaks)
        {
            // This Windows 7 marker uses Contains on the badge and the name, which matches more
            // than the final pass, where an exact badge or a name starting with "Win7:" is needed.
            bool isWin7Only = tweak.SupportedOs == SupportedOsFlags.Windows7_Only || tweak.HardwareBadge.Contains("Windows 7", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Win7:", StringComparison.OrdinalIgnoreCase);
            // The Windows 11 set adds named shell features (classic context menu, end task,
            // widgets, Copilot) to badge matches; the Spanish Name is checked only for the context
            // menu.
            bool isWin11Only = tweak.HardwareBadge.Contains("Windows 11", StringComparison.OrdinalIgnoreCase) || tweak.EnglishHardwareBadge.Contains("Windows 11", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Classic Context Menu", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Contextual Clásico", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Taskbar End Task", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Widgets", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Copilot", StringComparison.OrdinalIgnoreCase);

            // End Task is tested first so it gets its build-specific rule rather than the generic
            // Windows 11 rule below.
            if (tweak.EnglishName.Contains("Taskbar End Task", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Taskbar End Task", StringComparison.OrdinalIgnoreCase) || tweak.SpanishName.Contains("Terminar Tarea", StringComparison.OrdinalIgnoreCase))
            {
                // Windows 11 with build 22631 or later is accepted. Example: build 22621 is
                // Windows 11 but is rejected with the build number in the message, while Windows
                // 10 falls to the last branch with the OS label.
                if ((isWin11) && (buildNumber >= 22631 || buildNumber >= 23466))
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else if (isWin11)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = $"Incompatible: Requiere Windows 11 Build 22631+ o 23466+ (Build actual: {buildNumber}).";
                    tweak.EnglishIncompatibilityReason = $"Incompatible: Requires Windows 11 Build 22631+ or 23466+ (Current build: {buildNumber}).";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (isWin7Only)
            {
                // Windows 7-only shell tweaks are tested before Windows 11-only ones, so a tweak
                // carrying both markers is judged as Windows 7-only.
                if (isWin7)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 7 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 7 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else if (isWin11Only)
            {
                // Shell tweaks in the Windows 11 set are accepted only on Windows 11.
                if (isWin11)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 11 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 11 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else
            {
                // Shell tweaks without an OS marker are accepted here, subject to the final OS
                // pass.
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
            }
        }

        // Peripheral & System Hardware Cleanup Tweaks Compatibility Evaluation
        foreach (var tweak in CleanupTweaks)
        {
            bool isWin7Only = tweak.SupportedOs == SupportedOsFlags.Windows7_Only || tweak.HardwareBadge.Contains("Windows 7", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Win7:", StringComparison.OrdinalIgnoreCase);
            bool isSuperfetch = tweak.EnglishName.Contains("Superfetch", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Superfetch", StringComparison.OrdinalIgnoreCase);

            // Hibernation tweaks are rejected on any laptop; only the laptop flag is checked. On
            // desktops they continue to the rules below.
            if ((tweak.EnglishName.Contains("Hibernation", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Hibernation", StringComparison.OrdinalIgnoreCase)) && IsLaptop)
            {
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: En laptops con Modern Standby (S0ix), deshabilitar la hibernación impide suspender el equipo y destruye la protección por descarga de batería.";
                tweak.EnglishIncompatibilityReason = "Incompatible: On laptops with Modern Standby (S0ix), disabling hibernation breaks system sleep and deletes battery discharge protection.";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isSuperfetch && isMechanicalOrExternal)
            {
                // Superfetch tweaks are rejected when the drive looks mechanical, eMMC or SD. On
                // other drives they go on to the Windows 7 check and the default branch.
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "No recomendado en discos duros mecánicos (HDD): SuperFetch es crítico para el rendimiento en discos lentos.";
                tweak.EnglishIncompatibilityReason = "Not recommended on mechanical hard drives (HDD): SuperFetch is critical for performance on slow magnetic disks.";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isWin7Only)
            {
                // Windows 7-only cleanup tweaks are accepted only on machines classed as Windows
                // 7.
                if (isWin7)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 7 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 7 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else
            {
                // All other cleanup tweaks are accepted here.
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
            }
        }

        // CPU Boost & Processor General Tweaks Compatibility Evaluation
        foreach (var tweak in GeneralCpuTweaks)
        {
            // Idle response tweaks are always compatible, and laptops get the same AC-power
            // recommendation as USB Selective Suspend, which is likewise never cleared here.
            if (tweak.EnglishName.Contains("Processor Idle Response", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Processor Idle Response", StringComparison.OrdinalIgnoreCase))
            {
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
                if (IsLaptop)
                {
                    tweak.SpanishHardwareRecommendation = "Recomendación: En portátiles se recomienda usar conectado a la corriente (AC).";
                    tweak.EnglishHardwareRecommendation = "Recommendation: On laptops, it is recommended to use while plugged into AC power.";
                }
            }
            else if (tweak.EnglishName.Contains("Disable CPU Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Disable CPU Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.SpanishName.Contains("Aparcamiento de Núcleos", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase))
            {
                // Core parking and C0 lock tweaks in the general CPU list are rejected on dual-CCD
                // X3D CPUs first, then on hybrid Intel CPUs. Every other CPU, including an
                // undetected one, accepts them.
                if (isAmdDualCcd)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: En CPUs AMD X3D de doble CCD (7900X3D/7950X3D), aparcar el CCD secundario es obligatorio para forzar juegos en la memoria caché 3D.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: On dual-CCD AMD X3D CPUs (7900X3D/7950X3D), parking the secondary CCD is required to force games onto the 3D V-Cache.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else if (isIntelHybridCpu)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Forzar desaparcamiento ciega al Intel Thread Director y hace que E-Cores compitan con P-Cores en juegos.";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Forced unparking blinds Intel Thread Director, causing E-Cores to compete with P-Cores in games.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else if (tweak.SupportedOs == SupportedOsFlags.Windows7_Only || tweak.HardwareBadge.Contains("Windows 7", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Win7:", StringComparison.OrdinalIgnoreCase))
            {
                // Windows 7-only CPU tweaks use the same loose markers as the shell list.
                if (isWin7)
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
                else
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 7 (Detectado: " + detectedOsLabel + ")";
                    tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 7 (Detected: " + detectedOsLabel + ")";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
            }
            else
            {
                // Remaining general CPU tweaks are accepted with their reasons cleared.
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
            }
        }

        // System Services Tweaks Compatibility Evaluation
        foreach (var tweak in SystemServicesTweaks)
        {
            // SysMain and Superfetch service tweaks are rejected on mechanical, eMMC or SD storage
            // and accepted on any other drive; every other service tweak is accepted.
            if (tweak.EnglishName.Contains("SysMain", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("SysMain", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.Contains("Superfetch", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Superfetch", StringComparison.OrdinalIgnoreCase))
            {
                if (isMechanicalOrExternal)
                {
                    tweak.IsCompatible = false;
                    tweak.SpanishIncompatibilityReason = "No recomendado en discos duros mecánicos (HDD): SysMain es necesario para la precarga rápida de programas en discos lentos.";
                    tweak.EnglishIncompatibilityReason = "Not recommended on mechanical hard drives (HDD): SysMain is required for fast app preloading on slow magnetic disks.";
                    tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                    tweak.IsEnabled = false;
                }
                else
                {
                    tweak.IsCompatible = true;
                    tweak.IncompatibilityReason = string.Empty;
                    tweak.SpanishIncompatibilityReason = string.Empty;
                    tweak.EnglishIncompatibilityReason = string.Empty;
                }
            }
            else
            {
                tweak.IsCompatible = true;
                tweak.IncompatibilityReason = string.Empty;
                tweak.SpanishIncompatibilityReason = string.Empty;
                tweak.EnglishIncompatibilityReason = string.Empty;
            }
        }

        // All remaining tweaks standard OS compatibility evaluation
        foreach (var tweak in GetAllTweaks())
        {
            // This last pass covers every tweak from all collections and only rejects; it never
            // sets IsCompatible to true, so earlier verdicts stand unless an OS rule below fails.
            // Because it runs last, its rejection text replaces any reason an earlier loop wrote.
            // Markers here need an exact badge or a name prefix.
            bool isWin7Only = tweak.SupportedOs == SupportedOsFlags.Windows7_Only || tweak.HardwareBadge.Equals("Windows 7", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.StartsWith("Win7:", StringComparison.OrdinalIgnoreCase);
            // Both "Windows 8" and "Windows 8.1" badges mark a tweak as Windows 8-only in this
            // pass.
            bool isWin8Only = tweak.SupportedOs == SupportedOsFlags.Windows8_Only || tweak.HardwareBadge.Equals("Windows 8.1", StringComparison.OrdinalIgnoreCase) || tweak.HardwareBadge.Equals("Windows 8", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.StartsWith("Win8:", StringComparison.OrdinalIgnoreCase);
            // Windows 10-only tweaks have no SupportedOs test here; only the badge or a "Win10:"
            // prefix marks them.
            bool isWin10Only = tweak.HardwareBadge.Equals("Windows 10", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.StartsWith("Win10:", StringComparison.OrdinalIgnoreCase);
            // SupportedOs Windows11_Only is used only in this pass; the category loops above rely
            // on badges and names for Windows 11.
            bool isWin11Only = tweak.SupportedOs == SupportedOsFlags.Windows11_Only || tweak.HardwareBadge.Equals("Windows 11", StringComparison.OrdinalIgnoreCase) || tweak.EnglishName.StartsWith("Win11:", StringComparison.OrdinalIgnoreCase);
            // The "plus" markers set minimum versions: Windows 8 plus rejects only Windows 7, and
            // Windows 10 plus rejects Windows 7 and 8.
            bool isWin8Plus = tweak.SupportedOs == SupportedOsFlags.Windows8_Plus || tweak.HardwareBadge.Equals("Windows 8/10/11", StringComparison.OrdinalIgnoreCase);
            bool isWin10Plus = tweak.SupportedOs == SupportedOsFlags.Windows10_Plus || tweak.HardwareBadge.Equals("Windows 10/11", StringComparison.OrdinalIgnoreCase);

            // The first failing rule in this chain wins and supplies the message, so a tweak
            // carrying several markers is reported by the earliest one. Example: a Windows 7-only
            // tweak on Windows 11 gets the Windows 7 message.
            if (isWin7Only && !isWin7)
            {
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 7 (Detectado: " + detectedOsLabel + ")";
                tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 7 (Detected: " + detectedOsLabel + ")";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isWin8Only && !isWin8)
            {
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Exclusivo de Windows 8 u 8.1 (Detectado: " + detectedOsLabel + ")";
                tweak.EnglishIncompatibilityReason = "Incompatible: Exclusive to Windows 8 or 8.1 (Detected: " + detectedOsLabel + ")";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isWin8Plus && isWin7)
            {
                // Example: a Windows 8 plus tweak on a machine classed as Windows 7, including an
                // unidentified one, is rejected here.
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 8, 10 u 11 (Detectado: " + detectedOsLabel + ")";
                tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 8, 10 or 11 (Detected: " + detectedOsLabel + ")";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isWin10Plus && (isWin7 || isWin8))
            {
                // Example: a Windows 10 plus tweak on Windows 8.1, which is classed as Windows 8,
                // is rejected here.
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 10 u 11 (Detectado: " + detectedOsLabel + ")";
                tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 10 or 11 (Detected: " + detectedOsLabel + ")";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isWin10Only && !isWin10)
            {
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 10 (Detectado: " + detectedOsLabel + ")";
                tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 10 (Detected: " + detectedOsLabel + ")";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
            else if (isWin11Only && !isWin11)
            {
                tweak.IsCompatible = false;
                tweak.SpanishIncompatibilityReason = "Incompatible: Requiere Windows 11 (Detectado: " + detectedOsLabel + ")";
                tweak.EnglishIncompatibilityReason = "Incompatible: Requires Windows 11 (Detected: " + detectedOsLabel + ")";
                tweak.IncompatibilityReason = isSpanish ? tweak.SpanishIncompatibilityReason : tweak.EnglishIncompatibilityReason;
                tweak.IsEnabled = false;
            }
        }

        // Called only after the last pass, once every tweak's IsCompatible and IsEnabled values
        // are final for this run.
        UpdateTotalCount();
    }
}
