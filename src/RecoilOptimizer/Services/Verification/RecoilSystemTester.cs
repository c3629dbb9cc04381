/*
 * Audits the optimizer's tweak catalogue from the command line, either against the live machine or
 * against a fixed grid of simulated Windows and hardware setups. Both audits build a headless
 * MainViewModel, load it with detected or templated system facts, call
 * EvaluateHardwareCompatibility and then pick a profile or SmartTune. The live audit then compares
 * each tweak's profile flag with what its state check reads from the OS and sorts the result into
 * five verdicts. The matrix run instead checks the enabled flags against fixed rules and collects
 * the violations. RunCliAsync chooses between the two modes and the interactive menu, prints the
 * results and turns them into a process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using RecoilOptimizer.Models;
using RecoilOptimizer.ViewModels;

namespace RecoilOptimizer.Services.Verification
{
    /// <summary>
    /// RECOIL TESTER — Auditor forense de verificación del sistema.
    /// Compatible con Windows 7 SP1, 8.1, 10 y 11 (Home, Pro, Enterprise, Server, LTSC y N/KN).
    /// No altera los perfiles del optimizador principal, simula aplicar sus bloques reales
    /// y audita bidireccionalmente que se aplique SOLO y EXACTAMENTE las optimizaciones
    /// permitidas según las CPU, GPU, Windows y versiones del sistema.
    /// </summary>
    public static class RecoilSystemTester
    {
        /// <summary>
        /// Win32 value that tells AttachConsole to use the console of the parent process rather
        /// than a numbered process.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// SetLastError is set so the Win32 error of a failed call can be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Tries the parent's console first, so output shows in the terminal that started the
        /// process, and only allocates a new console window when there is none to attach to.
        /// </summary>
        public static void EnsureConsoleAllocated()
        {
            // Any failure here is swallowed, so a missing console never stops the tester; later
            // Console writes simply go wherever the runtime sends them.
            try
            {
                if (!AttachConsole(ATTACH_PARENT_PROCESS))
                {
                    AllocConsole();
                }
                // UTF-8 output is set after the console exists, so the accented menu text and the
                // box and emoji characters print correctly.
                Console.OutputEncoding = Encoding.UTF8;
                Console.Title = "RecoilTester — Auditor Forense de Optimizaciones, Hardware y Versiones de Windows";
            }
            catch { }
        }

        /// <summary>
        /// Motor nativo de detección de edición de Windows mediante registro real (Pro, Core, Enterprise, LTSC, N/KN).
        /// </summary>
        public static string DetectWindowsEdition()
        {
            // Registry access errors fall through to the "Standard" result at the end, as does a
            // missing key.
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    var editionId = key.GetValue("EditionID")?.ToString() ?? string.Empty;
                    var productName = key.GetValue("ProductName")?.ToString() ?? string.Empty;

                    // The LTSC test matches either the product name or any EditionID that contains
                    // "EnterpriseS", so "IoTEnterpriseS" also gives "LTSC (IoTEnterpriseS)".
                    if (productName.Contains("LTSC", StringComparison.OrdinalIgnoreCase) || editionId.Contains("EnterpriseS", StringComparison.OrdinalIgnoreCase))
                    {
                        return $"LTSC ({editionId})";
                    }
                    // A blank EditionID on a non-LTSC system is not returned; it falls through to
                    // "Standard".
                    if (!string.IsNullOrWhiteSpace(editionId))
                    {
                        return editionId;
                    }
                }
            }
            catch { }
            return "Standard";
        }

        /// <summary>
        /// Ejecuta una auditoría de ingeniería inversa sobre el sistema vivo actual.
        /// Simula aplicar el perfil tocando CPU, GPU, Windows y checando cada interruptor.
        /// </summary>
        public static SystemAuditReport AuditLiveSystem(string profileKey)
        {
            // Every audit builds its own services and view model, so no tweak state carries over
            // from an earlier run.
            var registryService = new Services.RegistryService();
            var processRunner = new Services.SystemProcessRunner();
            // Null is passed where a dependency is not supplied; the tester relies on these
            // objects working without it along the audit paths used here.
            var serviceManager = new Services.ServiceManager(null!);
            var systemUtilities = new Services.SystemUtilities(null!);

            // The null arguments and the false flag fill constructor slots that the audit does not
            // supply; the view model is disposed when the method returns.
            using var viewModel = new MainViewModel(
                registryService,
                processRunner,
                serviceManager,
                systemUtilities,
                null!, null!, null!, null!, null!,
                false,
                null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);

            // Headless mode is switched on before any property is set or any profile is chosen.
            viewModel.IsHeadless = true;
            viewModel.OperatingSystemName = systemUtilities.GetOperatingSystemName();
            viewModel.WindowsBuildNumber = systemUtilities.GetWindowsBuildNumber();
            viewModel.IsWindows11 = systemUtilities.IsWindows11();
            viewModel.CpuModel = systemUtilities.GetCpuModel();
            viewModel.GpuModel = systemUtilities.GetGpuModel();
            viewModel.DetectedRam = systemUtilities.GetSystemRam();
            viewModel.StorageDriveType = systemUtilities.GetStorageDriveType();
            viewModel.IsLaptop = systemUtilities.IsLaptop();
            viewModel.DisplayRefreshRateHz = systemUtilities.GetPrimaryDisplayRefreshRate();
            viewModel.IsBitLockerActive = systemUtilities.IsBitLockerActive();

            // Called only after every detected property above has been assigned, so any
            // compatibility decision it makes is based on this machine's values and not on
            // defaults.
            viewModel.EvaluateHardwareCompatibility();

            string appliedProfileName;
            // The key is trimmed and lower-cased, so " GAMING " and "3" both pick the Gaming
            // profile; English names, Spanish names and the menu digits all map to the same case.
            switch (profileKey.Trim().ToLowerInvariant())
            {
                case "office":
                case "oficina":
                case "1":
                    viewModel.SelectProfileCommand.Execute("Office");
                    appliedProfileName = "Oficina & Productividad (Office)";
                    break;
                case "balanced":
                case "equilibrado":
                case "2":
                    viewModel.SelectProfileCommand.Execute("Balanced");
                    appliedProfileName = "Equilibrado / Uso Diario (Balanced)";
                    break;
                case "gaming":
                case "extremo":
                case "3":
                    viewModel.SelectProfileCommand.Execute("Gaming");
                    appliedProfileName = "Gaming Extremo & Latencia Mínima";
                    break;
                case "smarttune":
                case "auto":
                case "4":
                    viewModel.SmartTune();
                    appliedProfileName = "SmartTune (Auto-Calibrado por Hardware)";
                    break;
                case "revert":
                case "reverted":
                case "original":
                // The revert case enables nothing, so no tweak can be judged missing: tweaks off
                // in the OS become CorrectOmitted and tweaks still on become ForbiddenIntruder or
                // ProfileMismatchActive.
                case "5":
                    // Desactivar todo
                    foreach (var t in viewModel.GetAllTweaks())
                    {
                        t.IsEnabled = false;
                    }
                    appliedProfileName = "Reversión Total (Estado Original de Windows)";
                    break;
                // Any unrecognised key, including an empty one, falls back to SmartTune rather
                // than failing.
                default:
                    viewModel.SmartTune();
                    appliedProfileName = "SmartTune (Auto-Calibrado por Hardware)";
                    break;
            }

            // The edition is read directly from the registry here and not through the view model.
            var report = new SystemAuditReport
            {
                TestedProfileName = appliedProfileName,
                DetectedOsName = viewModel.OperatingSystemName,
                DetectedOsEdition = DetectWindowsEdition(),
                DetectedBuild = viewModel.WindowsBuildNumber,
                Architecture = Environment.Is64BitOperatingSystem ? "x64 (64-bit)" : "x86 (32-bit)",
                DetectedCpu = viewModel.CpuModel,
                DetectedGpu = viewModel.GpuModel,
                DetectedRam = viewModel.DetectedRam,
                DetectedStorage = viewModel.StorageDriveType,
                IsLaptop = viewModel.IsLaptop,
                RefreshRateHz = viewModel.DisplayRefreshRateHz
            };

            // Eleven named categories are walked in this order, which sets the order of the report
            // entries and of the saved file.
            var allCategories = new (string Name, IEnumerable<Models.TweakItem> Tweaks)[]
            {
                ("CPU General", viewModel.GeneralCpuTweaks),
                ("CPU AMD", viewModel.AmdCpuTweaks),
                ("CPU Intel", viewModel.IntelCpuTweaks),
                ("GPU NVIDIA / Gráficos", viewModel.NvidiaGpuTweaks),
                ("Gaming & Latencia", viewModel.GamingTweaks),
                ("Telemetría & Privacidad", viewModel.TelemetryTweaks),
                ("Energía & Potencia", viewModel.EnergyTweaks),
                ("Shell & Explorador", viewModel.ShellTweaks),
                ("Memoria RAM", viewModel.RamTweaks),
                ("Servicios del Sistema", viewModel.SystemServicesTweaks),
                ("Limpieza & Mantenimiento", viewModel.CleanupTweaks)
            };

            foreach (var cat in allCategories)
            {
                var catName = cat.Name;
                foreach (var item in cat.Tweaks)
                {
                    // Both flags are copied before the OS check, so each verdict uses the values
                    // the profile set, whatever the check does.
                    var isCompatible = item.IsCompatible;
                    var isEnabled = item.IsEnabled;

                    bool osStateOnWindows = false;
                    // A tweak with no state action, or whose action throws, counts as not applied
                    // in the OS; if the profile enabled it, the verdict becomes MissingNotApplied.
                    try
                    {
                        if (item.CheckStateAction != null)
                        {
                            osStateOnWindows = item.CheckStateAction();
                        }
                    }
                    catch
                    {
                        osStateOnWindows = false;
                    }

                    TweakAuditVerdict verdict;
                    // The first three branches cover every case where the profile and the OS
                    // agree, plus the enabled-but-absent case; only the disabled-but-present case
                    // reaches the last two.
                    if (isEnabled && osStateOnWindows)
                    {
                        verdict = TweakAuditVerdict.CorrectApplied;
                    }
                    else if (!isEnabled && !osStateOnWindows)
                    {
                        verdict = TweakAuditVerdict.CorrectOmitted;
                    }
                    else if (isEnabled && !osStateOnWindows)
                    {
                        verdict = TweakAuditVerdict.MissingNotApplied;
                    }
                    else if (!isCompatible && osStateOnWindows)
                    {
                        verdict = TweakAuditVerdict.ForbiddenIntruder;
                    }
                    else
                    {
                        verdict = TweakAuditVerdict.ProfileMismatchActive;
                    }

                    // A null incompatibility reason is stored as an empty string, so the printing
                    // code can test the field without a null check.
                    report.Entries.Add(new TweakAuditEntry
                    {
                        Category = catName,
                        Name = item.Name,
                        EnglishName = item.EnglishName,
                        HardwareBadge = item.HardwareBadge,
                        ExpectedCompatible = isCompatible,
                        ExpectedEnabledInProfile = isEnabled,
                        ActualAppliedInOs = osStateOnWindows,
                        IncompatibilityReason = item.IncompatibilityReason ?? string.Empty,
                        Verdict = verdict
                    });
                }
            }

            return report;
        }

        /// <summary>
        /// Simulación Matricial Exhaustiva: 9 Windows × 6 Hardware Templates × (3 Perfiles + SmartTune).
        /// </summary>
        public static List<MatrixScenarioResult> RunMatrixSimulation()
        {
            // The grid holds 9 OS templates × 6 hardware templates × 4 profile choices, which
            // makes 216 results, added in OS, then hardware, then profile order.
            var results = new List<MatrixScenarioResult>();

            // Build numbers drive the Windows 7 rule below: the two 7601 entries count as Windows
            // 7, and every other build, 9600 and up, does not. IsWindows11 is set directly instead
            // of being derived from the build.
            var osTemplates = new (string Name, string Edition, int Build, bool IsWindows11)[]
            {
                ("Microsoft Windows 7 Ultimate SP1", "Ultimate", 7601, false),
                ("Microsoft Windows 7 Professional SP1 (x86)", "Professional", 7601, false),
                ("Microsoft Windows 8.1 Pro", "Professional", 9600, false),
                ("Microsoft Windows 10 Home", "Core", 19045, false),
                ("Microsoft Windows 10 Pro", "Professional", 19045, false),
                ("Microsoft Windows 10 Enterprise LTSC 2021", "EnterpriseS (LTSC)", 19044, false),
                ("Microsoft Windows 11 Home", "Core", 22631, true),
                ("Microsoft Windows 11 Pro", "Professional", 22631, true),
                ("Microsoft Windows 11 IoT Enterprise LTSC 24H2", "IoTEnterpriseS (LTSC)", 26200, true)
            };

            // Only the laptop template has both a "HDD" storage string and IsLaptop=true, so rules
            // D and E can fail only for that template. The AMD rule keys on "AMD" in the CPU
            // string, which two templates contain.
            var hardwareTemplates = new (string Description, string Cpu, string Gpu, string Ram, string Storage, bool IsLaptop, int RefreshRateHz)[]
            {
                ("Intel N100 + UHD Graphics + 8GB + NVMe (Desktop)", "Intel(R) N100", "Intel(R) UHD Graphics", "8 GB", "NVMe SSD", false, 60),
                ("Intel Core i9-14900K (Híbrido) + RTX 4090 + 32GB + NVMe + 240Hz", "Intel(R) Core(TM) i9-14900K", "NVIDIA GeForce RTX 4090", "32 GB", "NVMe SSD", false, 240),
                ("AMD Ryzen 7 7800X3D + Radeon RX 7900 XTX + 16GB + NVMe + 165Hz", "AMD Ryzen 7 7800X3D 8-Core Processor", "AMD Radeon RX 7900 XTX", "16 GB", "NVMe SSD", false, 165),
                ("AMD Ryzen 9 7950X3D (Dual-CCD) + RTX 4080 + 64GB + NVMe + 240Hz", "AMD Ryzen 9 7950X3D 16-Core Processor", "NVIDIA GeForce RTX 4080", "64 GB", "NVMe SSD", false, 240),
                ("Laptop Intel Core i5-8250U + UHD 620 + 4GB + HDD Mecánico + 60Hz", "Intel(R) Core(TM) i5-8250U", "Intel(R) UHD Graphics 620", "4 GB", "HDD Mecánico", true, 60),
                ("VM VirtualBox Standard VGA + Intel Core i5 + 2GB + SATA SSD + 60Hz", "Intel(R) Core(TM) i5-10400", "VirtualBox Graphics Adapter (WDDM)", "2 GB", "SATA SSD", false, 60)
            };

            var profiles = new[] { "Office", "Balanced", "Gaming", "SmartTune" };

            var registryService = new Services.RegistryService();
            var processRunner = new Services.SystemProcessRunner();
            var serviceManager = new Services.ServiceManager(null!);
            var systemUtilities = new Services.SystemUtilities(null!);

            // One view model is reused across all 216 scenarios, so each pass must overwrite every
            // environment property before it re-evaluates; a property left unset would keep the
            // previous scenario's value.
            using var viewModel = new MainViewModel(
                registryService,
                processRunner,
                serviceManager,
                systemUtilities,
                null!, null!, null!, null!, null!,
                false,
                null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);

            viewModel.IsHeadless = true;

            foreach (var os in osTemplates)
            {
                foreach (var hw in hardwareTemplates)
                {
                    foreach (var prof in profiles)
                    {
                        // Configurar Virtual Environment dinámico
                        viewModel.OperatingSystemName = os.Name;
                        viewModel.WindowsBuildNumber = os.Build;
                        viewModel.IsWindows11 = os.IsWindows11;
                        viewModel.CpuModel = hw.Cpu;
                        viewModel.GpuModel = hw.Gpu;
                        viewModel.DetectedRam = hw.Ram;
                        viewModel.StorageDriveType = hw.Storage;
                        viewModel.IsLaptop = hw.IsLaptop;
                        viewModel.DisplayRefreshRateHz = hw.RefreshRateHz;
                        // BitLocker is forced off in every scenario, so no result here depends on
                        // its state.
                        viewModel.IsBitLockerActive = false;

                        viewModel.EvaluateHardwareCompatibility();

                        // "SmartTune" is not passed to SelectProfileCommand; it calls the
                        // SmartTune method instead, as the live audit does.
                        if (prof == "SmartTune")
                        {
                            viewModel.SmartTune();
                        }
                        else
                        {
                            viewModel.SelectProfileCommand.Execute(prof);
                        }

                        // The tweaks are taken once after the profile is applied, so every rule
                        // below reads the same snapshot of the enabled flags.
                        var allTweaks = viewModel.GetAllTweaks().ToList();
                        var violations = new List<string>();

                        // Regla A: Si está habilitado, debe ser compatible
                        foreach (var t in allTweaks.Where(t => t.IsEnabled && !t.IsCompatible))
                        {
                            violations.Add($"[Invariante Rota] '{t.EnglishName}' está habilitado pero IsCompatible=false ({t.IncompatibilityReason}).");
                        }

                        // Regla B: Filtro OS Estricto
                        bool isW7 = os.Build < 9200;
                        bool isW11 = os.IsWindows11;

                        // The OS rules combine SupportedOs flags with name matching, so a tweak is
                        // flagged if either its flag or a listed substring in its English name
                        // marks it as out of range for this OS.
                        foreach (var t in allTweaks.Where(t => t.IsEnabled))
                        {
                            if (isW7)
                            {
                                if (t.SupportedOs == SupportedOsFlags.Windows8_Only ||
                                    t.SupportedOs == SupportedOsFlags.Windows8_Plus ||
                                    t.SupportedOs == SupportedOsFlags.Windows10_Plus ||
                                    t.SupportedOs == SupportedOsFlags.Windows11_Only ||
                                    t.EnglishName.Contains("Dynamic Tick", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("Fast Startup", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("HAGS", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("Game Bar", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("VBS", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("Copilot", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("Cortana Taskbar", StringComparison.OrdinalIgnoreCase))
                                {
                                    violations.Add($"[Fuga Win7] '{t.EnglishName}' se activó en Windows 7 SP1.");
                                }
                            }
                            // Outside Windows 7 (build 9200 and up), a Windows7_Only flag or an
                            // English name starting with "Win7:" counts as a leak.
                            if (!isW7)
                            {
                                if (t.SupportedOs == SupportedOsFlags.Windows7_Only || t.EnglishName.StartsWith("Win7:", StringComparison.OrdinalIgnoreCase))
                                {
                                    violations.Add($"[Fuga Win7-Only] '{t.EnglishName}' se activó fuera de Windows 7 ({os.Name}).");
                                }
                            }
                            // On Windows 7 both this check and the Windows 7 one run, so an
                            // enabled Copilot tweak there adds two violations.
                            if (!isW11)
                            {
                                if (t.SupportedOs == SupportedOsFlags.Windows11_Only ||
                                    t.EnglishName.Contains("Copilot", StringComparison.OrdinalIgnoreCase) ||
                                    t.EnglishName.Contains("VBS", StringComparison.OrdinalIgnoreCase))
                                {
                                    violations.Add($"[Fuga Win11-Only] '{t.EnglishName}' se activó fuera de Windows 11 ({os.Name}).");
                                }
                            }
                        }

                        // Regla C: Fabricantes de CPU
                        bool isAmd = hw.Cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase);
                        // A CPU string without "AMD" is treated as Intel, so the VirtualBox
                        // template with its Intel i5 is checked against AMD tweaks too.
                        if (!isAmd)
                        {
                            if (viewModel.AmdCpuTweaks.Any(t => t.IsEnabled))
                            {
                                violations.Add($"[Fuga CPU AMD] Tweaks de AMD activados en CPU Intel ({hw.Cpu}).");
                            }
                        }
                        if (isAmd)
                        {
                            if (viewModel.IntelCpuTweaks.Any(t => t.IsEnabled))
                            {
                                violations.Add($"[Fuga CPU Intel] Tweaks de Intel activados en CPU AMD ({hw.Cpu}).");
                            }
                        }

                        // Regla D: HDD
                        bool isHdd = hw.Storage.Contains("HDD", StringComparison.OrdinalIgnoreCase);
                        // The violation text speaks of disabling because the rule reads enabled
                        // SysMain or Superfetch tweaks as turning that service off.
                        if (isHdd)
                        {
                            if (allTweaks.Any(t => t.IsEnabled && (t.EnglishName.Contains("SysMain", StringComparison.OrdinalIgnoreCase) || t.EnglishName.Contains("Superfetch", StringComparison.OrdinalIgnoreCase))))
                            {
                                violations.Add($"[Peligro HDD] SysMain/SuperFetch fue desactivado en un disco mecánico HDD.");
                            }
                        }

                        // Regla E: Laptop
                        bool isLaptopChassis = hw.IsLaptop;
                        // Any enabled tweak whose English name contains "Hibernation", "PCIe ASPM"
                        // or "RekOS" fails a laptop scenario.
                        if (isLaptopChassis)
                        {
                            if (allTweaks.Any(t => t.IsEnabled && (t.EnglishName.Contains("Hibernation", StringComparison.OrdinalIgnoreCase) || t.EnglishName.Contains("PCIe ASPM", StringComparison.OrdinalIgnoreCase) || t.EnglishName.Contains("RekOS", StringComparison.OrdinalIgnoreCase))))
                            {
                                violations.Add($"[Peligro Laptop] Se activó deshabilitar Hibernación, ASPM o Plan RekOS en una Laptop.");
                            }
                        }

                        // Regla F: Contención del Perfil Oficina
                        if (prof == "Office")
                        {
                            // The Office rule counts enabled tweaks in seven collections only;
                            // telemetry, energy, shell and cleanup tweaks may stay on in Office
                            // without a violation.
                            var actOnCount = viewModel.GeneralCpuTweaks.Count(t => t.IsEnabled) +
                                             viewModel.AmdCpuTweaks.Count(t => t.IsEnabled) +
                                             viewModel.IntelCpuTweaks.Count(t => t.IsEnabled) +
                                             viewModel.NvidiaGpuTweaks.Count(t => t.IsEnabled) +
                                             viewModel.GamingTweaks.Count(t => t.IsEnabled) +
                                             viewModel.RamTweaks.Count(t => t.IsEnabled) +
                                             viewModel.SystemServicesTweaks.Count(t => t.IsEnabled);
                            if (actOnCount > 0)
                            {
                                violations.Add($"[Fuga Perfil Oficina] Se activaron {actOnCount} optimizaciones agresivas en el perfil Oficina.");
                            }
                        }

                        // Regla G: SmartTune debe activar exactamente un perfil de RAM
                        if (prof == "SmartTune")
                        {
                            // Exactly one enabled RAM tweak whose English name ends in "Profile"
                            // must remain; zero or two such tweaks each give a violation.
                            var ramProfileCount = viewModel.RamTweaks.Count(t => t.IsEnabled && t.EnglishName.EndsWith("Profile", StringComparison.OrdinalIgnoreCase));
                            if (ramProfileCount != 1)
                            {
                                violations.Add($"[Error Perfil RAM] SmartTune activó {ramProfileCount} perfiles de RAM simultáneamente para {hw.Ram}.");
                            }
                        }

                        // EnabledCount and CompatibleCount are taken from the snapshot across
                        // every category, not just the ones the rules check.
                        results.Add(new MatrixScenarioResult
                        {
                            OsName = os.Name,
                            Edition = os.Edition,
                            BuildNumber = os.Build,
                            HardwareDescription = hw.Description,
                            ProfileName = prof,
                            EnabledCount = allTweaks.Count(t => t.IsEnabled),
                            CompatibleCount = allTweaks.Count(t => t.IsCompatible),
                            Violations = violations
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the process exit code: 0 for a clean audit, a clean matrix or a menu exit, and 1
        /// when the chosen non-interactive check finds problems.
        /// </summary>
        public static async Task<int> RunCliAsync(string[] args)
        {
            EnsureConsoleAllocated();

            // Matrix mode is checked first, so when both flags are given the profile argument is
            // ignored.
            bool matrixMode = args.Any(a => a.Equals("--tester-matrix", StringComparison.OrdinalIgnoreCase));
            // "--tester-profile=gaming" gives "gaming"; only the text between the first and second
            // '=' is kept, and "--tester-profile=" gives an empty value that falls through to the
            // menu.
            var profileArg = args.FirstOrDefault(a => a.StartsWith("--tester-profile=", StringComparison.OrdinalIgnoreCase))?.Split('=')[1];

            if (matrixMode)
            {
                return RunAndPrintMatrixSimulation();
            }

            if (!string.IsNullOrWhiteSpace(profileArg))
            {
                var report = AuditLiveSystem(profileArg);
                PrintAuditReport(report);
                SaveAuditReportToFile(report);
                // Only forbidden and missing tweaks fail the run; ProfileMismatchActive entries do
                // not change the exit code.
                return report.ForbiddenIntruderCount == 0 && report.MissingCount == 0 ? 0 : 1;
            }

            // MENU INTERACTIVO DEL TESTER
            while (true)
            {
                Console.Clear();
                PrintHeader();

                // Hardware is detected again on each pass through the menu, so the summary always
                // shows the current state of the machine.
                var systemUtils = new Services.SystemUtilities(null!);
                var detOs = systemUtils.GetOperatingSystemName();
                var detBuild = systemUtils.GetWindowsBuildNumber();
                var detEdition = DetectWindowsEdition();
                var detArch = Environment.Is64BitOperatingSystem ? "x64 (64 bits)" : "x86 (32 bits)";
                var detCpu = systemUtils.GetCpuModel();
                var detGpu = systemUtils.GetGpuModel();
                var detRam = systemUtils.GetSystemRam();
                var detDisk = systemUtils.GetStorageDriveType();
                var detLaptop = systemUtils.IsLaptop();

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("  ┌──────────────────────────────────────────────────────────────────────────────┐");
                Console.WriteLine("  │ RADIOGRAFÍA REAL DEL SISTEMA DETECTADO EN ESTA MÁQUINA / VM                  │");
                Console.WriteLine("  └──────────────────────────────────────────────────────────────────────────────┘");
                Console.ResetColor();
                Console.WriteLine($"   • Windows / Edición : {detOs} [{detEdition}] (Build {detBuild}) - {detArch}");
                Console.WriteLine($"   • Procesador (CPU)  : {detCpu}");
                Console.WriteLine($"   • Gráficos (GPU)    : {detGpu}");
                Console.WriteLine($"   • Memoria RAM       : {detRam}  |  Disco: {detDisk}  |  Chasis: {(detLaptop ? "Laptop (Portátil)" : "Desktop (Escritorio)")}");
                Console.WriteLine();

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("  ¿QUÉ DESEAS AUDITAR O PROBAR EN ESTE SISTEMA?");
                Console.ResetColor();
                Console.WriteLine("   [1] Auditar si se aplicó bien el Perfil OFICINA en este Windows");
                Console.WriteLine("   [2] Auditar si se aplicó bien el Perfil EQUILIBRADO en este Windows");
                Console.WriteLine("   [3] Auditar si se aplicó bien el Perfil GAMING EXTREMO en este Windows");
                Console.WriteLine("   [4] Auditar si se aplicó bien SMART TUNE (Auto-Optimizar) en este Windows");
                Console.WriteLine("   [5] Auditar REVERSIÓN TOTAL (Verificar que todo volvió al estado original)");
                Console.WriteLine("   [6] Auditar Detección Real de DEBLOAT y AUTODRIVER en este Windows");
                Console.WriteLine("   [7] SIMULADOR MATRICIAL (216 Escenarios: Win 7/8.1/10/11 × Home/Pro/LTSC × Hardware)");
                Console.WriteLine("   [0] Salir");
                Console.WriteLine();
                Console.Write("  Selecciona una opción [0-7]: ");
                var input = Console.ReadLine()?.Trim();

                // An empty line, or end of input where ReadLine returns null, ends the menu with
                // code 0.
                if (string.IsNullOrEmpty(input) || input == "0")
                    return 0;

                Console.WriteLine();

                // The digits 1 to 5 are passed straight to AuditLiveSystem, which maps them to
                // Office, Balanced, Gaming, SmartTune and full revert.
                if (input == "1" || input == "2" || input == "3" || input == "4" || input == "5")
                {
                    var report = AuditLiveSystem(input);
                    PrintAuditReport(report);
                    var reportPath = SaveAuditReportToFile(report);
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine($"\n  [Reporte guardado en]: {reportPath}");
                    Console.ResetColor();
                }
                else if (input == "6")
                {
                    await RunLiveDebloatAndDriverAuditAsync();
                }
                else if (input == "7")
                {
                    // The matrix exit code is discarded here; the menu loop only returns through
                    // option 0 or empty input.
                    RunAndPrintMatrixSimulation();
                }

                // Unrecognised options skip every branch and end at this pause, which then redraws
                // the menu.
                Console.WriteLine("\n  Presiona ENTER para volver al menú principal...");
                Console.ReadLine();
            }
        }

        private static void PrintHeader()
        {
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("====================================================================================");
            Console.WriteLine("   RECOIL TESTER — JUEZ Y AUDITOR INDEPENDIENTE DE OPTIMIZACIONES (107 TWEAKS)      ");
            Console.WriteLine("   Compatible con Windows 7 SP1, Windows 8.1, Windows 10 y Windows 11 (x86 / x64)   ");
            Console.WriteLine("====================================================================================");
            Console.ResetColor();
        }

        /// <summary>
        /// The counts and the Entries list are both read from the report, and each detail section
        /// lists the entries with the matching verdict.
        /// </summary>
        public static void PrintAuditReport(SystemAuditReport report)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("------------------------------------------------------------------------------------");
            Console.WriteLine($"  RESULTADO DE AUDITORÍA PARA: {report.TestedProfileName}");
            Console.WriteLine($"  SO: {report.DetectedOsName} [{report.DetectedOsEdition}] ({report.Architecture})");
            Console.WriteLine($"  Hardware: {report.DetectedCpu} | {report.DetectedGpu} | {report.DetectedRam} | {report.DetectedStorage}");
            Console.WriteLine("------------------------------------------------------------------------------------");

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"  [OK] Aplicadas correctamente (Debían ponerse y SÍ están puestas)     : {report.CorrectAppliedCount}");
            Console.WriteLine($"  [OK] Bloqueadas/Omitidas bien (NO debían ponerse y NO están puestas) : {report.CorrectOmittedCount}");
            
            // The colours mark severity: yellow for missing, red for forbidden, dark yellow for
            // mismatches, and green or gray when a count is zero.
            Console.ForegroundColor = report.MissingCount > 0 ? ConsoleColor.Yellow : ConsoleColor.Green;
            Console.WriteLine($"  [!]  Faltantes (Debían ponerse en este perfil pero NO están puestas) : {report.MissingCount}");
            
            Console.ForegroundColor = report.ForbiddenIntruderCount > 0 ? ConsoleColor.Red : ConsoleColor.Green;
            Console.WriteLine($"  [X]  INTRUSAS PROHIBIDAS (Incompatibles con tu Windows/PC y activas) : {report.ForbiddenIntruderCount}");
            
            Console.ForegroundColor = report.ProfileMismatchCount > 0 ? ConsoleColor.DarkYellow : ConsoleColor.Gray;
            Console.WriteLine($"  [i]  Activas fuera de este perfil (Compatibles pero de otro perfil)  : {report.ProfileMismatchCount}");
            Console.ResetColor();

            if (report.ForbiddenIntruderCount > 0)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\n  🚨 ALERTA CRÍTICA: SE DETECTARON OPTIMIZACIONES INCOMPATIBLES ACTIVAS:");
                foreach (var e in report.Entries.Where(e => e.Verdict == TweakAuditVerdict.ForbiddenIntruder))
                {
                    Console.WriteLine($"     - [{e.Category}] {e.Name} ({e.HardwareBadge}) -> {e.IncompatibilityReason}");
                }
                Console.ResetColor();
            }

            if (report.MissingCount > 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\n  ❌ OPTIMIZACIONES QUE DEBÍAN APLICARSE EN ESTE PERFIL Y NO ESTÁN ACTIVAS:");
                foreach (var e in report.Entries.Where(e => e.Verdict == TweakAuditVerdict.MissingNotApplied))
                {
                    Console.WriteLine($"     - [{e.Category}] {e.Name} ({e.EnglishName})");
                }
                Console.ResetColor();
            }

            if (report.ProfileMismatchCount > 0)
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine("\n  ⚠️ OPTIMIZACIONES ACTIVAS EN WINDOWS QUE NO SON DE ESTE PERFIL:");
                foreach (var e in report.Entries.Where(e => e.Verdict == TweakAuditVerdict.ProfileMismatchActive))
                {
                    Console.WriteLine($"     - [{e.Category}] {e.Name}");
                }
                Console.ResetColor();
            }

            // The "perfect" banner ignores ProfileMismatchCount, matching the exit-code rule in
            // RunCliAsync.
            if (report.ForbiddenIntruderCount == 0 && report.MissingCount == 0)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("\n  ✅ VEREDICTO PERFECTO (100%): Se aplicaron TODAS las optimizaciones que debían");
                Console.WriteLine("     ponerse para tu Windows y componentes, y CERO optimizaciones prohibidas.");
                Console.ResetColor();
            }
        }

        /// <summary>
        /// Builds a plain-text report with a summary header and one line per entry, writes it as
        /// UTF-8 and returns the full path so the menu can show it.
        /// </summary>
        public static string SaveAuditReportToFile(SystemAuditReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("====================================================================================");
            sb.AppendLine(" REPORTE FORENSE DE AUDITORÍA — RECOIL TESTER");
            sb.AppendLine("====================================================================================");
            sb.AppendLine($"Fecha y Hora       : {report.Timestamp:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Perfil Auditado    : {report.TestedProfileName}");
            sb.AppendLine($"Sistema Operativo  : {report.DetectedOsName} (Build {report.DetectedBuild})");
            sb.AppendLine($"Edición / Arq      : {report.DetectedOsEdition} / {report.Architecture}");
            sb.AppendLine($"CPU                : {report.DetectedCpu}");
            sb.AppendLine($"GPU                : {report.DetectedGpu}");
            sb.AppendLine($"RAM / Disco        : {report.DetectedRam} / {report.DetectedStorage}");
            sb.AppendLine($"Factor de Forma    : {(report.IsLaptop ? "Laptop" : "Desktop")} ({report.RefreshRateHz}Hz)");
            sb.AppendLine("------------------------------------------------------------------------------------");
            sb.AppendLine($"Total Optimizaciones Auditadas : {report.TotalTweaks}");
            sb.AppendLine($"[OK] Aplicadas Correctamente   : {report.CorrectAppliedCount}");
            sb.AppendLine($"[OK] Bloqueadas Correctamente  : {report.CorrectOmittedCount}");
            sb.AppendLine($"[!]  Faltantes (No aplicadas)  : {report.MissingCount}");
            sb.AppendLine($"[X]  Intrusas Prohibidas       : {report.ForbiddenIntruderCount}");
            sb.AppendLine($"[i]  Activas de otro perfil    : {report.ProfileMismatchCount}");
            sb.AppendLine("====================================================================================");
            sb.AppendLine();

            foreach (var e in report.Entries)
            {
                string verdictText = e.Verdict switch
                {
                    TweakAuditVerdict.CorrectApplied => "[OK - APLICADA]",
                    TweakAuditVerdict.CorrectOmitted => "[OK - OMITIDA/BLOQUEADA]",
                    TweakAuditVerdict.MissingNotApplied => "[ERROR - FALTANTE]",
                    TweakAuditVerdict.ForbiddenIntruder => "[PELIGRO - INTRUSA INCOMPATIBLE]",
                    TweakAuditVerdict.ProfileMismatchActive => "[INFO - ACTIVA DE OTRO PERFIL]",
                    _ => "[?]"
                };

                // The verdict and category columns are left-padded to 34 and 24 characters so
                // entry lines line up in a monospaced viewer.
                sb.AppendLine($"{verdictText,-34} | {e.Category,-24} | {e.Name} ({e.HardwareBadge})");
                // A blocking reason is written only for entries expected to be incompatible that
                // also have a non-blank reason.
                if (!e.ExpectedCompatible && !string.IsNullOrWhiteSpace(e.IncompatibilityReason))
                {
                    sb.AppendLine($"   -> Razón de bloqueo: {e.IncompatibilityReason}");
                }
            }

            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // When the desktop folder cannot be resolved or does not exist, the report goes to the
            // application's base directory.
            if (string.IsNullOrWhiteSpace(desktopPath) || !Directory.Exists(desktopPath))
            {
                desktopPath = AppDomain.CurrentDomain.BaseDirectory;
            }

            // Splitting on invalid file-name characters and joining the pieces removes them; then
            // spaces become underscores. "Equilibrado / Uso Diario (Balanced)" becomes
            // "Equilibrado__Uso_Diario_(Balanced)".
            var safeName = string.Concat(report.TestedProfileName.Split(Path.GetInvalidFileNameChars()))
                                 .Replace(" ", "_");
            // The file name has one-second resolution and WriteAllText replaces an existing file,
            // so two saves of the same profile within one second leave only the second report.
            var filePath = Path.Combine(desktopPath, $"Reporte_RecoilTester_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            return filePath;
        }

        /// <summary>
        /// Runs the app scan and then the driver scan, one after the other, and prints only counts
        /// and short samples of each.
        /// </summary>
        private static async Task RunLiveDebloatAndDriverAuditAsync()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("  [1/2] Escaneando Bloatware real instalado en este Windows...");
            Console.ResetColor();
            var procRunner = new Services.SystemProcessRunner();
            var sysUtils = new Services.SystemUtilities(null!);
            // The process runner and system utilities are shared between the bloatware service and
            // the driver service created below.
            var debloatService = new Services.BloatwareManagerService(procRunner, sysUtils);
            var apps = await debloatService.ScanInstalledAppsAsync();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"   -> Aplicaciones/Características detectadas en el sistema: {apps.Count}");
            Console.ResetColor();

            foreach (var app in apps.Take(15))
            {
                Console.WriteLine($"      • {app.Name} [{app.Publisher}] -> ID: {app.FullPackageName}");
            }
            // Only the first 15 apps are listed; for 40 apps the line reads "... y 25 más."
            if (apps.Count > 15) Console.WriteLine($"      ... y {apps.Count - 15} más.");

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n  [2/2] Escaneando Dispositivos y Drivers PnP reales (AutoDriver)...");
            Console.ResetColor();
            var driverService = new Services.DriverManagerService(procRunner, null!);
            var drivers = await driverService.ScanDevicesAndDriversAsync();
            // The list returned by the update check replaces the scanned list, so the counts below
            // use that result.
            drivers = await driverService.CheckDriverUpdatesAsync(drivers);

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"   -> Dispositivos PnP auditados : {drivers.Count}");
            Console.WriteLine($"   -> Sin driver / Con error     : {drivers.Count(d => d.IsMissingDriver)}");
            Console.WriteLine($"   -> Con actualización WHQL     : {drivers.Count(d => d.CanUpdate)}");
            Console.ResetColor();

            // At most 12 devices are printed, and unlike the app list there is no line for the
            // remainder.
            foreach (var d in drivers.Take(12))
            {
                Console.WriteLine($"      • [{d.DeviceCategory}] {d.DeviceName} — v{d.CurrentDriverVersion} ({d.CurrentDriverDate}) [{d.StatusBadge}]");
            }
        }

        public static int RunAndPrintMatrixSimulation()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("  Ejecutando Simulador Matricial Multi-Windows (216 Escenarios = 23,112 Evaluaciones)...");
            Console.ResetColor();

            // The results are grouped by OS name plus edition, in the order the simulation
            // produced them, so each group holds that OS template's 24 scenarios.
            var results = RunMatrixSimulation();
            int passedCount = results.Count(r => r.Passed);
            int failedCount = results.Count - passedCount;

            foreach (var grp in results.GroupBy(r => r.OsName + " [" + r.Edition + "]"))
            {
                bool allPassed = grp.All(g => g.Passed);
                Console.ForegroundColor = allPassed ? ConsoleColor.Green : ConsoleColor.Red;
                // The minimum and maximum enabled counts show how widely the number of active
                // tweaks varies across hardware and profiles for one OS.
                var minActive = grp.Min(g => g.EnabledCount);
                var maxActive = grp.Max(g => g.EnabledCount);
                Console.WriteLine($"   {(allPassed ? "✅" : "❌")} {grp.Key,-56} | {grp.Count()} escenarios | Tweaks activos: {minActive} a {maxActive}");
                Console.ResetColor();

                foreach (var failed in grp.Where(g => !g.Passed))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"      -> FALLO en [{failed.HardwareDescription}] Perfil [{failed.ProfileName}]:");
                    foreach (var v in failed.Violations)
                    {
                        Console.WriteLine($"         * {v}");
                    }
                    Console.ResetColor();
                }
            }

            Console.WriteLine("------------------------------------------------------------------------------------");
            // The method returns 1 when any scenario fails, which RunCliAsync passes on as the
            // exit code in matrix mode.
            if (failedCount == 0)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"  ✅ MATRIZ PERFECTA: {passedCount}/{results.Count} escenarios superados (23,112 evaluaciones con 0 fallos).");
                Console.ResetColor();
                return 0;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"  ❌ SE ENCONTRARON FALLOS EN {failedCount} ESCENARIOS DE {results.Count}.");
                Console.ResetColor();
                return 1;
            }
        }
    }
}
