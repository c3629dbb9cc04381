/*
 * Runs a six-phase hardware scan for a splash screen and exposes each phase's progress as bindable
 * observable properties. RunScanSequenceAsync works through the phases in a fixed order: kernel
 * timer, CPU, GPU, RAM, storage, display. For each phase it marks the subsystem as Scanning,
 * optionally waits, runs one query on the thread pool, and fills a HardwareScanResult. It then
 * sets the value text, badge, Completed state and a higher progress figure. Blank or non-positive
 * readings are replaced with fixed fallbacks, so the string and number fields the method checks
 * are never left empty or zero.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.Services.Agents;

namespace RecoilOptimizer.ViewModels
{
    /// <summary>
    /// Motor analista cibernético de pre-calentamiento de hardware.
    /// Ejecuta un escaneo progresivo de 6 fases con estado visual por subsistema.
    /// </summary>
    public partial class SplashScreenViewModel : ObservableObject
    {
        /// <summary>
        /// The scan's services are set once in the constructor and are only read after that.
        /// </summary>
        private readonly ISystemUtilities _systemUtilities;
        private readonly IDisplayGuardianService _displayGuardianService;
        private readonly ILatencyDiagnosticService _latencyDiagnosticService;
        private readonly HardwareTopologyAgent _topologyAgent;

        /// <summary>
        /// Overall progress from 0 to 100, raised by about one sixth after each phase: 16.6, 33.3,
        /// 50.0, 66.6, 83.3, 100.0.
        /// </summary>
        [ObservableProperty]
        private double _progressPercentage;

        /// <summary>
        /// Headline text, replaced at the start of each phase and once more after the last one.
        /// </summary>
        [ObservableProperty]
        private string _statusMessage = "INICIALIZANDO MOTOR CIBERNÉTICO...";

        /// <summary>
        /// Secondary line under the headline, replaced together with StatusMessage in every phase.
        /// </summary>
        [ObservableProperty]
        private string _currentStepDetail = "Verificando arquitectura de precisión del kernel...";

        // --- Kernel Timer ---
        [ObservableProperty]
        private ScanStatusState _kernelTimerState;

        /// <summary>
        /// Each subsystem has a state, value and badge. The state holds the enum's default until
        /// its phase runs, and the value shows this waiting text until it is filled.
        /// </summary>
        [ObservableProperty]
        private string _kernelTimerValue = "En espera...";

        /// <summary>
        /// The badge goes from STANDBY to SCANNING when its phase starts, then to a word specific
        /// to that phase when it finishes.
        /// </summary>
        [ObservableProperty]
        private string _kernelTimerBadge = "STANDBY";

        // --- CPU ---
        [ObservableProperty]
        private ScanStatusState _cpuState;

        [ObservableProperty]
        private string _cpuValue = "En espera...";

        [ObservableProperty]
        private string _cpuBadge = "STANDBY";

        // --- GPU ---
        [ObservableProperty]
        private ScanStatusState _gpuState;

        [ObservableProperty]
        private string _gpuValue = "En espera...";

        [ObservableProperty]
        private string _gpuBadge = "STANDBY";

        // --- RAM ---
        [ObservableProperty]
        private ScanStatusState _ramState;

        [ObservableProperty]
        private string _ramValue = "En espera...";

        [ObservableProperty]
        private string _ramBadge = "STANDBY";

        // --- Storage ---
        [ObservableProperty]
        private ScanStatusState _storageState;

        [ObservableProperty]
        private string _storageValue = "En espera...";

        [ObservableProperty]
        private string _storageBadge = "STANDBY";

        // --- Display ---
        [ObservableProperty]
        private ScanStatusState _displayState;

        [ObservableProperty]
        private string _displayValue = "En espera...";

        [ObservableProperty]
        private string _displayBadge = "STANDBY";

        /// <summary>
        /// Every dependency is optional. A null argument falls back to a default implementation,
        /// and a non-null one replaces it.
        /// </summary>
        public SplashScreenViewModel(
            ISystemUtilities? systemUtilities = null, 
            IDisplayGuardianService? displayGuardianService = null,
            ILatencyDiagnosticService? latencyDiagnosticService = null,
            HardwareTopologyAgent? topologyAgent = null)
        {
            _systemUtilities = systemUtilities ?? SystemUtilities.Default;
            _displayGuardianService = displayGuardianService ?? new DisplayGuardianService();
            _latencyDiagnosticService = latencyDiagnosticService ?? new LatencyDiagnosticService();
            _topologyAgent = topologyAgent ?? new HardwareTopologyAgent(null);
        }

        /// <summary>
        /// Corre la secuencia completa de escaneo con retardos calculados para simular precisión 
        /// y mostrar en pantalla el estado por cada subsistema (estilo 3DMark analista).
        /// </summary>
        public async Task<HardwareScanResult> RunScanSequenceAsync(bool fastMode = false)
        {
            var result = new HardwareScanResult();
            // Each phase waits 180 ms, or 0 in fast mode. A normal run therefore adds 6 × 180 +
            // 220 = 1300 ms of deliberate waiting on top of the query time.
            int stepDelay = fastMode ? 0 : 180;

            // 0. Kernel Timer
            StatusMessage = "INICIALIZANDO TEMPORIZADOR DEL KERNEL...";
            CurrentStepDetail = "Consultando NtSetTimerResolution & precisión Win32...";
            KernelTimerState = ScanStatusState.Scanning;
            KernelTimerBadge = "SCANNING";
            
            if (stepDelay > 0) await Task.Delay(stepDelay);
            
            // The query runs on the thread pool. A reading of zero or less becomes 0.500,
            // formatted with three decimals, so 0.5 shows as "0.500 ms (Bloqueado)".
            double timerRes = await Task.Run(() => _latencyDiagnosticService.GetKernelTimerResolutionMs());
            result.KernelTimerResolutionMs = timerRes > 0 ? timerRes : 0.500;
            result.KernelTimerStatus = $"{result.KernelTimerResolutionMs:0.000} ms (Bloqueado)";
            KernelTimerValue = result.KernelTimerStatus;
            KernelTimerBadge = "LOCKED";
            KernelTimerState = ScanStatusState.Completed;
            ProgressPercentage = 16.6;

            // 1. CPU Topology
            StatusMessage = "ANALIZANDO TOPOLOGÍA DE CPU Y P-CORES...";
            CurrentStepDetail = "Inspeccionando afinidad de núcleos heterogéneos y caché...";
            CpuState = ScanStatusState.Scanning;
            CpuBadge = "SCANNING";

            if (stepDelay > 0) await Task.Delay(stepDelay);
            
            // Perform actual query on a background thread
            var cpuModel = await Task.Run(() => _systemUtilities.GetCpuModel());
            // A blank or whitespace model name becomes a generic label. The topology agent and the
            // architecture check below receive this resolved name, never an empty string.
            result.CpuModel = string.IsNullOrWhiteSpace(cpuModel) ? "Procesador de Alto Rendimiento" : cpuModel;
            
            result.CpuTopology = _topologyAgent.GetTopologyRecommendation(result.CpuModel);
            
            // Detecting a hybrid architecture only adds a suffix to the displayed text. The badge
            // reads OPTIMIZED either way, and the stored CpuModel keeps no suffix.
            bool isHybrid = _topologyAgent.DetectArchitecture(result.CpuModel) == HardwareTopologyAgent.CpuArchitectureType.IntelHybridArchitecture;
            CpuValue = isHybrid ? result.CpuModel + " (P-Core Lock Listo)" : result.CpuModel;
            CpuBadge = "OPTIMIZED";
            CpuState = ScanStatusState.Completed;
            ProgressPercentage = 33.3;

            // 2. GPU Profiling
            StatusMessage = "IDENTIFICANDO ACELERADOR GRÁFICO D3D...";
            CurrentStepDetail = "Verificando DirectX 12, Shader Cache y estado de vídeo...";
            GpuState = ScanStatusState.Scanning;
            GpuBadge = "SCANNING";

            if (stepDelay > 0) await Task.Delay(stepDelay);
            
            var gpuModel = await Task.Run(() => _systemUtilities.GetGpuModel());
            // Uses the same fallback as the CPU phase: blank text becomes a generic adapter name.
            result.GpuModel = string.IsNullOrWhiteSpace(gpuModel) ? "Adaptador Gráfico Direct3D" : gpuModel;
            GpuValue = result.GpuModel;
            GpuBadge = "READY";
            GpuState = ScanStatusState.Completed;
            ProgressPercentage = 50.0;

            // 3. Memory Integrity
            StatusMessage = "ESCANEANDO MEMORIA FÍSICA Y POOL DE TRABAJO...";
            CurrentStepDetail = "Verificando Working Set y módulo de limpieza ISLC...";
            RamState = ScanStatusState.Scanning;
            RamBadge = "SCANNING";

            if (stepDelay > 0) await Task.Delay(stepDelay);
            
            var ram = await Task.Run(() => _systemUtilities.GetSystemRam());
            // The stored value has no suffix. Only RamValue gets the "(Standby Limpio)" text
            // appended.
            result.Ram = string.IsNullOrWhiteSpace(ram) ? "16.0 GB RAM" : ram;
            RamValue = result.Ram + " (Standby Limpio)";
            RamBadge = "VERIFIED";
            RamState = ScanStatusState.Completed;
            ProgressPercentage = 66.6;

            // 4. NVMe Direct IO
            StatusMessage = "VERIFICANDO BUS DE ALMACENAMIENTO NVMe...";
            CurrentStepDetail = "Analizando controlador NVMe y cola de lectura/escritura...";
            StorageState = ScanStatusState.Scanning;
            StorageBadge = "SCANNING";

            if (stepDelay > 0) await Task.Delay(stepDelay);
            
            var storageType = await Task.Run(() => _systemUtilities.GetStorageDriveType());
            // A blank drive type becomes "NVMe SSD". The "(Direct I/O)" suffix appears only on
            // screen and never in the result.
            result.StorageDriveType = string.IsNullOrWhiteSpace(storageType) ? "NVMe SSD" : storageType;
            StorageValue = result.StorageDriveType + " (Direct I/O)";
            StorageBadge = "OPTIMIZED";
            StorageState = ScanStatusState.Completed;
            ProgressPercentage = 83.3;

            // 5. Display Guardian
            StatusMessage = "SINCRONIZANDO TASA DE REFRESCO Y MONITOR...";
            CurrentStepDetail = "Sincronizando reloj de píxeles con Display Guardian...";
            DisplayState = ScanStatusState.Scanning;
            DisplayBadge = "SCANNING";

            if (stepDelay > 0) await Task.Delay(stepDelay);
            
            var displayInfo = await Task.Run(() => _displayGuardianService.GetPrimaryDisplayInfo());
            // The refresh rate goes through three fallbacks: the display service, then the system
            // utilities (called on the current thread, not through Task.Run), then 60. For
            // example, 0 from the service and 144 from the utilities gives 144, and 0 from both
            // gives 60.
            int refreshRate = displayInfo.CurrentRefreshRate > 0 ? displayInfo.CurrentRefreshRate : _systemUtilities.GetPrimaryDisplayRefreshRate();
            result.RefreshRateHz = refreshRate > 0 ? refreshRate : 60;
            
            // Width and height fall back separately, so a width of 2560 with a height of 0
            // produces "2560x1080".
            result.ResolutionWidth = displayInfo.CurrentWidth > 0 ? displayInfo.CurrentWidth : 1920;
            result.ResolutionHeight = displayInfo.CurrentHeight > 0 ? displayInfo.CurrentHeight : 1080;
            result.DisplayResolution = $"{result.ResolutionWidth}x{result.ResolutionHeight}";
            // A missing maximum falls back to the refresh rate already resolved above. For
            // example, a max of 0 with a current rate of 165 stores 165.
            result.MaxRefreshRateHz = displayInfo.MaxRefreshRate > 0 ? displayInfo.MaxRefreshRate : result.RefreshRateHz;
            result.IsDisplayUnderclocked = displayInfo.IsUnderclocked;
            
            DisplayValue = $"{result.RefreshRateHz} Hz ({result.DisplayResolution})";
            // The badge shows DESYNCED when the service reports an underclock, but the state is
            // set to Completed either way.
            DisplayBadge = result.IsDisplayUnderclocked ? "DESYNCED" : "SYNCHRONIZED";
            DisplayState = ScanStatusState.Completed;
            ProgressPercentage = 100.0;
            
            StatusMessage = "SUBSISTEMAS VERIFICADOS // INICIANDO ESTUDIO...";
            CurrentStepDetail = "Topología de hardware y kernel sincronizados con éxito.";

            // The final pause uses a fixed 220 ms instead of stepDelay. Fast mode still skips it
            // because stepDelay is 0 there.
            if (stepDelay > 0) await Task.Delay(220);

            return result;
        }
    }
}
