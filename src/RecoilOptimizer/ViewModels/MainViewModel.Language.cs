/*
 * Switches every piece of user-facing text in the main view model between Spanish and English.
 * SetLanguage first records and persists the chosen code, then picks one of two branches that
 * assign fixed strings to each label property. It then resets status messages that still show an
 * idle or default text, and passes the same code to tweaks, profiles, driver devices, the watchdog
 * agent and the latency diagnostic service. It ends by refreshing the derived displays and logging
 * the switch. Only the exact string "ES" selects Spanish; any other value, including "es" or null,
 * gives English text.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Agents;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Makes lang the active interface language and rewrites all localized view-model state to
    /// match. The value is stored as given, but only an exact, case-sensitive "ES" selects Spanish
    /// text. For example, "ES" gives "IDIOMA: ES", while "EN", "es" or "FR" all give "LANGUAGE:
    /// EN".
    /// </summary>
    public void SetLanguage(string lang)
    {
        // Set before anything else so that the helper methods called later in this method see the
        // new language if they read CurrentLanguage.
        CurrentLanguage = lang;
        // Persisted before any UI text changes. Failures are swallowed inside
        // SaveLanguagePreference, so a registry error never stops the switch.
        SaveLanguagePreference(lang);
        // The comparison is ordinal and case-sensitive, so only exactly "ES" counts as Spanish.
        // Every other input falls through to the English branch below.
        bool isEs = lang == "ES";

        // The switcher caption shows the language the interface is now in, not the one it will
        // switch to next.
        LanguageSwitcherText = isEs ? "IDIOMA: ES" : "LANGUAGE: EN";

        UpdateFormFactorBadge();

        // Each tweak localizes its own name and description; this loop only passes the code on.
        foreach (var tweak in GetAllTweaks())
        {
            tweak.ApplyLanguage(lang);
        }

        // Profiles get the same language code as the tweaks, so preset entries match the rest of
        // the UI.
        foreach (var prof in AvailableProfiles)
        {
            prof.ApplyLanguage(lang);
        }

        // Both branches must assign the same set of properties. A property set in only one branch
        // would keep the other language's text after a switch, because nothing else resets it.
        if (isEs)
        {
            AppSubtitleText = "Suite de Baja Latencia y Optimizaciones de Kernel";
            KernelEngineStatusText = "SERVICIOS KERNEL EN VIVO: ONLINE";
            KernelServicesTitle = "SERVICIOS KERNEL EN VIVO";
            // The service count is fixed text, not computed from the services actually running.
            KernelServicesSubtitle = "4 ACTIVOS";
            SearchPlaceholderText = "Buscar tweak, latencia, red, GPU... (Ctrl+F)";
            ScanButtonText = "Escanear";
            // This caption, like the rollback and snapshot texts below it, is the same English
            // string in both branches.
            RestoreDefaultsButtonText = "RESTORE DEFAULTS";
            OneClickRollbackText = "🛡️ 1-CLICK ROLLBACK";
            ExportStandaloneBackupButtonText = "📦 RESPALDO PORTÁTIL .REG";
            ExportTechnicalReportButtonText = "📄 REPORTE HTML";
            AtomicSnapshotText = "● ATOMIC SNAPSHOT PROTECTED";
            CreateRestorePointText = "CREAR PUNTO DE RESTAURACIÓN";
            CommitButtonText = "APLICAR CAMBIOS →";
            ConsoleLogsButtonText = "Registro de Consola ▾";
            AppliedLabelText = "APLICADOS ";
            ReadyMessageText = "Listo para aplicar cambios";
            HealthScoreLabelText = "SALUD:";
            PreFlightTitleText = "⚡ REVISIÓN PRE-VUELO ANTES DE APLICAR";
            PreFlightSubtitleText = "Verifica los cambios que se inyectarán en el sistema";
            PreFlightSelectedTweaksLabel = "Optimizaciones Seleccionadas:";
            PreFlightBackupProtectedLabel = "Respaldo Atómico .reg:";
            PreFlightBackupProtectedDesc = "Se creará una copia de seguridad antes de cualquier modificación.";
            PreFlightRestorePointLabel = "Punto de Restauración:";
            PreFlightRestorePointDesc = "Punto de restauración de Windows (VSS) protegido.";
            PreFlightHardwareAuditLabel = "Hardware Auditado:";
            PreFlightCancelButtonText = "✕ CANCELAR";
            PreFlightConfirmButtonText = "APLICAR AHORA →";
            RestartDialogTitleText = "🚀 OPTIMIZACIÓN APLICADA CON ÉXITO";
            RestartDialogMessageText = "Se han aplicado exitosamente las optimizaciones. Para que los cambios de kernel (Modo MSI, temporizadores BCD y enrutamiento de red) tomen efecto completo en Windows, se recomienda reiniciar el equipo.";
            RestartDialogNowButtonText = "⚡ REINICIAR AHORA";
            RestartDialogLaterButtonText = "REINICIAR MÁS TARDE";
            ProfileOfficeButtonText = "Oficina";
            ProfileBalancedButtonText = "Equilibrado";
            ProfileGamingButtonText = "Gaming Extremo";
            ApplyActiveProfileButtonText = "⚡ Aplicar Perfil";
            PresetsPopupTitle = "PERFILES DE OPTIMIZACIÓN";
            PresetsPopupSubtitle = "Selecciona el modo preconfigurado adaptado a tu flujo de trabajo";
            // The mode count is literal text. Adding or removing a preset card does not update it.
            PresetsHeaderBadge = "3 MODOS DISPONIBLES";
            PresetOfficeTitle = "Oficina & Productividad";
            PresetOfficeBadge = "100% ESTABLE & SEGURO";
            PresetOfficeDesc = "Impresión (Spooler), Bluetooth, audio y búsqueda 100% activos. Elimina telemetría sin overclock ni consumo de batería en laptops.";
            PresetBalancedTitle = "Equilibrado / Diario";
            PresetBalancedBadge = "USO DIARIO ÓPTIMO";
            PresetBalancedDesc = "Elimina telemetría y acelera respuesta general para uso diario sin tocar mitigaciones CPU ni límites térmicos.";
            PresetGamingTitle = "Gaming Extremo & Latencia Mínima";
            PresetGamingBadge = "LATENCIA MÍNIMA";
            PresetGamingDesc = "Temporizador 0.500ms, ISLC, MMCSS High, MSI Mode, núcleos sin aparcar, TCP_NODELAY y bypass Nagle.";
            PresetLoadButtonText = "Cargar Perfil";
            WatchdogChipTitle = "⚡ TEMPORIZADOR: ";
            // The timer value shown on the chip is a fixed string, not read from the current timer
            // resolution.
            WatchdogChipValue = "0.500ms BLOQUEADO";
            GovernorChipTitle = "🎮 DETECCIÓN DE JUEGOS: ";
            GovernorChipValue = "ACTIVA";
            TopologyChipTitle = "🧩 TOPOLOGÍA HARDWARE: ";
            TopologyChipValue = "VERIFICADA";
            GuardianChipTitle = "🛡️ RESPALDO ATÓMICO: ";
            GuardianChipValue = "PROTEGIDO";
            KernelSyncText = "SINCRONIZACIÓN KERNEL: ";
            KernelSyncLockText = "0.5ms BLOQUEADO";
            // When KernelJitterMicroseconds is zero or negative, 12 is passed instead. For
            // example, a reading of 0 formats as 12 and a reading of 35 formats as 35. The
            // language argument is hard-coded to match this branch.
            KernelJitterStatus = LatencyWatchdogAgent.FormatJitterStatus(KernelJitterMicroseconds > 0 ? KernelJitterMicroseconds : 12, "ES");
            CpuActivityTitle = "USO CPU";
            MemoryLoadTitle = "USO RAM";
            OperatingSystemTitle = "SISTEMA OPERATIVO";
            PowerProfileTitle = "PLAN DE ENERGÍA";
            PowerProfileStatus = "ACTIVO";
            PowerPlanDetails = "Desaparcar núcleos DPC • Perfil CA";
            KernelResolutionTitle = "RESOLUCIÓN KERNEL";
            TimerResolutionText = "0.500ms Resolución Fijada";
            TimerResolutionDetail = "NtSetTimerResolution: Constante";
            CategoryViewsHeader = "VISTAS POR CATEGORÍA";
            // Sidebar tab captions 0 to 7 line up with the Tab0 to Tab7 category module, title and
            // description texts assigned further down.
            SidebarTab0Text = "Sistema y Privacidad";
            SidebarTab1Text = "Hardware y DPC";
            SidebarTab2Text = "Arquitectura de RAM";
            SidebarTab3Text = "Juegos y Baja Latencia";
            SidebarTab4Text = "Energía y Rendimiento";
            SidebarTab5Text = "Drivers por ID";
            SidebarTab6Text = "Personalización & Shell";
            SidebarTab7Text = "Apps de Windows";
            // Sub-tab captions for the system and hardware sections. The vendor names in the AMD
            // and Intel entries are the same in both languages.
            SubTabTelemetry = "Telemetría";
            SubTabSystemServices = "Servicios del Sistema";
            SubTabCleanup = "Limpieza de Disco";
            SubTabShell = "Ergonomía y Shell";
            SubTabAmdRyzen = "AMD Ryzen";
            SubTabIntelCore = "Intel Core";
            SubTabNvidiaGpu = "GPU NVIDIA";
            SubTabGeneralCpu = "CPU General";
            SidebarGuardianTitle = "ROLLBACK LISTO";
            SidebarGuardianBadge = "Pre-Flight OK";
            SidebarGuardianHeading = "Auto-Snapshot .reg";
            SidebarGuardianDesc = "Respaldo atómico de claves antes de cada aplicación.";
            // Each tab has three strings: a module tag, a heading and a one-line description,
            // assigned together per tab index.
            Tab0CategoryModule = "MÓDULO / PRIVACIDAD Y TELEMETRÍA";
            Tab0CategoryTitle = "Control del Sistema y Telemetría";
            Tab0CategoryDesc = "Elimina analíticas en segundo plano, diagnósticos superfluos y telemetría.";
            Tab1CategoryModule = "MÓDULO / HARDWARE Y LATENCIA DPC";
            Tab1CategoryTitle = "Optimización de Hardware y Latencia DPC";
            Tab1CategoryDesc = "Afinidad de núcleos CPU, enrutamiento de interrupciones MSI y políticas de hilos.";
            Tab2CategoryModule = "MÓDULO / ARQUITECTURA DE RAM";
            Tab2CategoryTitle = "Arquitectura de Memoria y Caché";
            Tab2CategoryDesc = "Perfiles de LargeSystemCache adaptados a capacidad, PagedPool y fijación en RAM.";
            Tab3CategoryModule = "MÓDULO / JUEGOS Y BAJA LATENCIA";
            Tab3CategoryTitle = "Motor de Respuesta en Juegos y Baja Latencia";
            Tab3CategoryDesc = "DirectDraw queue, MMCSS audio scheduling, Fullscreen Exclusive (FSE) y BCD timers.";
            Tab4CategoryModule = "MÓDULO / PLANES DE ENERGÍA";
            Tab4CategoryTitle = "Planes de Energía de Ultra Baja Latencia";
            Tab4CategoryDesc = "Importación de planes RekOS Extreme y deshabilitación de estrangulamiento térmico.";
            Tab5CategoryModule = "MÓDULO / CONTROLADORES Y BUS PLUG & PLAY";
            Tab5CategoryTitle = "Controladores Oficiales por Hardware ID";
            Tab5CategoryDesc = "Auditoría de identificadores PNP, detección de errores (Código 28) y descarga oficial WHQL.";
            Tab6CategoryModule = "MÓDULO / PERSONALIZACIÓN Y ERGONOMÍA";
            Tab6CategoryTitle = "Ergonomía, Shell y Barra de Tareas";
            Tab6CategoryDesc = "Ajustes del sistema sin procesos residentes: menú clásico, terminar tarea, extensiones visibles y sin retrasos.";
            Tab7CategoryModule = "MÓDULO / APLICACIONES NATIVAS Y BLOATWARE";
            Tab7CategoryTitle = "Desinstalador de Bloatware de Windows";
            Tab7CategoryDesc = "Detección dinámica en tiempo real y desinstalación profunda de paquetes AppX/MSIX preinstalados.";
            // Captions for the bloatware scanner and list. The package prefix keeps its trailing
            // space because it is placed directly before a package name.
            BloatwareScanButtonText = "Escanear Apps";
            BloatwareSelectSafeButtonText = "Seleccionar Seguras";
            BloatwareDeselectAllButtonText = "Deseleccionar";
            BloatwareUninstallButtonText = "Desinstalar Seleccionadas";
            BloatwareSearchPlaceholder = "Filtrar app, categoría o paquete...";
            BloatwareDetectedAppsLabel = "APPS DETECTADAS";
            BloatwareSelectedAppsLabel = "SELECCIONADAS";
            BloatwareSingleUninstallText = "🗑️ Desinstalar";
            BloatwareProtectedBadgeText = "🔒 Protegido";
            BloatwarePackagePrefix = "PAQUETE: ";
            // Headings for the driver scanner counters and search box.
            ScanDriversButtonText = "⚡ ESCANEAR CONTROLADORES";
            UpdateAllDriversButtonText = "📥 INSTALAR FALTANTES WHQL";
            TotalDevicesLabelText = "DISPOSITIVOS DETECTADOS";
            MissingDriversLabelText = "DRIVERS FALTANTES (CÓDIGO 28)";
            AvailableUpdatesLabelText = "ACTUALIZACIONES WHQL";
            DisabledDriversLabelText = "DRIVERS DESACTIVADOS";
            DriverSearchPlaceholderText = "Filtrar por dispositivo, proveedor o Hardware ID (VEN/DEV)...";
            // Category filter captions for the driver list, followed by the recommendation labels.
            CatAllText = "Todos";
            CatGpuText = "GPU / Gráficos";
            CatNetworkText = "Red / WiFi";
            CatAudioText = "Audio";
            CatStorageText = "Almacenamiento";
            CatSystemText = "Chipset / Sistema";
            CatDisabledText = "⛔ Desactivados";
            CatRecommendedDisableText = "⚡ Recomendados Desactivar";
            RecommendedDisableLabelText = "RECOMENDADOS DESACTIVAR";
            DriverRecommendationHeader = "💡 RECOMENDACIÓN:";
            SmartTuneButtonText = "⚡ AUTO-OPTIMIZAR";
            // Labels for the DPC latency monitor and the before/after benchmark panel.
            DpcBenchmarkButtonText = "⚡ BENCHMARK DPC";
            DpcMonitorHeadingText = "MONITOR DE LATENCIA DPC E ISR EN TIEMPO REAL";
            DpcMonitorSubtitleText = "Detección de interrupciones kernel y fluctuación de controladores en microsegundos (µs)";
            CurrentLatencyLabelText = "LATENCIA DPC ACTUAL";
            PeakLatencyLabelText = "PICO MÁXIMO";
            DriverImpactLabelText = "DRIVER CON MAYOR IMPACTO";
            BenchmarkBeforeAfterTitleText = "BENCHMARK ANTES / DESPUÉS";
            ResetPeakButtonText = "↺ RESET";
            BaselineLabelText = "ANTES (LÍNEA BASE):";
            OptimizedLabelText = "DESPUÉS (ACTUAL):";
            ReductionLabelText = "REDUCCIÓN:";

            // Update localized default states on language switch if they still hold a default text
            if (string.IsNullOrEmpty(DriverScanStatusText) || DriverScanStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || DriverScanStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                DriverScanStatusText = "Listo para escanear controladores por Hardware ID";

            // Like the driver scan check above it, this replaces the text only when it is empty or
            // begins with either language's idle prefix, compared case-insensitively. A result
            // such as "Scan complete" is kept as it is. Any message that happens to start with
            // "Ready" or "Listo" is treated as idle and overwritten.
            if (string.IsNullOrEmpty(SystemRepairStatusText) || SystemRepairStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || SystemRepairStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                SystemRepairStatusText = "Listo para escanear integridad del sistema";

            // Same idle-text check as above, applied to the network repair status.
            if (string.IsNullOrEmpty(NetworkRepairStatusText) || NetworkRepairStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || NetworkRepairStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                NetworkRepairStatusText = "Listo para sanear red y sockets TCP/IP";

            // Same idle-text check, applied to the Xbox repair status.
            if (string.IsNullOrEmpty(XboxRepairStatusText) || XboxRepairStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || XboxRepairStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                XboxRepairStatusText = "Listo para reparar Xbox Live y Minecraft Bedrock";

            // Uses the "Calculating"/"Calculando" prefixes instead of "Ready"/"Listo". A
            // bottleneck summary that has already been computed survives the switch, while the
            // placeholder is translated.
            if (string.IsNullOrEmpty(OptimizationBottlenecksText) || OptimizationBottlenecksText.StartsWith("Calculating", StringComparison.OrdinalIgnoreCase) || OptimizationBottlenecksText.StartsWith("Calculando", StringComparison.OrdinalIgnoreCase))
                OptimizationBottlenecksText = "Calculando cuellos de botella...";
        }
        else
        {
            // English branch: assigns the same properties as the Spanish branch, in the same
            // order, so the two lists can be compared line by line.
            AppSubtitleText = "Low-Latency Kernel & System Optimization Suite";
            KernelEngineStatusText = "LIVE KERNEL SERVICES: ONLINE";
            KernelServicesTitle = "LIVE KERNEL SERVICES";
            // Fixed count text, mirroring the Spanish "4 ACTIVOS".
            KernelServicesSubtitle = "4 ONLINE";
            SearchPlaceholderText = "Search tweak, latency, network, GPU... (Ctrl+F)";
            ScanButtonText = "Scan";
            RestoreDefaultsButtonText = "RESTORE DEFAULTS";
            OneClickRollbackText = "🛡️ 1-CLICK ROLLBACK";
            ExportStandaloneBackupButtonText = "📦 PORTABLE .REG BACKUP";
            ExportTechnicalReportButtonText = "📄 HTML REPORT";
            AtomicSnapshotText = "● ATOMIC SNAPSHOT PROTECTED";
            CreateRestorePointText = "CREATE RESTORE POINT";
            CommitButtonText = "COMMIT EXECUTION →";
            ConsoleLogsButtonText = "Console Logs ▾";
            AppliedLabelText = "APPLIED ";
            ReadyMessageText = "Ready to commit changes";
            HealthScoreLabelText = "HEALTH:";
            PreFlightTitleText = "⚡ PRE-FLIGHT COMMIT REVIEW";
            PreFlightSubtitleText = "Review system modifications before injecting into Windows";
            PreFlightSelectedTweaksLabel = "Selected Optimizations:";
            PreFlightBackupProtectedLabel = "Atomic .reg Snapshot:";
            PreFlightBackupProtectedDesc = "A full registry rollback backup will be taken before any changes.";
            PreFlightRestorePointLabel = "System Restore Point:";
            PreFlightRestorePointDesc = "Windows VSS shadow copy restore point protected.";
            PreFlightHardwareAuditLabel = "Audited Hardware:";
            PreFlightCancelButtonText = "✕ CANCEL";
            PreFlightConfirmButtonText = "APPLY NOW →";
            RestartDialogTitleText = "🚀 OPTIMIZATION APPLIED SUCCESSFULLY";
            RestartDialogMessageText = "Optimizations have been applied successfully and registry snapshot created. To ensure kernel changes (MSI Mode, BCD timers, and thread policies) take full effect in Windows, a system reboot is recommended.";
            RestartDialogNowButtonText = "⚡ REBOOT NOW";
            RestartDialogLaterButtonText = "REBOOT LATER";
            ProfileOfficeButtonText = "Office";
            ProfileBalancedButtonText = "Balanced";
            ProfileGamingButtonText = "Extreme Gaming";
            ApplyActiveProfileButtonText = "⚡ Apply Profile";
            PresetsPopupTitle = "OPTIMIZATION PROFILES";
            PresetsPopupSubtitle = "Select a preconfigured profile adapted to your specific workflow";
            PresetsHeaderBadge = "3 MODES AVAILABLE";
            PresetOfficeTitle = "Office & Productivity";
            PresetOfficeBadge = "100% SAFE & STABLE";
            PresetOfficeDesc = "Printing (Spooler), Bluetooth, audio and Windows Search 100% active. Strips telemetry without overclock or laptop battery drain.";
            PresetBalancedTitle = "Balanced / Daily Driver";
            PresetBalancedBadge = "OPTIMAL DAILY USE";
            PresetBalancedDesc = "Strips telemetry and accelerates general responsiveness for daily use without altering CPU mitigations or thermal limits.";
            PresetGamingTitle = "Extreme Gaming & Minimal Latency";
            PresetGamingBadge = "MINIMAL LATENCY";
            PresetGamingDesc = "0.500ms timer lock, ISLC, MMCSS High, MSI Mode, unparked cores, TCP_NODELAY, and Nagle bypass.";
            PresetLoadButtonText = "Load Profile";
            WatchdogChipTitle = "⚡ TIMER: ";
            WatchdogChipValue = "0.500ms LOCKED";
            GovernorChipTitle = "🎮 GAME DETECTION: ";
            GovernorChipValue = "READY";
            TopologyChipTitle = "🧩 TOPOLOGY SENTINEL: ";
            TopologyChipValue = "OK";
            GuardianChipTitle = "🛡️ ATOMIC ROLLBACK: ";
            GuardianChipValue = "READY";
            KernelSyncText = "KERNEL SYNC: ";
            KernelSyncLockText = "0.5ms LOCK";
            // Same fallback to 12 as the Spanish branch when the jitter reading is zero or
            // negative, formatted with "EN".
            KernelJitterStatus = LatencyWatchdogAgent.FormatJitterStatus(KernelJitterMicroseconds > 0 ? KernelJitterMicroseconds : 12, "EN");
            CpuActivityTitle = "CPU USAGE";
            MemoryLoadTitle = "RAM USAGE";
            OperatingSystemTitle = "OPERATING SYSTEM";
            PowerProfileTitle = "POWER PROFILE";
            PowerProfileStatus = "ACTIVE";
            PowerPlanDetails = "DPC Core Unparked • AC Profile";
            KernelResolutionTitle = "KERNEL RESOLUTION";
            TimerResolutionText = "0.500 ms Locked Resolution";
            TimerResolutionDetail = "NtSetTimerResolution: Constant";
            CategoryViewsHeader = "CATEGORY VIEWS";
            // English sidebar captions for tab indices 0 to 7, matching the Tab0 to Tab7 texts
            // below.
            SidebarTab0Text = "System & Privacy";
            SidebarTab1Text = "Hardware & DPC";
            SidebarTab2Text = "RAM Architecture";
            SidebarTab3Text = "Low Latency Gaming";
            SidebarTab4Text = "Power & Energy";
            SidebarTab5Text = "Drivers & Hardware ID";
            SidebarTab6Text = "Shell & Customization";
            SidebarTab7Text = "Windows Bloatware";
            SubTabTelemetry = "Telemetry";
            SubTabSystemServices = "System Services";
            SubTabCleanup = "Cleanup";
            SubTabShell = "Shell & Ergonomics";
            SubTabAmdRyzen = "AMD Ryzen";
            SubTabIntelCore = "Intel Core";
            SubTabNvidiaGpu = "NVIDIA GPU";
            SubTabGeneralCpu = "General CPU";
            SidebarGuardianTitle = "ROLLBACK READY";
            SidebarGuardianBadge = "Pre-Flight OK";
            SidebarGuardianHeading = "Auto-Snapshot .reg";
            SidebarGuardianDesc = "Atomic registry snapshot before each commit.";
            Tab0CategoryModule = "MODULE / PRIVACY & TELEMETRY";
            Tab0CategoryTitle = "System Tuning & Telemetry Controls";
            Tab0CategoryDesc = "Eliminates background analytics, superfluous diagnostics and bloatware services.";
            Tab1CategoryModule = "MODULE / HARDWARE & DPC";
            Tab1CategoryTitle = "Hardware & DPC Latency Optimization";
            Tab1CategoryDesc = "CPU core affinity, MSI interrupt routing, and thread scheduling policies.";
            Tab2CategoryModule = "MODULE / RAM ARCHITECTURE";
            Tab2CategoryTitle = "Memory Architecture & Cache Allocation";
            Tab2CategoryDesc = "Capacity-tailored LargeSystemCache, PagedPool, and physical RAM lock profiles.";
            Tab3CategoryModule = "MODULE / LOW LATENCY GAMING";
            Tab3CategoryTitle = "Gaming & Input Response Engine";
            Tab3CategoryDesc = "DirectDraw queue, MMCSS audio scheduling, Fullscreen Exclusive (FSE) and BCD timers.";
            Tab4CategoryModule = "MODULE / ENERGY & POWER PLANS";
            Tab4CategoryTitle = "Ultra-Low Latency Power Schemes";
            Tab4CategoryDesc = "High-performance energy plan imports and powercfg throttle disabling.";
            Tab5CategoryModule = "MODULE / DRIVERS & PLUG AND PLAY BUS";
            Tab5CategoryTitle = "Official Hardware ID Driver Updater";
            Tab5CategoryDesc = "Plug and Play PNP audit, error detection (Code 28) and certified WHQL deployment.";
            Tab6CategoryModule = "MODULE / WINDOWS SHELL & UX";
            Tab6CategoryTitle = "Ergonomics, Shell & Taskbar Tuning";
            Tab6CategoryDesc = "Persistent OS adjustments without background memory: classic menu, taskbar end task, visible extensions and zero menu lag.";
            Tab7CategoryModule = "MODULE / NATIVE APPS & BLOATWARE";
            Tab7CategoryTitle = "Windows Bloatware Uninstaller";
            Tab7CategoryDesc = "Real-time dynamic detection and deep uninstallation of preinstalled AppX/MSIX packages.";
            BloatwareScanButtonText = "Scan Apps";
            BloatwareSelectSafeButtonText = "Select Safe";
            BloatwareDeselectAllButtonText = "Deselect All";
            BloatwareUninstallButtonText = "Uninstall Selected";
            BloatwareSearchPlaceholder = "Filter app, category or package...";
            BloatwareDetectedAppsLabel = "DETECTED APPS";
            BloatwareSelectedAppsLabel = "SELECTED";
            BloatwareSingleUninstallText = "🗑️ Uninstall";
            BloatwareProtectedBadgeText = "🔒 Protected";
            BloatwarePackagePrefix = "PACKAGE: ";
            ScanDriversButtonText = "⚡ SCAN DRIVERS";
            UpdateAllDriversButtonText = "📥 INSTALL MISSING WHQL";
            TotalDevicesLabelText = "DEVICES DETECTED";
            MissingDriversLabelText = "MISSING DRIVERS (CODE 28)";
            AvailableUpdatesLabelText = "WHQL UPDATES READY";
            DisabledDriversLabelText = "DISABLED DRIVERS";
            DriverSearchPlaceholderText = "Filter by device, vendor or Hardware ID (VEN/DEV)...";
            CatAllText = "All";
            CatGpuText = "GPU / Graphics";
            CatNetworkText = "Network / WiFi";
            CatAudioText = "Audio";
            CatStorageText = "Storage";
            CatSystemText = "Chipset / System";
            CatDisabledText = "⛔ Disabled";
            CatRecommendedDisableText = "⚡ Recommended Disable";
            RecommendedDisableLabelText = "RECOMMENDED DISABLE";
            DriverRecommendationHeader = "💡 RECOMMENDATION:";
            SmartTuneButtonText = "⚡ SMART TUNE";
            DpcBenchmarkButtonText = "⚡ DPC BENCHMARK";
            DpcMonitorHeadingText = "REAL-TIME DPC & ISR INTERRUPT MONITOR";
            DpcMonitorSubtitleText = "Kernel interrupt latency and driver dispatch jitter in microseconds (µs)";
            CurrentLatencyLabelText = "CURRENT DPC LATENCY";
            PeakLatencyLabelText = "PEAK LATENCY";
            DriverImpactLabelText = "HIGHEST LATENCY DRIVER";
            BenchmarkBeforeAfterTitleText = "BEFORE / AFTER BENCHMARK";
            ResetPeakButtonText = "↺ RESET";
            BaselineLabelText = "BASELINE (BEFORE):";
            OptimizedLabelText = "OPTIMIZED (AFTER):";
            ReductionLabelText = "REDUCTION:";

            // Update localized default states on language switch if they still hold a default text
            if (string.IsNullOrEmpty(DriverScanStatusText) || DriverScanStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || DriverScanStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                DriverScanStatusText = "Ready to scan hardware devices by Hardware ID";

            // Same idle-text check as the Spanish branch: the text is replaced only when it is
            // empty or starts with "Ready" or "Listo". An in-progress or result message is left
            // untouched.
            if (string.IsNullOrEmpty(SystemRepairStatusText) || SystemRepairStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || SystemRepairStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                SystemRepairStatusText = "Ready to scan system file integrity";

            // Same idle-text check, applied to the network repair status.
            if (string.IsNullOrEmpty(NetworkRepairStatusText) || NetworkRepairStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || NetworkRepairStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                NetworkRepairStatusText = "Ready to flush network and TCP/IP stack";

            // Same idle-text check, applied to the Xbox repair status.
            if (string.IsNullOrEmpty(XboxRepairStatusText) || XboxRepairStatusText.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) || XboxRepairStatusText.StartsWith("Listo", StringComparison.OrdinalIgnoreCase))
                XboxRepairStatusText = "Ready to repair Xbox Live services and Teredo";

            // Resets the bottleneck placeholder only while it still shows the
            // "Calculating"/"Calculando" text.
            if (string.IsNullOrEmpty(OptimizationBottlenecksText) || OptimizationBottlenecksText.StartsWith("Calculating", StringComparison.OrdinalIgnoreCase) || OptimizationBottlenecksText.StartsWith("Calculando", StringComparison.OrdinalIgnoreCase))
                OptimizationBottlenecksText = "Calculating system bottlenecks...";
        }

        // Runs after both branches, so anything these two calls build from the label properties
        // uses the new language.
        UpdateMultiAgentBusStatus();
        // Re-evaluates compatibility after the labels have switched, before the tweak models are
        // updated again below.
        EvaluateHardwareCompatibility();

        // --- Update tweak models ---
        foreach (var tweak in GetAllTweaks())
        {
            // Runs after the compatibility evaluation above, so the language applied here is the
            // last one each tweak receives during this call.
            tweak.ApplyLanguage(lang);
        }

        // --- Localize driver device models ---
        foreach (var d in _allDriverDevices)
        {
            // Driver devices are held in _allDriverDevices, not in a filtered view. Every scanned
            // device is therefore relabeled, including ones hidden by the current category filter.
            d.ApplyLanguage(lang);
        }

        // --- Update watchdog agent and latency diagnostics ---
        if (WatchdogAgent != null)
        {
            // The agent receives the same raw code; a null agent is skipped.
            WatchdogAgent.CurrentLanguage = lang;
        }
        
        // The null-conditional call skips the update when no diagnostic service exists.
        _latencyDiagnosticService?.SetLanguage(lang);
        
        if (_latencyDiagnosticService != null)
        {
            // Copies the service's status after its SetLanguage call, so the bound property shows
            // whatever text that call left behind.
            LatencyStatus = _latencyDiagnosticService.LatencyStatus;
        }

        // --- Update default bloatware placeholder message ---
        if (BloatwareStatusMessage.Contains("Presiona 'Escanear Apps'") || BloatwareStatusMessage.Contains("Press 'Scan Apps'"))
        {
            // Replaced only while the message still holds the idle prompt in either language; the
            // checks are ordinal and case-sensitive. A scan result or uninstall summary stays
            // unchanged across a switch.
            BloatwareStatusMessage = isEs ? "Presiona 'Escanear Apps' para detectar el bloatware instalado en este Windows." : "Press 'Scan Apps' to detect installed bloatware on this Windows.";
        }
        
        // Profile UI state and the optimization score are refreshed last, after all label text and
        // models have switched.
        UpdateProfileUiState();
        UpdateOptimizationScore(null);

        // The log entry is written in the newly selected language.
        AddLog(isEs ? "[Idioma] Interfaz cambiada a Español." : "[Language] Interface switched to English.");
    }

    /// <summary>
    /// Writes the chosen code under the current user's hive, so each Windows user keeps their own
    /// preference. Any exception from the registry service is caught and ignored, so SetLanguage
    /// carries on with an in-memory-only switch when the write fails.
    /// </summary>
    private void SaveLanguagePreference(string lang)
    {
        try
        {
            // Stored as a plain string value named Language, exactly as passed in. An input such
            // as "es" is saved as "es", even though the UI shows it in English.
            _registryService.WriteValue(RegistryHive.CurrentUser, @"Software\RecoilOptimizer\Preferences", "Language", lang, RegistryValueKind.String);
        }
        catch { }
    }
}
