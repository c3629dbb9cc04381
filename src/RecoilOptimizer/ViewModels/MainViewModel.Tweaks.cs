using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    // Claves y GUIDs nativos de Windows usados por los tweaks de energía, GPU y red.
    private const string PowerSchemesKey = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private const string BalancedSchemeGuid = "381b4222-f694-41f0-9685-ff5bb260df2e";
    private const string HighPerformanceSchemeGuid = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";
    private const string UltimatePerformanceSchemeGuid = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    private const string RekOsSchemeGuid = "5e1c07a4-3b9d-4f62-8a3e-7d2b9c4f1e58";
    private const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";

    // ================= CATÁLOGO DE TWEAKS =================
    private void InitializeTweaks()
    {
        var lm = RegistryHive.LocalMachine;
        var cu = RegistryHive.CurrentUser;
        var dword = RegistryValueKind.DWord;
        var sz = RegistryValueKind.String;

        const string subProcessor = "54533251-82be-4824-96c1-47b60b740d00";
        const string subPciExpress = "501a4d13-42af-4429-9fd1-a8218c268e20";
        const string subUsb = "2a737441-1930-4402-8d77-b2bebba308a3";
        const string subDisk = "0012ee47-9041-4b5d-9b77-535fba8b1442";
        const string subNone = "fea3413e-7e05-4911-9a71-700331f1c294";
        const string coreParkingMinCores = "0cc5b647-c1df-4637-891a-dec35c318583";

        const string cpuCat = "CPU General", amdCat = "CPU AMD", intelCat = "CPU Intel";
        const string gpuCat = "GPU & Graphics", gpuCatEs = "GPU & Gráficos";
        const string gameCat = "Gaming & Latency", gameCatEs = "Gaming & Latencia";
        const string telCat = "Telemetry & Privacy", telCatEs = "Telemetría & Privacidad";
        const string powCat = "Power & Energy", powCatEs = "Energía & Potencia";
        const string shellCat = "Shell & Explorer", shellCatEs = "Shell & Explorador";
        const string cleanCat = "Cleanup & Maintenance", cleanCatEs = "Limpieza & Mantenimiento";

        // ---------- CPU GENERAL ----------
        GeneralCpuTweaks.Add(CreatePowerCfgTweak("cpu.processor-idle-response",
            "Processor Idle Response (Fast C-State Exit)",
            "Lowers the idle promote/demote thresholds (60/40 → 20/10) on AC power so cores leave deep idle states as soon as load appears.",
            "Respuesta de Inactividad del Procesador (Salida Rápida de C-States)",
            "Reduce los umbrales de promoción/degradación de inactividad (60/40 → 20/10) en corriente alterna para que los núcleos salgan antes de los estados de reposo profundos.",
            "Low", "AMD / Intel", "Universal: All AMD / Intel CPUs", "Universal: Todos los procesadores AMD / Intel", cpuCat, cpuCat, SupportedOsFlags.AllWindows,
            (subProcessor, "7b224883-b3cc-4d79-819f-8374152cbe7c", false, 20, 60),
            (subProcessor, "4b92d758-5a24-4851-a470-815d78aee119", false, 10, 40)));

        GeneralCpuTweaks.Add(CreatePowerCfgTweak("cpu.disable-core-parking",
            "Disable CPU Core Parking",
            "Sets 'core parking min cores' to 100% on AC power so every core stays unparked and ready for game threads.",
            "Desactivar Aparcamiento de Núcleos (Core Parking)",
            "Fija el mínimo de núcleos sin aparcar al 100% en corriente alterna para que todos los núcleos estén listos para los hilos del juego.",
            "Medium", "AMD / Intel", "Not for dual-CCD X3D or Intel hybrid CPUs", "No apto para X3D de doble CCD ni Intel híbridos", cpuCat, cpuCat, SupportedOsFlags.AllWindows,
            (subProcessor, coreParkingMinCores, false, 100, 10)));

        GeneralCpuTweaks.Add(WithId("cpu.win32-priority-separation", CreateRegTweak(
            "Foreground Thread Priority Boost (Win32PrioritySeparation)",
            "Short, variable quantums with a 3x boost for the foreground application (0x26) instead of the default (2).",
            lm, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38, dword, "Low", 2,
            "Prioridad de Hilos en Primer Plano (Win32PrioritySeparation)",
            "Quantums cortos y variables con impulso 3x para la aplicación en primer plano (0x26) en lugar del valor por defecto (2).",
            "AMD / Intel", category: cpuCat, esCategory: cpuCat)));

        // ---------- CPU AMD ----------
        AmdCpuTweaks.Add(CreatePowerCfgTweak("amd.disable-core-parking",
            "AMD Ryzen: Disable Core Parking",
            "Keeps every Ryzen core unparked on AC power (core parking min cores 100%) so CPPC preferred cores boost without unpark delay.",
            "AMD Ryzen: Desactivar Aparcamiento de Núcleos",
            "Mantiene todos los núcleos Ryzen sin aparcar en corriente alterna (mínimo 100%) para que los núcleos preferidos CPPC suban sin retardo.",
            "Medium", "AMD Ryzen", "AMD Ryzen / Threadripper (not dual-CCD X3D)", "AMD Ryzen / Threadripper (no X3D de doble CCD)", amdCat, amdCat, SupportedOsFlags.AllWindows,
            (subProcessor, coreParkingMinCores, false, 100, 10)));

        // ---------- CPU INTEL ----------
        IntelCpuTweaks.Add(CreatePowerCfgTweak("intel.thread-director-prefer-pcores",
            "Intel Thread Director: Prefer P-Cores",
            "Sets the heterogeneous (long and short) thread scheduling policies to 'prefer performant processors' so game threads land on P-Cores while Thread Director stays in control.",
            "Intel Thread Director: Preferir P-Cores",
            "Ajusta las políticas de planificación heterogénea (hilos largos y cortos) a 'preferir procesadores de rendimiento' para que los hilos del juego vayan a los P-Cores sin anular Thread Director.",
            "Low", "Intel Hybrid (P+E)", "Intel 12th-14th Gen / Core Ultra on Windows 11", "Intel 12ª-14ª Gen / Core Ultra en Windows 11", intelCat, intelCat, SupportedOsFlags.Windows11_Only,
            (subProcessor, "93b8b6dc-0698-4d1c-9ee4-0644e900c85d", false, 2, 5),
            (subProcessor, "bae08b81-2d5e-4688-ad6a-13243356654b", false, 2, 5)));

        IntelCpuTweaks.Add(CreatePowerCfgTweak("intel.disable-core-parking",
            "Intel Core: Disable Core Parking",
            "Keeps every core of non-hybrid Intel CPUs unparked on AC power (core parking min cores 100%).",
            "Intel Core: Desactivar Aparcamiento de Núcleos",
            "Mantiene sin aparcar todos los núcleos de CPUs Intel no híbridas en corriente alterna (mínimo 100%).",
            "Medium", "Intel Core", "Intel Core / Xeon without E-Cores", "Intel Core / Xeon sin E-Cores", intelCat, intelCat, SupportedOsFlags.AllWindows,
            (subProcessor, coreParkingMinCores, false, 100, 10)));

        // ---------- GPU ----------
        NvidiaGpuTweaks.Add(WithId("gpu.hags", CreateRegTweak(
            "Hardware GPU Scheduling (HAGS)",
            "Lets the GPU manage its own memory and scheduling queue (HwSchMode 2), lowering CPU overhead and render latency.",
            lm, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, dword, "Low", 1,
            "Programación de GPU Acelerada por Hardware (HAGS)",
            "Permite que la GPU gestione su propia memoria y cola de programación (HwSchMode 2), reduciendo carga de CPU y latencia de render.",
            "NVIDIA / AMD / Intel Arc", "NVIDIA Pascal+, AMD RDNA1+, Intel Arc (Windows 10 2004+)", "NVIDIA Pascal+, AMD RDNA1+, Intel Arc (Windows 10 2004+)",
            gpuCat, gpuCatEs, SupportedOsFlags.Windows10_Plus)));

        NvidiaGpuTweaks.Add(WithId("gpu.preserve-shader-cache", CreateRegTweak(
            "Preserve DirectX Shader Cache",
            "Stops Disk Cleanup / Storage Sense from deleting the DirectX Shader Cache, avoiding shader recompilation stutter after every cleanup.",
            lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\D3D Shader Cache", "Autorun", 0, dword, "Low", 1,
            "Conservar Caché de Sombreadores (Shader Cache) de DirectX",
            "Evita que el Liberador de espacio / Sensor de almacenamiento borre la caché de sombreadores de DirectX y los tirones por recompilación.",
            "All GPUs", "Universal: any GPU", "Universal: cualquier GPU", gpuCat, gpuCatEs, SupportedOsFlags.Windows10_Plus)));

        NvidiaGpuTweaks.Add(CreateActionTweak("gpu.nvidia-msi-mode",
            "NVIDIA GPU: MSI Mode (Message Signaled Interrupts)",
            "Enables MSISupported on every NVIDIA display adapter so its interrupts use MSI instead of shared line-based IRQs (lower DPC latency).",
            "GPU NVIDIA: Modo MSI (Interrupciones por Mensaje)",
            "Activa MSISupported en cada adaptador de pantalla NVIDIA para que sus interrupciones usen MSI en lugar de IRQs compartidas (menor latencia DPC).",
            "Medium", "NVIDIA", "NVIDIA GeForce / RTX", "NVIDIA GeForce / RTX", gpuCat, gpuCatEs, SupportedOsFlags.AllWindows,
            apply: () => { var keys = NvidiaMsiKeys(); return keys.Count > 0 && keys.All(k => _registryService.WriteValue(lm, k, "MSISupported", 1, dword)); },
            revert: () => NvidiaMsiKeys().All(k => RestoreOrDeleteValue(lm, k, "MSISupported")),
            check: () => { var keys = NvidiaMsiKeys(); return keys.Count > 0 && keys.All(k => _registryService.IsDwordValueSet(lm, k, "MSISupported", 1)); }));

        // ---------- GAMING & LATENCIA ----------
        GamingTweaks.Add(CreateActionTweak("gaming.amd-radeon-ulps",
            "AMD Radeon: Disable ULPS (Ultra Low Power State)",
            "Sets EnableUlps = 0 on every Radeon adapter so the GPU never drops into ULPS, avoiding wake-up stutter and black screens.",
            "AMD Radeon: Desactivar ULPS (Estado de Ultra Bajo Consumo)",
            "Fija EnableUlps = 0 en cada adaptador Radeon para que la GPU no entre en ULPS, evitando tirones al despertar y pantallas negras.",
            "Medium", "AMD Radeon", "AMD Radeon GPUs", "GPUs AMD Radeon", gameCat, gameCatEs, SupportedOsFlags.AllWindows,
            apply: () => { var keys = DisplayClassKeysWith("EnableUlps"); return keys.Count > 0 && keys.All(k => _registryService.WriteValue(lm, k, "EnableUlps", 0, dword)); },
            revert: () => DisplayClassKeysWith("EnableUlps").All(k => _registryService.RestoreValue(lm, k, "EnableUlps") || _registryService.WriteValue(lm, k, "EnableUlps", 1, dword)),
            check: () => { var keys = DisplayClassKeysWith("EnableUlps"); return keys.Count > 0 && keys.All(k => _registryService.IsDwordValueSet(lm, k, "EnableUlps", 0)); }));

        GamingTweaks.Add(WithId("gaming.disable-mpo", CreateRegTweak(
            "Disable Multi-Plane Overlay (MPO)",
            "Sets DWM OverlayTestMode = 5, removing the flicker and frame-pacing stutter MPO causes on high refresh rate monitors.",
            lm, @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5, dword, "Low", null,
            "Desactivar Multi-Plane Overlay (MPO)",
            "Fija OverlayTestMode = 5 en DWM, eliminando parpadeos y tirones de ritmo de fotogramas de MPO en monitores de alta frecuencia.",
            "≥120Hz", "High refresh rate monitors (≥120Hz)", "Monitores de alta frecuencia (≥120Hz)", gameCat, gameCatEs, SupportedOsFlags.Windows8_Plus)));

        GamingTweaks.Add(CreateActionTweak("gaming.direct-gpu-display-scheduling",
            "Win11: Direct GPU Display Scheduling (Windowed Flip Model)",
            "Turns on 'Optimizations for windowed games' (SwapEffectUpgradeEnable=1) so frames from the discrete GPU are presented with the flip model instead of an extra desktop-composition copy.",
            "Win11: Direct GPU Display Scheduling (Modelo Flip en Ventana)",
            "Activa 'Optimizaciones para juegos en ventana' (SwapEffectUpgradeEnable=1) para que los fotogramas de la GPU dedicada se presenten con el modelo flip, sin copia extra de composición.",
            "Low", "Laptop (Optimus / Enduro)", "Laptops with hybrid graphics", "Portátiles con gráficos híbridos", gameCat, gameCatEs, SupportedOsFlags.Windows11_Only,
            apply: () => _registryService.WriteValue(cu, DirectXPrefsKey, DirectXGlobalSettings, WithoutSwapEffectUpgrade() + "SwapEffectUpgradeEnable=1;", sz),
            revert: () => WithoutSwapEffectUpgrade() is { Length: > 0 } rest
                ? _registryService.WriteValue(cu, DirectXPrefsKey, DirectXGlobalSettings, rest, sz)
                : _registryService.DeleteValue(cu, DirectXPrefsKey, DirectXGlobalSettings),
            check: () => (_registryService.ReadValue(cu, DirectXPrefsKey, DirectXGlobalSettings)?.ToString() ?? string.Empty).Contains("SwapEffectUpgradeEnable=1;", StringComparison.OrdinalIgnoreCase)));

        GamingTweaks.Add(WithId("gaming.disable-game-bar-dvr", CreateRegTweak(
            "Disable Xbox Game Bar Recording (Game DVR)",
            "Turns off Game DVR background capture (GameDVR_Enabled = 0), freeing GPU encoder time and frame latency.",
            cu, @"System\GameConfigStore", "GameDVR_Enabled", 0, dword, "Low", 1,
            "Desactivar Grabación de Xbox Game Bar (Game DVR)",
            "Desactiva la captura en segundo plano de Game DVR (GameDVR_Enabled = 0), liberando el codificador de la GPU y latencia de fotogramas.",
            "Windows 10/11", "Not for dual-CCD X3D (needs Game Bar)", "No apto para X3D de doble CCD (requiere Game Bar)", gameCat, gameCatEs, SupportedOsFlags.Windows10_Plus)));

        GamingTweaks.Add(CreateActionTweak("gaming.disable-uro",
            "Disable UDP Receive Offload (URO)",
            "Runs 'netsh int udp set global uro=disabled' so UDP game packets are delivered individually instead of coalesced, lowering network jitter.",
            "Desactivar UDP Receive Offload (URO)",
            "Ejecuta 'netsh int udp set global uro=disabled' para que los paquetes UDP del juego se entreguen sin agrupar, reduciendo el jitter de red.",
            "Low", "Windows 11", "Windows 11 22H2+ (build 22621)", "Windows 11 22H2+ (build 22621)", gameCat, gameCatEs, SupportedOsFlags.Windows11_Only,
            apply: () => _processRunner.Run("netsh.exe", "int udp set global uro=disabled", 15000).ExitCode == 0,
            revert: () => _processRunner.Run("netsh.exe", "int udp set global uro=enabled", 15000).ExitCode == 0,
            check: () => _processRunner.Run("netsh.exe", "int udp show global", 15000).StandardOutput
                .Split('\n').FirstOrDefault(l => l.Contains("Receive Offload State", StringComparison.OrdinalIgnoreCase)) is string line
                && (line.Contains("disabled", StringComparison.OrdinalIgnoreCase) || line.Contains("deshabilitad", StringComparison.OrdinalIgnoreCase))));

        GamingTweaks.Add(WithId("gaming.disable-vbs-hvci", CreateRegTweak(
            "Win11: Disable VBS Memory Integrity (HVCI)",
            "Turns off hypervisor-enforced code integrity (Memory Integrity), the VBS feature that costs frame rate in games. Lowers kernel protection; takes effect after restart.",
            lm, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0, dword, "High", 1,
            "Win11: Desactivar Integridad de Memoria VBS (HVCI)",
            "Desactiva la integridad de código aplicada por hipervisor (Integridad de memoria), la función VBS que resta FPS en juegos. Reduce la protección del kernel; requiere reiniciar.",
            "Windows 11", "Windows 11 gaming PCs", "PCs gaming con Windows 11", gameCat, gameCatEs, SupportedOsFlags.Windows11_Only)));

        GamingTweaks.Add(WithId("gaming.high-polling-rate-mouse", CreateRegTweak(
            "Win11: High-Polling Rate Mouse Optimization (8000Hz)",
            "Enables raw mouse input throttling for background windows (RawMouseThrottleEnabled = 1) so 4000/8000 Hz mice do not flood background apps with input.",
            cu, @"Control Panel\Mouse", "RawMouseThrottleEnabled", 1, dword, "Low", null,
            "Win11: Optimización de Ratón de Alta Frecuencia (8000Hz)",
            "Activa la limitación de entrada bruta del ratón para ventanas en segundo plano (RawMouseThrottleEnabled = 1) para que los ratones de 4000/8000 Hz no saturen otras aplicaciones.",
            "Windows 11", "Windows 11 with 1000Hz+ mice", "Windows 11 con ratones de 1000Hz+", gameCat, gameCatEs, SupportedOsFlags.Windows11_Only)));

        GamingTweaks.Add(WithId("gaming.global-timer-resolution", CreateRegTweak(
            "Win11: Global Timer Resolution (0.500 ms Kernel Timer)",
            "Sets GlobalTimerResolutionRequests = 1 so the 0.500 ms kernel timer requested by Recoil applies system-wide again instead of per process.",
            lm, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", 1, dword, "Low", null,
            "Win11: Resolución Global del Temporizador (Kernel 0.500 ms)",
            "Fija GlobalTimerResolutionRequests = 1 para que el temporizador de kernel de 0.500 ms solicitado por Recoil vuelva a aplicarse a todo el sistema y no por proceso.",
            "Windows 11", "Windows 11", "Windows 11", gameCat, gameCatEs, SupportedOsFlags.Windows11_Only)));

        GamingTweaks.Add(CreateActionTweak("gaming.disable-dynamic-tick",
            "Disable Dynamic Tick (BCD Timer)",
            "Runs 'bcdedit /set {current} disabledynamictick yes' so the kernel clock keeps ticking at a fixed rate instead of skipping ticks when idle.",
            "Desactivar Dynamic Tick (Temporizador BCD)",
            "Ejecuta 'bcdedit /set {current} disabledynamictick yes' para que el reloj del kernel mantenga un ritmo fijo en lugar de saltarse ticks en reposo.",
            "Medium", "Windows 8/10/11", "Not with BitLocker active", "No con BitLocker activo", gameCat, gameCatEs, SupportedOsFlags.Windows8_Plus,
            apply: () => _processRunner.Run("bcdedit.exe", "/set {current} disabledynamictick yes", 15000).ExitCode == 0,
            revert: () => _processRunner.Run("bcdedit.exe", "/deletevalue {current} disabledynamictick", 15000).ExitCode == 0,
            check: () => _processRunner.Run("bcdedit.exe", "/enum {current}", 15000).StandardOutput.Split('\n')
                .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .Any(p => p.Length >= 2 && p[0].Equals("disabledynamictick", StringComparison.OrdinalIgnoreCase) && !p[1].Equals("No", StringComparison.OrdinalIgnoreCase))));

        GamingTweaks.Add(WithId("gaming.mmcss-games-priority", CreateRegTweak(
            "MMCSS Games: High CPU Priority",
            "Raises the MMCSS 'Games' task priority from 2 to 6 so game threads registered with MMCSS are scheduled first.",
            lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", 6, dword, "Low", 2,
            "MMCSS Juegos: Prioridad de CPU Alta",
            "Eleva la prioridad de la tarea MMCSS 'Games' de 2 a 6 para que los hilos de juego registrados en MMCSS se planifiquen primero.",
            category: gameCat, esCategory: gameCatEs)));

        GamingTweaks.Add(WithId("gaming.mmcss-games-category", CreateRegTweak(
            "MMCSS Games: High Scheduling Category",
            "Moves the MMCSS 'Games' task from the Medium to the High scheduling category.",
            lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", "High", sz, "Low", "Medium",
            "MMCSS Juegos: Categoría de Planificación Alta",
            "Pasa la tarea MMCSS 'Games' de la categoría de planificación Media a Alta.",
            category: gameCat, esCategory: gameCatEs)));

        GamingTweaks.Add(WithId("gaming.mmcss-audio-category", CreateRegTweak(
            "MMCSS Audio: High Scheduling Category",
            "Moves the MMCSS 'Audio' task to the High scheduling category so game audio does not crackle under CPU load.",
            lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Audio", "Scheduling Category", "High", sz, "Low", "Medium",
            "MMCSS Audio: Categoría de Planificación Alta",
            "Pasa la tarea MMCSS 'Audio' a la categoría de planificación Alta para que el audio del juego no cruja con la CPU cargada.",
            category: gameCat, esCategory: gameCatEs)));

        GamingTweaks.Add(WithId("gaming.system-responsiveness", CreateRegTweak(
            "MMCSS System Responsiveness 0% (Max Multimedia Priority)",
            "Sets SystemResponsiveness to 0 so MMCSS reserves no CPU time for background tasks while games and audio run.",
            lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 0, dword, "Low", 20,
            "MMCSS Capacidad de Respuesta del Sistema 0% (Prioridad Multimedia Máxima)",
            "Fija SystemResponsiveness en 0 para que MMCSS no reserve CPU a tareas en segundo plano mientras corren juegos y audio.",
            category: gameCat, esCategory: gameCatEs)));

        GamingTweaks.Add(WithId("gaming.fullscreen-exclusive", CreateRegTweak(
            "Fullscreen Exclusive: Disable Fullscreen Optimizations (FSE)",
            "Sets GameDVR_FSEBehaviorMode = 2 so DirectX games run in true Fullscreen Exclusive instead of borderless 'fullscreen optimizations'.",
            cu, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 2, dword, "Low", 0,
            "Pantalla Completa Exclusiva: Desactivar Optimizaciones de Pantalla Completa (FSE)",
            "Fija GameDVR_FSEBehaviorMode = 2 para que los juegos DirectX usen pantalla completa exclusiva real en lugar de las 'optimizaciones de pantalla completa'.",
            "Windows 10/11", category: gameCat, esCategory: gameCatEs, supportedOs: SupportedOsFlags.Windows10_Plus)));

        GamingTweaks.Add(CreateActionTweak("gaming.nagle-bypass",
            "Nagle Bypass (TCP_NODELAY + TcpAckFrequency)",
            "Sets TcpAckFrequency = 1 and TCPNoDelay = 1 on every TCP/IP interface so small game packets and ACKs are sent immediately.",
            "Bypass de Nagle (TCP_NODELAY + TcpAckFrequency)",
            "Fija TcpAckFrequency = 1 y TCPNoDelay = 1 en cada interfaz TCP/IP para que los paquetes pequeños del juego y los ACK se envíen al instante.",
            "Low", "Universal", "Universal: All network adapters", "Universal: Todos los adaptadores de red", gameCat, gameCatEs, SupportedOsFlags.AllWindows,
            apply: () => { var keys = TcpInterfaceKeys(); return keys.Count > 0 && keys.All(k => _registryService.WriteValue(lm, k, "TcpAckFrequency", 1, dword) & _registryService.WriteValue(lm, k, "TCPNoDelay", 1, dword)); },
            revert: () => TcpInterfaceKeys().All(k => RestoreOrDeleteValue(lm, k, "TcpAckFrequency") & RestoreOrDeleteValue(lm, k, "TCPNoDelay")),
            check: () => { var keys = TcpInterfaceKeys(); return keys.Count > 0 && keys.All(k => _registryService.IsDwordValueSet(lm, k, "TcpAckFrequency", 1) && _registryService.IsDwordValueSet(lm, k, "TCPNoDelay", 1)); }));

        GamingTweaks.Add(WithId("gaming.win7-disallow-dwm-composition", CreateRegTweak(
            "Win7: Disallow Aero Desktop Composition (DWM)",
            "Group policy 'Do not allow desktop composition': Windows 7 draws windows without the DWM compositor, removing its frame of input lag in windowed games.",
            cu, @"Software\Policies\Microsoft\Windows\DWM", "DisallowComposition", 1, dword, "Low", null,
            "Win7: No Permitir Composición de Escritorio Aero (DWM)",
            "Directiva 'No permitir composición de escritorio': Windows 7 dibuja sin el compositor DWM, eliminando su fotograma de retraso en juegos en ventana.",
            "Windows 7", "Windows 7 only", "Solo Windows 7", gameCat, gameCatEs, SupportedOsFlags.Windows7_Only)));

        GamingTweaks.Add(WithId("gaming.win8-disable-charms-hint", CreateRegTweak(
            "Win8: Disable Charms Hot Corner",
            "Stops the Charms bar from sliding in when the cursor reaches the top-right corner during windowed or borderless games.",
            cu, @"Software\Microsoft\Windows\CurrentVersion\ImmersiveShell\EdgeUI", "DisableCharmsHint", 1, dword, "Low", null,
            "Win8: Desactivar Esquina Activa de Charms",
            "Evita que la barra de Charms aparezca al llevar el cursor a la esquina superior derecha durante juegos en ventana o sin bordes.",
            "Windows 8", "Windows 8 / 8.1 only", "Solo Windows 8 / 8.1", gameCat, gameCatEs, SupportedOsFlags.Windows8_Only)));

        // ---------- TELEMETRÍA & PRIVACIDAD ----------
        TelemetryTweaks.Add(WithId("telemetry.allow-telemetry", CreateRegTweak(
            "Disable Telemetry Data Collection",
            "Group policy AllowTelemetry = 0: diagnostic data is reduced to the minimum level the edition allows.",
            lm, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0, dword, "Low", null,
            "Desactivar Recopilación de Telemetría",
            "Directiva AllowTelemetry = 0: los datos de diagnóstico se reducen al mínimo que permite la edición.",
            category: telCat, esCategory: telCatEs)));

        TelemetryTweaks.Add(WithId("telemetry.ceip", CreateRegTweak(
            "Disable Customer Experience Improvement Program (CEIP)",
            "Group policy CEIPEnable = 0: Windows stops collecting and uploading CEIP usage reports.",
            lm, @"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable", 0, dword, "Low", null,
            "Desactivar Programa de Mejora de la Experiencia (CEIP)",
            "Directiva CEIPEnable = 0: Windows deja de recopilar y enviar informes de uso CEIP.",
            category: telCat, esCategory: telCatEs)));

        TelemetryTweaks.Add(WithId("telemetry.error-reporting", CreateRegTweak(
            "Disable Windows Error Reporting",
            "Stops crash and hang reports from being collected and sent to Microsoft in the background.",
            lm, @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled", 1, dword, "Low", 0,
            "Desactivar Informe de Errores de Windows",
            "Evita que los informes de bloqueos y cuelgues se recopilen y envíen a Microsoft en segundo plano.",
            category: telCat, esCategory: telCatEs)));

        TelemetryTweaks.Add(WithId("telemetry.app-inventory", CreateRegTweak(
            "Disable Application Inventory Collector",
            "Group policy DisableInventory = 1: the compatibility inventory stops scanning installed programs and sending the results.",
            lm, @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory", 1, dword, "Low", null,
            "Desactivar Recopilador de Inventario de Aplicaciones",
            "Directiva DisableInventory = 1: el inventario de compatibilidad deja de escanear los programas instalados y enviar el resultado.",
            category: telCat, esCategory: telCatEs)));

        TelemetryTweaks.Add(WithId("telemetry.advertising-id", CreateRegTweak(
            "Disable Advertising ID",
            "Group policy turns off the per-user advertising ID used for personalised ads in apps.",
            lm, @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", 1, dword, "Low", null,
            "Desactivar ID de Publicidad",
            "La directiva desactiva el identificador de publicidad por usuario usado para anuncios personalizados en aplicaciones.",
            "Windows 8/10/11", category: telCat, esCategory: telCatEs, supportedOs: SupportedOsFlags.Windows8_Plus)));

        TelemetryTweaks.Add(WithId("telemetry.cortana-taskbar", CreateRegTweak(
            "Win10: Hide Cortana Taskbar Button",
            "Removes the Cortana button from the Windows 10 taskbar (ShowCortanaButton = 0).",
            cu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowCortanaButton", 0, dword, "Low", 1,
            "Win10: Ocultar Botón de Cortana en la Barra de Tareas",
            "Quita el botón de Cortana de la barra de tareas de Windows 10 (ShowCortanaButton = 0).",
            "Windows 10", "Windows 10 only", "Solo Windows 10", telCat, telCatEs, SupportedOsFlags.Windows10_Only)));

        TelemetryTweaks.Add(WithId("telemetry.copilot", CreateRegTweak(
            "Win11: Turn Off Windows Copilot",
            "Group policy TurnOffWindowsCopilot = 1: Copilot and its background cloud connection are turned off.",
            cu, @"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1, dword, "Low", null,
            "Win11: Desactivar Windows Copilot",
            "Directiva TurnOffWindowsCopilot = 1: se desactiva Copilot y su conexión en segundo plano a la nube.",
            "Windows 11", "Windows 11 only", "Solo Windows 11", telCat, telCatEs, SupportedOsFlags.Windows11_Only)));

        // ---------- ENERGÍA & POTENCIA ----------
        // "Revert to Balanced" va antes que el plan RekOS: si ambos se aplican en lote, el último activo es RekOS.
        EnergyTweaks.Add(CreateActionTweak("power.revert-to-balanced",
            "Revert to Balanced Power Plan",
            "Activates the native Windows Balanced plan (required by dual-CCD X3D CPUs and laptops); the previous plan is remembered so it can be restored.",
            "Volver al Plan de Energía Equilibrado",
            "Activa el plan Equilibrado nativo de Windows (necesario en X3D de doble CCD y portátiles); se recuerda el plan anterior para poder restaurarlo.",
            "Low", "Universal", "Dual-CCD X3D CPUs and laptops", "CPUs X3D de doble CCD y portátiles", powCat, powCatEs, SupportedOsFlags.AllWindows,
            apply: () =>
            {
                string? previous = ActivePowerSchemeGuid();
                if (previous != null && !previous.Equals(BalancedSchemeGuid, StringComparison.OrdinalIgnoreCase))
                {
                    _registryService.WriteValue(lm, @"SOFTWARE\RecoilOptimizer\Power", "PreviousScheme", previous, sz);
                }
                return RunPowerCfg($"/setactive {BalancedSchemeGuid}");
            },
            revert: () => _registryService.ReadValue(lm, @"SOFTWARE\RecoilOptimizer\Power", "PreviousScheme")?.ToString() is { Length: > 0 } previous
                && PowerSchemeExists(previous) && RunPowerCfg($"/setactive {previous}"),
            check: () => BalancedSchemeGuid.Equals(ActivePowerSchemeGuid(), StringComparison.OrdinalIgnoreCase)));

        EnergyTweaks.Add(CreateActionTweak("power.rekos-extreme-plan",
            "RekOS Extreme Power Plan",
            "Creates the 'RekOS Extreme' plan from Ultimate Performance (High Performance where Ultimate is missing) and activates it: no core parking, 100% minimum processor state.",
            "Plan de Energía RekOS Extreme",
            "Crea el plan 'RekOS Extreme' a partir de Máximo Rendimiento (Alto Rendimiento si no existe) y lo activa: sin aparcamiento de núcleos y estado mínimo del procesador al 100%.",
            "Medium", "Desktop", "Desktop PCs (not dual-CCD X3D)", "PCs de sobremesa (no X3D de doble CCD)", powCat, powCatEs, SupportedOsFlags.AllWindows,
            apply: () =>
            {
                if (!PowerSchemeExists(RekOsSchemeGuid)
                    && !RunPowerCfg($"/duplicatescheme {UltimatePerformanceSchemeGuid} {RekOsSchemeGuid}")
                    && !RunPowerCfg($"/duplicatescheme {HighPerformanceSchemeGuid} {RekOsSchemeGuid}"))
                {
                    return false;
                }
                // El nombre "RekOS" es el que busca el GovernorAgent (ActivatePowerPlanByRegex) al lanzar un juego.
                return RunPowerCfg($"/changename {RekOsSchemeGuid} \"RekOS Extreme\" \"Recoil Optimizer - ultra low latency\"")
                    && RunPowerCfg($"/setactive {RekOsSchemeGuid}");
            },
            revert: () => RunPowerCfg($"/setactive {BalancedSchemeGuid}") && (!PowerSchemeExists(RekOsSchemeGuid) || RunPowerCfg($"/delete {RekOsSchemeGuid}")),
            check: () => RekOsSchemeGuid.Equals(ActivePowerSchemeGuid(), StringComparison.OrdinalIgnoreCase)));

        EnergyTweaks.Add(CreatePowerCfgTweak("power.cpu-c0-lock",
            "CPU C0 Lock: Disable Deep C-States (IDLEDISABLE)",
            "Sets processor idle disable (IDLEDISABLE) on AC power: cores never enter C-states, removing wake-up latency at the cost of heat and power.",
            "Bloqueo C0 de CPU: Desactivar C-States Profundos (IDLEDISABLE)",
            "Activa IDLEDISABLE en corriente alterna: los núcleos nunca entran en C-states, eliminando la latencia de despertar a cambio de calor y consumo.",
            "High", "Desktop", "Desktop PCs (not dual-CCD X3D or Intel hybrid)", "PCs de sobremesa (no X3D de doble CCD ni Intel híbridos)", powCat, powCatEs, SupportedOsFlags.AllWindows,
            (subProcessor, "5d76a2ca-e8c0-402f-a133-2158492d58ad", false, 1, 0)));

        EnergyTweaks.Add(CreatePowerCfgTweak("power.pcie-aspm-off",
            "PCIe ASPM Off (Link State Power Management)",
            "Turns PCI Express Link State Power Management off on AC power so the GPU and NVMe links never wait to leave L0s/L1.",
            "PCIe ASPM Desactivado (Administración de Energía del Estado de Vínculo)",
            "Desactiva la administración de energía del estado de vínculo PCI Express en corriente alterna para que GPU y NVMe no esperen a salir de L0s/L1.",
            "Low", "Desktop", "Desktop PCs", "PCs de sobremesa", powCat, powCatEs, SupportedOsFlags.AllWindows,
            (subPciExpress, "ee12f906-d277-404b-b6da-e5fa1a576df5", false, 0, 1)));

        EnergyTweaks.Add(CreatePowerCfgTweak("power.nvme-apst-off",
            "Disable NVMe APST (Autonomous Power State Transitions)",
            "Sets the primary and secondary NVMe idle timeouts to 0 on AC power so the SSD stays in its active power state.",
            "Desactivar NVMe APST (Transiciones Autónomas de Energía)",
            "Fija en 0 los tiempos de inactividad NVMe primario y secundario en corriente alterna para que el SSD permanezca en su estado activo.",
            "Low", "NVMe SSD", "NVMe SSD storage", "Almacenamiento NVMe SSD", powCat, powCatEs, SupportedOsFlags.Windows10_Plus,
            (subDisk, "d639518a-e56d-4345-8af2-b9f32fb26109", false, 0, 200),
            (subDisk, "d3d55efd-c1ff-424e-9dc3-441be7833010", false, 0, 2000)));

        EnergyTweaks.Add(CreatePowerCfgTweak("power.modern-standby-no-network",
            "Modern Standby: Disconnect Network on Battery",
            "Disables networking connectivity in Modern Standby on battery so the laptop does not drain or heat up in a bag.",
            "Modern Standby: Desconectar Red con Batería",
            "Desactiva la conectividad de red en Modern Standby con batería para que el portátil no se descargue ni se caliente en la mochila.",
            "Low", "Laptop", "Windows 11 laptops (S0ix)", "Portátiles con Windows 11 (S0ix)", powCat, powCatEs, SupportedOsFlags.Windows11_Only,
            (subNone, "f15576e8-98b7-4186-b944-eafa664402d9", true, 0, 1)));

        EnergyTweaks.Add(CreatePowerCfgTweak("power.laptop-ac-max-performance",
            "Laptop: 100% Minimum Processor State (AC Plugged-In)",
            "Raises the minimum processor state to 100% only while the laptop is plugged in; battery behaviour is unchanged.",
            "Portátil: Estado Mínimo del Procesador 100% (Conectado a la Corriente)",
            "Sube el estado mínimo del procesador al 100% solo con el portátil conectado a la corriente; con batería no cambia nada.",
            "Medium", "Laptop", "Laptops on AC power", "Portátiles conectados a la corriente", powCat, powCatEs, SupportedOsFlags.AllWindows,
            (subProcessor, "893dee8e-2bef-41e0-89c6-b55d0929964c", false, 100, 5)));

        EnergyTweaks.Add(CreatePowerCfgTweak("power.usb-selective-suspend-off",
            "Disable USB Selective Suspend",
            "Turns USB selective suspend off on AC power so mice, keyboards and audio interfaces never drop into suspend and miss input.",
            "Desactivar Suspensión Selectiva de USB",
            "Desactiva la suspensión selectiva de USB en corriente alterna para que ratones, teclados e interfaces de audio no se suspendan ni pierdan entradas.",
            "Low", "Universal", "Universal: All USB peripherals", "Universal: Todos los periféricos USB", powCat, powCatEs, SupportedOsFlags.AllWindows,
            (subUsb, "48e6b7a6-50f5-4782-a5d4-53bb8f07e226", false, 0, 1)));

        EnergyTweaks.Add(WithId("power.disable-fast-startup", CreateRegTweak(
            "Disable Fast Startup (Hiberboot)",
            "Shutdown becomes a real cold boot (HiberbootEnabled = 0): drivers and the kernel start clean, avoiding accumulated DPC latency and dual-boot issues.",
            lm, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", 0, dword, "Low", 1,
            "Desactivar Inicio Rápido (Hiberboot)",
            "El apagado pasa a ser un arranque en frío real (HiberbootEnabled = 0): drivers y kernel arrancan limpios, sin latencia DPC acumulada ni problemas de arranque dual.",
            "Windows 8/10/11", category: powCat, esCategory: powCatEs, supportedOs: SupportedOsFlags.Windows8_Plus)));

        EnergyTweaks.Add(WithId("power.disable-power-throttling", CreateRegTweak(
            "Disable Power Throttling (EcoQoS)",
            "Sets PowerThrottlingOff = 1 so Windows no longer throttles background and minimised processes onto efficient low-clock states.",
            lm, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1, dword, "Low", null,
            "Desactivar Estrangulamiento de Energía (EcoQoS)",
            "Fija PowerThrottlingOff = 1 para que Windows deje de estrangular procesos en segundo plano o minimizados a estados de baja frecuencia.",
            "Windows 10/11", category: powCat, esCategory: powCatEs, supportedOs: SupportedOsFlags.Windows10_Plus)));

        EnergyTweaks.Add(WithId("power.win8-disable-connected-standby", CreateRegTweak(
            "Win8: Disable Connected Standby",
            "Sets CsEnabled = 0 so Windows 8 / 8.1 uses classic S3 sleep instead of Connected Standby (no background wake-ups while sleeping).",
            lm, @"SYSTEM\CurrentControlSet\Control\Power", "CsEnabled", 0, dword, "Medium", 1,
            "Win8: Desactivar Connected Standby",
            "Fija CsEnabled = 0 para que Windows 8 / 8.1 use la suspensión S3 clásica en lugar de Connected Standby (sin despertares en segundo plano).",
            "Windows 8", "Windows 8 / 8.1 only", "Solo Windows 8 / 8.1", powCat, powCatEs, SupportedOsFlags.Windows8_Only)));

        // ---------- SHELL & EXPLORADOR ----------
        ShellTweaks.Add(WithId("shell.disable-bing-search", CreateRegTweak(
            "Disable Bing Web Suggestions in Start Search",
            "Group policy DisableSearchBoxSuggestions = 1: Start search stops sending keystrokes to Bing and shows local results only.",
            cu, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1, dword, "Low", null,
            "Desactivar Sugerencias Web de Bing en la Búsqueda de Inicio",
            "Directiva DisableSearchBoxSuggestions = 1: la búsqueda de Inicio deja de enviar lo tecleado a Bing y muestra solo resultados locales.",
            "Windows 10/11", category: shellCat, esCategory: shellCatEs, supportedOs: SupportedOsFlags.Windows10_Plus)));

        ShellTweaks.Add(WithId("shell.instant-local-search", CreateRegTweak(
            "Instant Local Search (No Web Results)",
            "Group policy ConnectedSearchUseWeb = 0: Windows Search stops querying the web, so local results appear instantly.",
            lm, @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "ConnectedSearchUseWeb", 0, dword, "Low", null,
            "Búsqueda Local Instantánea (Sin Resultados Web)",
            "Directiva ConnectedSearchUseWeb = 0: Windows Search deja de consultar la web y los resultados locales aparecen al instante.",
            "Windows 8/10/11", category: shellCat, esCategory: shellCatEs, supportedOs: SupportedOsFlags.Windows8_Plus)));

        ShellTweaks.Add(WithId("shell.disable-folder-discovery", CreateRegTweak(
            "Disable Automatic Folder Discovery",
            "Sets every folder to the generic type (FolderType = NotSpecified) so Explorer stops sniffing contents to pick a template and large folders open immediately.",
            cu, @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\Bags\AllFolders\Shell", "FolderType", "NotSpecified", sz, "Low", null,
            "Desactivar Detección Automática de Tipo de Carpeta",
            "Asigna a todas las carpetas el tipo genérico (FolderType = NotSpecified) para que el Explorador no analice su contenido y las carpetas grandes abran al instante.",
            category: shellCat, esCategory: shellCatEs)));

        ShellTweaks.Add(WithId("shell.disable-aero-peek", CreateRegTweak(
            "Disable Aero Peek Desktop Preview",
            "Turns off Aero Peek (EnableAeroPeek = 0) so hovering the taskbar corner no longer fades every window.",
            cu, @"Software\Microsoft\Windows\DWM", "EnableAeroPeek", 0, dword, "Low", 1,
            "Desactivar Vista Previa del Escritorio Aero Peek",
            "Desactiva Aero Peek (EnableAeroPeek = 0) para que al pasar por la esquina de la barra de tareas no se desvanezcan todas las ventanas.",
            category: shellCat, esCategory: shellCatEs)));

        ShellTweaks.Add(WithId("shell.show-file-extensions", CreateRegTweak(
            "Show File Extensions",
            "Explorer always shows file extensions (HideFileExt = 0), exposing disguised files such as 'photo.jpg.exe'.",
            cu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "HideFileExt", 0, dword, "Low", 1,
            "Mostrar Extensiones de Archivo",
            "El Explorador muestra siempre las extensiones (HideFileExt = 0), dejando ver archivos camuflados como 'foto.jpg.exe'.",
            category: shellCat, esCategory: shellCatEs)));

        ShellTweaks.Add(WithId("shell.zero-menu-delay", CreateRegTweak(
            "Zero Menu Show Delay",
            "Menus and submenus open instantly (MenuShowDelay 400 ms → 0).",
            cu, @"Control Panel\Desktop", "MenuShowDelay", "0", sz, "Low", "400",
            "Retardo de Menús en Cero",
            "Los menús y submenús se abren al instante (MenuShowDelay 400 ms → 0).",
            category: shellCat, esCategory: shellCatEs)));

        var classicMenu = WithId("shell.classic-context-menu", CreateRegTweak(
            "Win11: Classic Context Menu",
            "Restores the full Windows 10 right-click menu in Windows 11 Explorer, without the extra 'Show more options' step.",
            cu, ClassicMenuKey + @"\InprocServer32", string.Empty, string.Empty, sz, "Low", null,
            "Win11: Menú Contextual Clásico",
            "Restaura el menú contextual completo de Windows 10 en el Explorador de Windows 11, sin el paso extra 'Mostrar más opciones'.",
            "Windows 11", "Windows 11 only", "Solo Windows 11", shellCat, shellCatEs, SupportedOsFlags.Windows11_Only));
        // La reversión debe borrar la clave CLSID completa (una InprocServer32 vacía o sin valor mantiene el menú clásico).
        classicMenu.RevertAction = () => Task.FromResult(
            _registryService.DeleteSubKey(cu, ClassicMenuKey + @"\InprocServer32") && _registryService.DeleteSubKey(cu, ClassicMenuKey));
        ShellTweaks.Add(classicMenu);

        ShellTweaks.Add(WithId("shell.taskbar-end-task", CreateRegTweak(
            "Win11: Taskbar End Task",
            "Adds 'End task' to the taskbar right-click menu so frozen apps can be killed without Task Manager.",
            cu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings", "TaskbarEndTask", 1, dword, "Low", null,
            "Win11: Terminar Tarea en la Barra de Tareas",
            "Añade 'Finalizar tarea' al menú contextual de la barra de tareas para cerrar aplicaciones colgadas sin el Administrador de tareas.",
            "Windows 11", "Windows 11 23H2+ (build 22631)", "Windows 11 23H2+ (build 22631)", shellCat, shellCatEs, SupportedOsFlags.Windows11_Only)));

        ShellTweaks.Add(WithId("shell.disable-widgets", CreateRegTweak(
            "Win11: Disable Widgets",
            "Group policy AllowNewsAndInterests = 0: removes the Widgets board and its background news feed process.",
            lm, @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0, dword, "Low", null,
            "Win11: Desactivar Widgets",
            "Directiva AllowNewsAndInterests = 0: elimina el panel de Widgets y su proceso de noticias en segundo plano.",
            "Windows 11", "Windows 11 only", "Solo Windows 11", shellCat, shellCatEs, SupportedOsFlags.Windows11_Only)));

        ShellTweaks.Add(WithId("shell.hide-copilot-button", CreateRegTweak(
            "Win11: Hide Copilot Taskbar Button",
            "Removes the Copilot button from the Windows 11 taskbar (ShowCopilotButton = 0).",
            cu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowCopilotButton", 0, dword, "Low", 1,
            "Win11: Ocultar Botón de Copilot en la Barra de Tareas",
            "Quita el botón de Copilot de la barra de tareas de Windows 11 (ShowCopilotButton = 0).",
            "Windows 11", "Windows 11 only", "Solo Windows 11", shellCat, shellCatEs, SupportedOsFlags.Windows11_Only)));

        // ---------- MEMORIA RAM ----------
        RamTweaks.Add(WithId("ram.lock-kernel", CreateRegTweak(
            "Lock Kernel in RAM (DisablePagingExecutive)",
            "Keeps kernel-mode drivers and system code in physical RAM (DisablePagingExecutive = 1) instead of paging them to disk.",
            lm, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "DisablePagingExecutive", 1, dword, "Low", 0,
            "Fijar Kernel en RAM (DisablePagingExecutive)",
            "Mantiene los drivers en modo kernel y el código del sistema en la RAM física (DisablePagingExecutive = 1) en lugar de paginarlos a disco.",
            "≥16 GB RAM", "Systems with 16 GB RAM or more", "Equipos con 16 GB de RAM o más", "RAM", "RAM")));

        foreach (var (tier, en, es) in new[]
        {
            (2, "Program-priority cache (LargeSystemCache 0), automatic paged pool and system PTEs, 20% CPU reserved for background tasks.",
                "Caché con prioridad a programas (LargeSystemCache 0), paged pool y PTEs del sistema automáticos, 20% de CPU reservado a tareas en segundo plano."),
            (4, "Program-priority cache (LargeSystemCache 0), automatic paged pool and system PTEs, 20% CPU reserved for background tasks.",
                "Caché con prioridad a programas (LargeSystemCache 0), paged pool y PTEs del sistema automáticos, 20% de CPU reservado a tareas en segundo plano."),
            (8, "Program-priority cache, automatic paged pool and system PTEs, and only 10% CPU reserved for background tasks (SystemResponsiveness 10).",
                "Caché con prioridad a programas, paged pool y PTEs automáticos y solo 10% de CPU reservado a segundo plano (SystemResponsiveness 10)."),
            (16, "Program-priority cache with the maximum paged pool (PagedPoolSize 0xFFFFFFFF) and automatic system PTEs.",
                "Caché con prioridad a programas con el paged pool máximo (PagedPoolSize 0xFFFFFFFF) y PTEs del sistema automáticos."),
            (32, "System file cache favoured (LargeSystemCache 1) to use the spare RAM, with automatic paged pool and system PTEs.",
                "Se favorece la caché de archivos del sistema (LargeSystemCache 1) para aprovechar la RAM sobrante, con paged pool y PTEs automáticos."),
            (64, "Program-priority cache and a 960 MB I/O page lock limit (IoPageLockLimit) so large transfers stay locked in RAM.",
                "Caché con prioridad a programas y límite de bloqueo de páginas de E/S de 960 MB (IoPageLockLimit) para que las transferencias grandes queden fijadas en RAM.")
        })
        {
            var profile = CreateRamProfileTweak($"{tier}GB Profile",
                $"Memory-management profile for {tier} GB systems. {en}",
                $"Perfil {tier}GB",
                $"Perfil de gestión de memoria para equipos de {tier} GB. {es}",
                $"{tier} GB RAM", $"Systems with {tier} GB RAM", $"Equipos con {tier} GB de RAM", tier);
            profile.Id = $"ram.profile-{tier}gb";
            RamTweaks.Add(profile);
        }

        // ---------- SERVICIOS DEL SISTEMA ----------
        SystemServicesTweaks.Add(WithId("services.sysmain", CreateServiceTweak(
            "SysMain (Superfetch)",
            "Stops and disables the SysMain service, whose constant prefetching causes disk and memory activity spikes on SSD systems.",
            "SysMain",
            "SysMain (Superfetch)",
            "Detiene y desactiva el servicio SysMain, cuya precarga constante provoca picos de actividad de disco y memoria en equipos con SSD.",
            "SSD", "SSD / NVMe systems (keep on HDD)", "Equipos con SSD / NVMe (mantener en HDD)")));

        SystemServicesTweaks.Add(WithId("services.diagtrack", CreateServiceTweak(
            "Connected User Experiences and Telemetry (DiagTrack)",
            "Stops and disables the DiagTrack service that collects and uploads diagnostic telemetry.",
            "DiagTrack",
            "Experiencias del Usuario y Telemetría Asociadas (DiagTrack)",
            "Detiene y desactiva el servicio DiagTrack que recopila y envía la telemetría de diagnóstico.")));

        SystemServicesTweaks.Add(WithId("services.dmwappushservice", CreateServiceTweak(
            "WAP Push Message Routing (dmwappushservice)",
            "Stops and disables the WAP push routing service that feeds device telemetry to DiagTrack.",
            "dmwappushservice",
            "Enrutamiento de Mensajes WAP Push (dmwappushservice)",
            "Detiene y desactiva el servicio de enrutamiento WAP push que alimenta la telemetría del dispositivo a DiagTrack.",
            "Windows 10/11")));

        SystemServicesTweaks.Add(WithId("services.wersvc", CreateServiceTweak(
            "Windows Error Reporting Service (WerSvc)",
            "Stops and disables the service that packages and uploads crash reports in the background.",
            "WerSvc",
            "Servicio de Informe de Errores de Windows (WerSvc)",
            "Detiene y desactiva el servicio que empaqueta y envía los informes de bloqueos en segundo plano.")));

        SystemServicesTweaks.Add(WithId("services.mapsbroker", CreateServiceTweak(
            "Downloaded Maps Manager (MapsBroker)",
            "Stops and disables the offline maps service, which wakes up to check for map updates.",
            "MapsBroker",
            "Administrador de Mapas Descargados (MapsBroker)",
            "Detiene y desactiva el servicio de mapas sin conexión, que se activa para buscar actualizaciones de mapas.",
            "Windows 10/11")));

        SystemServicesTweaks.Add(WithId("services.retaildemo", CreateServiceTweak(
            "Retail Demo Service (RetailDemo)",
            "Stops and disables the store-display demo service, which has no use on a personal PC.",
            "RetailDemo",
            "Servicio de Demostración Comercial (RetailDemo)",
            "Detiene y desactiva el servicio de demostración para tiendas, sin utilidad en un PC personal.",
            "Windows 10/11")));

        // ---------- LIMPIEZA & MANTENIMIENTO ----------
        CleanupTweaks.Add(CreateActionTweak("cleanup.disable-hibernation",
            "Disable Hibernation (hiberfil.sys)",
            "Runs 'powercfg /hibernate off': deletes hiberfil.sys (frees disk space equal to a large share of RAM) and disables hibernation and Fast Startup.",
            "Desactivar Hibernación (hiberfil.sys)",
            "Ejecuta 'powercfg /hibernate off': borra hiberfil.sys (libera espacio equivalente a gran parte de la RAM) y desactiva la hibernación y el Inicio Rápido.",
            "Medium", "Desktop", "Desktop PCs", "PCs de sobremesa", cleanCat, cleanCatEs, SupportedOsFlags.AllWindows,
            apply: () => RunPowerCfg("/hibernate off"),
            revert: () => RunPowerCfg("/hibernate on"),
            check: () => _registryService.IsDwordValueSet(lm, @"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled", 0)));

        CleanupTweaks.Add(WithId("cleanup.windows-update-no-auto-restart", CreateRegTweak(
            "Windows Update: No Forced Restart While Signed In",
            "Group policy NoAutoRebootWithLoggedOnUsers = 1: updates still install, but Windows never restarts on its own while you are signed in (mid-game or mid-work).",
            lm, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoRebootWithLoggedOnUsers", 1, dword, "Low", null,
            "Windows Update: Sin Reinicio Forzado con Sesión Iniciada",
            "Directiva NoAutoRebootWithLoggedOnUsers = 1: las actualizaciones se siguen instalando, pero Windows nunca reinicia solo con tu sesión abierta (en plena partida o trabajo).",
            category: cleanCat, esCategory: cleanCatEs)));

        CleanupTweaks.Add(WithId("cleanup.block-driver-overwrite", CreateRegTweak(
            "Block Automatic Driver Overwrite",
            "Device installation stops searching the online driver catalogue (SearchOrderConfig = 0), so tuned GPU and chipset drivers are not replaced behind your back.",
            lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", "SearchOrderConfig", 0, dword, "Low", 1,
            "Bloquear Sobrescritura Automática de Controladores",
            "La instalación de dispositivos deja de buscar en el catálogo de controladores en línea (SearchOrderConfig = 0), así no se reemplazan tus drivers de GPU y chipset a escondidas.",
            category: cleanCat, esCategory: cleanCatEs)));

        CleanupTweaks.Add(WithId("cleanup.edge-background-mode", CreateRegTweak(
            "Disable Microsoft Edge Background Mode",
            "Group policy BackgroundModeEnabled = 0: Edge no longer keeps running in the background after its last window is closed.",
            lm, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0, dword, "Low", null,
            "Desactivar Modo en Segundo Plano de Microsoft Edge",
            "Directiva BackgroundModeEnabled = 0: Edge deja de seguir ejecutándose en segundo plano tras cerrar su última ventana.",
            category: cleanCat, esCategory: cleanCatEs)));

        CleanupTweaks.Add(WithId("cleanup.superfetch-prefetcher", CreateRegTweak(
            "Disable SuperFetch Prefetcher",
            "Sets EnableSuperfetch = 0 in the prefetch parameters so the memory manager stops preloading applications into RAM.",
            lm, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", "EnableSuperfetch", 0, dword, "Low", 3,
            "Desactivar Precarga SuperFetch",
            "Fija EnableSuperfetch = 0 en los parámetros de precarga para que el administrador de memoria deje de precargar aplicaciones en la RAM.",
            "SSD", "SSD / NVMe systems (keep on HDD)", "Equipos con SSD / NVMe (mantener en HDD)", cleanCat, cleanCatEs)));

        CleanupTweaks.Add(WithId("cleanup.win7-sidebar-gadgets", CreateRegTweak(
            "Win7: Turn Off Sidebar & Desktop Gadgets",
            "Group policy TurnOffSidebar = 1: Windows 7 stops loading sidebar.exe and its desktop gadgets.",
            lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Windows\Sidebar", "TurnOffSidebar", 1, dword, "Low", null,
            "Win7: Desactivar Barra Lateral y Gadgets de Escritorio",
            "Directiva TurnOffSidebar = 1: Windows 7 deja de cargar sidebar.exe y sus gadgets de escritorio.",
            "Windows 7", "Windows 7 only", "Solo Windows 7", cleanCat, cleanCatEs, SupportedOsFlags.Windows7_Only)));
    }

    private const string DirectXPrefsKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string DirectXGlobalSettings = "DirectXUserGlobalSettings";
    private const string ClassicMenuKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

    /// <summary>
    /// Asigna el Id estable (los perfiles .recoil se emparejan por Id). Si el valor no existe por defecto en Windows
    /// (DefaultValue null), la reversión lo borra cuando ya no hay copia en memoria (p. ej. tras reiniciar la app).
    /// </summary>
    private TweakItem WithId(string id, TweakItem tweak)
    {
        tweak.Id = id;
        if (tweak.RegTweakInfo is { DefaultValue: null } info && tweak.RevertAction is { } revert)
        {
            tweak.RevertAction = async () => await revert() || _registryService.DeleteValue(info.Hive, info.SubKeyPath, info.ValueName);
        }
        return tweak;
    }

    /// <summary>
    /// Tweak que no es un único valor de registro (powercfg, bcdedit, netsh, varias claves): textos con CreateRegTweak,
    /// acciones propias y sin RegTweakInfo (no entra en el respaldo .reg).
    /// </summary>
    private TweakItem CreateActionTweak(string id, string name, string desc, string esName, string esDesc, string risk, string hwBadge, string enHwRec, string esHwRec, string category, string esCategory, SupportedOsFlags supportedOs, Func<bool> apply, Func<bool> revert, Func<bool> check)
    {
        var tweak = CreateRegTweak(name, desc, RegistryHive.LocalMachine, string.Empty, string.Empty, 0, RegistryValueKind.DWord, risk, null, esName, esDesc, hwBadge, enHwRec, esHwRec, category, esCategory, supportedOs);
        tweak.Id = id;
        tweak.RegTweakInfo = null;
        tweak.ApplyAction = () => Task.Run(() => { try { return apply(); } catch { return false; } });
        tweak.RevertAction = () => Task.Run(() => { try { return revert(); } catch { return false; } });
        tweak.CheckStateAction = () => { try { return check(); } catch { return false; } };
        return tweak;
    }

    /// <summary>
    /// Ajuste de powercfg sobre el plan activo: cada entrada fija el índice AC o DC (Dc = true) y la reversión vuelve al valor por defecto de Windows.
    /// El estado se lee del registro del plan activo (independiente del idioma de powercfg).
    /// </summary>
    private TweakItem CreatePowerCfgTweak(string id, string name, string desc, string esName, string esDesc, string risk, string hwBadge, string enHwRec, string esHwRec, string category, string esCategory, SupportedOsFlags supportedOs, params (string Sub, string Setting, bool Dc, int Value, int Default)[] settings)
    {
        bool SetAll(bool tweaked) => settings.All(s =>
            RunPowerCfg($"/set{(s.Dc ? "dc" : "ac")}valueindex SCHEME_CURRENT {s.Sub} {s.Setting} {(tweaked ? s.Value : s.Default)}"))
            && RunPowerCfg("/setactive SCHEME_CURRENT");

        return CreateActionTweak(id, name, desc, esName, esDesc, risk, hwBadge, enHwRec, esHwRec, category, esCategory, supportedOs,
            apply: () => SetAll(true),
            revert: () => SetAll(false),
            check: () => ActivePowerSchemeGuid() is string scheme && settings.All(s =>
                _registryService.ReadValue(RegistryHive.LocalMachine, $@"{PowerSchemesKey}\{scheme}\{s.Sub}\{s.Setting}", s.Dc ? "DCSettingIndex" : "ACSettingIndex")?.ToString() == s.Value.ToString()));
    }

    private bool RunPowerCfg(string arguments) => _processRunner.Run("powercfg.exe", arguments, 15000).ExitCode == 0;

    private string? ActivePowerSchemeGuid() =>
        _registryService.ReadValue(RegistryHive.LocalMachine, PowerSchemesKey, "ActivePowerScheme")?.ToString() is { Length: > 0 } guid ? guid : null;

    private bool PowerSchemeExists(string guid) =>
        _registryService.GetSubKeyNames(RegistryHive.LocalMachine, PowerSchemesKey).Any(k => k.Equals(guid, StringComparison.OrdinalIgnoreCase));

    private bool RestoreOrDeleteValue(RegistryHive hive, string path, string valueName) =>
        _registryService.RestoreValue(hive, path, valueName) || _registryService.DeleteValue(hive, path, valueName);

    /// <summary>Claves MSI de cada adaptador de pantalla NVIDIA (VEN_10DE, clase Display) en el árbol PCI.</summary>
    private List<string> NvidiaMsiKeys()
    {
        const string pci = @"SYSTEM\CurrentControlSet\Enum\PCI";
        var keys = new List<string>();
        foreach (var device in _registryService.GetSubKeyNames(RegistryHive.LocalMachine, pci).Where(d => d.StartsWith("VEN_10DE", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var instance in _registryService.GetSubKeyNames(RegistryHive.LocalMachine, $@"{pci}\{device}"))
            {
                string instancePath = $@"{pci}\{device}\{instance}";
                if (string.Equals(_registryService.ReadValue(RegistryHive.LocalMachine, instancePath, "ClassGUID")?.ToString(), DisplayClassGuid, StringComparison.OrdinalIgnoreCase))
                {
                    keys.Add(instancePath + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties");
                }
            }
        }
        return keys;
    }

    /// <summary>Subclaves 0000, 0001… de la clase Display que contienen el valor indicado (p. ej. EnableUlps en adaptadores Radeon).</summary>
    private List<string> DisplayClassKeysWith(string valueName)
    {
        string classPath = $@"SYSTEM\CurrentControlSet\Control\Class\{DisplayClassGuid}";
        return _registryService.GetSubKeyNames(RegistryHive.LocalMachine, classPath)
            .Where(k => k.Length == 4 && k.All(char.IsDigit))
            .Select(k => $@"{classPath}\{k}")
            .Where(k => _registryService.ReadValue(RegistryHive.LocalMachine, k, valueName) != null)
            .ToList();
    }

    private List<string> TcpInterfaceKeys()
    {
        const string interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        return _registryService.GetSubKeyNames(RegistryHive.LocalMachine, interfaces).Select(i => $@"{interfaces}\{i}").ToList();
    }

    /// <summary>DirectXUserGlobalSettings sin la entrada SwapEffectUpgradeEnable (conserva VRR, Auto HDR, etc.).</summary>
    private string WithoutSwapEffectUpgrade() =>
        string.Concat((_registryService.ReadValue(RegistryHive.CurrentUser, DirectXPrefsKey, DirectXGlobalSettings)?.ToString() ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.Trim().StartsWith("SwapEffectUpgradeEnable=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Trim() + ";"));
}
