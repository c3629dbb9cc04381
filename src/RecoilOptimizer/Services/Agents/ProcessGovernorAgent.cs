using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services.Agents
{
    /// <summary>
    /// Agente de gobierno de procesos que detecta en tiempo real el lanzamiento de juegos competitivos,
    /// eleva sus prioridades de CPU y E/S a nivel de núcleo y delega la asignación de afinidad
    /// al <see cref="HardwareTopologyAgent"/> para enrutamiento de hilos en núcleos P-Cores o X3D-CCD.
    /// </summary>
    public sealed class ProcessGovernorAgent : IDisposable
    {
        private readonly object _syncRoot = new();
        private readonly HashSet<string> _targetGames = new(StringComparer.OrdinalIgnoreCase)
        {
            "cs2",
            "csgo",
            "valorant",
            "valorant-win64-shipping",
            "fortniteclient-win64-shipping",
            "fortniteclient-win64-shipping_be",
            "cod",
            "overwatch",
            "r5apex",
            "rainbowsix",
            "rainbowsix_vulkan",
            "pubg",
            "tslgame",
            "league of legends",
            "dota2"
        };

        private readonly ISystemUtilities _systemUtilities;
        private readonly HardwareTopologyAgent? _topologyAgent;
        private readonly LatencyWatchdogAgent? _watchdogAgent;
        private readonly Action<string>? _logger;

        private string? _cpuModel;
        private CancellationTokenSource? _cts;
        private Task? _monitorTask;
        private bool _isRunning;
        private string? _activeGameName;
        private int? _activeGamePid;
        private string? _previousPowerPlanGuid;

        private const int ProcessIoPriority = 33; // ProcessIoPriority in NtSetInformationProcess

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtSetInformationProcess(IntPtr ProcessHandle, int ProcessInformationClass, ref int ProcessInformation, int ProcessInformationLength);

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr UserRootPowerKey, out IntPtr ActivePolicyGuid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>Gets a value indicating whether the process governor is currently scanning for target games.</summary>
        public bool IsRunning => _isRunning;

        /// <summary>Gets the name of the currently detected active game, or null if no game is running.</summary>
        public string? ActiveGameName => _activeGameName;

        /// <summary>Gets a snapshot of the tracked competitive game executables.</summary>
        public IReadOnlyCollection<string> TargetGames
        {
            get
            {
                lock (_syncRoot)
                {
                    return _targetGames.ToList();
                }
            }
        }

        /// <summary>
        /// Inicializa una nueva instancia de <see cref="ProcessGovernorAgent"/>.
        /// </summary>
        /// <param name="systemUtilities">Utilidades del sistema para gestión de planes de energía.</param>
        /// <param name="logger">Acción para registrar mensajes de estado en la consola/log.</param>
        public ProcessGovernorAgent(ISystemUtilities systemUtilities, Action<string>? logger = null)
            : this(systemUtilities, null, null, logger)
        {
        }

        /// <summary>
        /// Inicializa una nueva instancia de <see cref="ProcessGovernorAgent"/> con limitación topológica X3D y purga RAM.
        /// </summary>
        /// <param name="systemUtilities">Utilidades del sistema para gestión de planes de energía.</param>
        /// <param name="topologyAgent">Agente de topología de hardware para afinidad de procesos X3D.</param>
        /// <param name="watchdogAgent">Agente watchdog para purga dinámica de memoria de alta prioridad.</param>
        /// <param name="logger">Acción para registrar mensajes de estado en la consola/log.</param>
        public ProcessGovernorAgent(ISystemUtilities systemUtilities, HardwareTopologyAgent? topologyAgent, LatencyWatchdogAgent? watchdogAgent, Action<string>? logger = null)
        {
            _systemUtilities = systemUtilities ?? throw new ArgumentNullException(nameof(systemUtilities));
            _topologyAgent = topologyAgent;
            _watchdogAgent = watchdogAgent;
            _logger = logger;
        }

        /// <summary>
        /// Establece el modelo de CPU cargado dinámicamente del hardware real para enrutamiento topológico preciso.
        /// </summary>
        /// <param name="cpuModel">Modelo de procesador detectado por WMI/CIM (ej: AMD Ryzen 7 7800X3D).</param>
        public void SetCpuModel(string cpuModel)
        {
            lock (_syncRoot)
            {
                _cpuModel = cpuModel;
            }
        }

        /// <summary>
        /// Agrega un ejecutable (nombre de proceso sin extensión, o con extensión) a la lista de juegos monitoreados.
        /// </summary>
        /// <param name="processName">Nombre o nombre-con-extensión del proceso en Windows.</param>
        public void RegisterTargetGame(string processName)
        {
            lock (_syncRoot)
            {
                string cleanName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? processName[..^4]
                    : processName;
                _targetGames.Add(cleanName);
            }
        }

        /// <summary>
        /// Inicia el bucle asíncrono de escaneo de procesos en segundo plano cada 3.5 segundos.
        /// </summary>
        public void Start()
        {
            lock (_syncRoot)
            {
                if (_monitorTask is { IsCompleted: false })
                {
                    return;
                }

                _isRunning = true;
                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;

                _monitorTask = Task.Run(async () =>
                {
                    _logger?.Invoke("[Detector de Juegos] Monitor de procesos activo. Supervisando sesiones gaming competitivas...");
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            ScanOnce();
                            // Configurar espera de 3.5 segundos
                            await Task.Delay(3500, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (ObjectDisposedException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger?.Invoke($"[Detector de Juegos] Excepción durante escaneo: {ex.Message}");
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }

                            try
                            {
                                await Task.Delay(3000, token).ConfigureAwait(false);
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }

                    _logger?.Invoke("[Detector de Juegos] Monitor de procesos detenido.");
                }, token);
            }
        }

        /// <summary>
        /// Detiene de manera segura el monitor de procesos en segundo plano y restaura los planes de energía editables.
        /// </summary>
        public void Stop()
        {
            lock (_syncRoot)
            {
                _isRunning = false;

                // _cts queda cancelado: un escaneo que esperaba el bloqueo no vuelve a detectar el juego
                CancellationTokenSource? cts = _cts;
                try
                {
                    cts?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                cts?.Dispose();

                _monitorTask = null;

                // Restaurar plan de energía previo si se cambió para un juego activo que seguimos monitoreando
                if (_activeGameName != null)
                {
                    if (_previousPowerPlanGuid != null)
                    {
                        _systemUtilities.ActivatePowerPlanByRegex(_previousPowerPlanGuid);
                    }
                    _previousPowerPlanGuid = null;
                    _activeGameName = null;
                    _activeGamePid = null;
                }
            }
        }

        private string? GetCurrentPowerPlanGuid()
        {
            try
            {
                uint result = PowerGetActiveScheme(IntPtr.Zero, out IntPtr ptr);
                if (result == 0 && ptr != IntPtr.Zero)
                {
                    try
                    {
                        Guid planGuid = Marshal.PtrToStructure<Guid>(ptr);
                        return planGuid.ToString();
                    }
                    finally
                    {
                        LocalFree(ptr);
                    }
                }
            }
            catch (Exception)
            {
                // Fail-safe si falla la consulta de energía
            }
            return null;
        }

        /// <summary>
        /// Ejecuta un escaneo único de procesos en ejecución e identifica juegos competitivos activos.
        /// </summary>
        /// <returns>El nombre del proceso detectado como juego activo, o <c>null</c> si no se ha detectado.</returns>
        public string? ScanOnce()
        {
            lock (_syncRoot)
            {
                if (_cts is { IsCancellationRequested: true })
                {
                    return null;
                }

                // Comprobar si el proceso guardado sigue vivo
                if (_activeGamePid.HasValue)
                {
                    bool stillRunning = false;
                    try
                    {
                        using Process proc = Process.GetProcessById(_activeGamePid.Value);
                        if (_targetGames.Contains(proc.ProcessName))
                        {
                            try
                            {
                                stillRunning = !proc.HasExited;
                                if (stillRunning && proc.PriorityClass != ProcessPriorityClass.High)
                                {
                                    try { proc.PriorityClass = ProcessPriorityClass.High; } catch { }
                                }
                            }
                            catch (Win32Exception wex) when (wex.NativeErrorCode == 5)
                            {
                                // Acceso denegado: el proceso está protegido por kernel-level Anti-Cheat
                                stillRunning = true;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        stillRunning = false;
                    }
                    catch (InvalidOperationException)
                    {
                        stillRunning = false;
                    }
                    catch
                    {
                        stillRunning = false;
                    }

                    if (!stillRunning)
                    {
                        if (_previousPowerPlanGuid != null)
                        {
                            string cachedPrevGuid = _previousPowerPlanGuid;
                            _logger?.Invoke($"[Detector de Juegos] Sesión de juego finalizada: {_activeGameName} (PID {_activeGamePid}). Restaurando plan de energía ({cachedPrevGuid})...");
                            _systemUtilities.ActivatePowerPlanByRegex(cachedPrevGuid);
                            _previousPowerPlanGuid = null;
                        }
                        _activeGameName = null;
                        _activeGamePid = null;
                    }
                }

                // Si no hay juego activo, buscar uno nuevo en ejecución
                if (!_activeGamePid.HasValue)
                {
                    Process[]? processes = null;
                    try
                    {
                        processes = Process.GetProcesses();
                        foreach (Process p in processes)
                        {
                            try
                            {
                                bool isRunning = false;
                                if (_targetGames.Contains(p.ProcessName))
                                {
                                    try
                                    {
                                        isRunning = !p.HasExited;
                                    }
                                    catch (Win32Exception wex) when (wex.NativeErrorCode == 5)
                                    {
                                        // Acceso denegado: protegido por Anti-Cheat
                                        isRunning = true;
                                    }
                                }

                                if (isRunning)
                                {
                                    _activeGameName = p.ProcessName;
                                    _activeGamePid = p.Id;

                                    // 1. Aplicar prioridad de CPU High
                                    try
                                    {
                                        if (p.PriorityClass != ProcessPriorityClass.High)
                                        {
                                            p.PriorityClass = ProcessPriorityClass.High;
                                            _logger?.Invoke($"[Detector de Juegos] Prioridad de CPU elevada a HIGH para {p.ProcessName} (PID {p.Id}).");
                                        }
                                    }
                                    catch (Win32Exception wex) when (wex.NativeErrorCode == 5)
                                    {
                                        _logger?.Invoke($"[Detector de Juegos] Nota: Proceso protegido por Anti-Cheat (acceso restringido a prioridad CPU) para {p.ProcessName}.");
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger?.Invoke($"[Detector de Juegos] Nota: No se pudo asignar prioridad High a {p.ProcessName}: {ex.Message}");
                                    }

                                    // 2. Emular Process Lasso: aplicar prioridad de E/S (I/O) HIGH nativa
                                    try
                                    {
                                        int ioPriority = 3; // PhIoPriorityHigh
                                        int status = NtSetInformationProcess(p.Handle, ProcessIoPriority, ref ioPriority, sizeof(int));
                                        if (status == 0)
                                        {
                                            _logger?.Invoke($"[Detector de Juegos] Prioridad de E/S elevada a HIGH para {p.ProcessName} (PID {p.Id}).");
                                        }
                                    }
                                    catch (Win32Exception wex) when (wex.NativeErrorCode == 5)
                                    {
                                        _logger?.Invoke($"[Detector de Juegos] Nota: Proceso protegido por Anti-Cheat (acceso restringido a handle de E/S) para {p.ProcessName}.");
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger?.Invoke($"[Detector de Juegos] Nota: No se pudo asignar prioridad de E/S High a {p.ProcessName}: {ex.Message}");
                                    }

                                    // 3. Limitación topológica X3D y afinidad P-cores
                                    try
                                    {
                                        _topologyAgent?.ApplyOptimalAffinityToProcess(p.Id, _cpuModel);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger?.Invoke($"[Detector de Juegos] Nota: No se pudo aplicar afinidad de núcleos a {p.ProcessName}: {ex.Message}");
                                    }

                                    // Activar plan RekOS salvo en portátiles o CPUs AMD Dual-CCD X3D
                                    bool isLaptop = _systemUtilities.IsLaptop();
                                    bool isDualCcdX3d = _topologyAgent?.DetectArchitecture(_cpuModel) == HardwareTopologyAgent.CpuArchitectureType.Amd3dVCacheDualCcd;
                                    if (!isLaptop && !isDualCcdX3d)
                                    {
                                        _previousPowerPlanGuid = GetCurrentPowerPlanGuid() ?? "381b4222";
                                        _logger?.Invoke($"[Detector de Juegos] Activando plan RekOS Extreme para sesión competitiva: {p.ProcessName} (Plan previo guardado: {_previousPowerPlanGuid ?? "381b4222"})...");
                                        _systemUtilities.ActivatePowerPlanByRegex("RekOS");
                                    }
                                    else
                                    {
                                        string reason = isLaptop
                                            ? "Dispositivo portátil detectado (previniendo sobrecalentamiento y descarga acelerada)"
                                            : "Procesador AMD Dual-CCD X3D detectado (preservando CPPC y core parking óptimo en CCD0)";
                                        _logger?.Invoke($"[Detector de Juegos] {reason}: manteniendo plan Equilibrado estándar.");
                                    }

                                    // 4. Purgar RAM dinámica justo en el instante del lanzamiento del juego
                                    try
                                    {
                                        _watchdogAgent?.TriggerManualPurge();
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    break;
                                }
                            }
                            catch
                            {
                                // Ignorar procesos inaccesibles (Access Denied, Process Exited, etc.)
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Invoke($"[Detector de Juegos] Error en enumeración de procesos: {ex.Message}");
                    }
                    finally
                    {
                        if (processes != null)
                        {
                            foreach (var p in processes)
                            {
                                try { p.Dispose(); } catch { }
                            }
                        }
                    }
                }

                return _activeGameName;
            }
        }

        /// <summary>
        /// Libera los recursos utilizados y detiene los monitores en segundo plano.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
