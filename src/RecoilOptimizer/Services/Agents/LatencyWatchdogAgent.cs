using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services.Agents;

/// <summary>
/// Agente watchdog estilo iSLC: mide en segundo plano el jitter del temporizador del kernel y, activado,
/// purga la lista standby de memoria cuando crece y la memoria libre baja (NtSetSystemInformation, MemoryPurgeStandbyList).
/// </summary>
public sealed class LatencyWatchdogAgent
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const int CycleIntervalMs = 5000;
    private const long MinStandbyBytesToPurge = 1024L * 1024 * 1024;
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x8;
    private const int SePrivilegeEnabled = 0x2;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public int PrivilegeCount;
        public long Luid;
        public int Attributes;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int systemInformationClass, ref int systemInformation, int length);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int systemInformationClass, IntPtr systemInformation, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    private readonly ISystemUtilities _systemUtilities;
    private readonly Action<string>? _logger;
    private readonly object _purgeLock = new();
    private bool? _privilegeEnabled;
    private double _installedRamGb;

    public LatencyWatchdogAgent(ISystemUtilities systemUtilities, Action<string>? logger)
    {
        _systemUtilities = systemUtilities ?? throw new ArgumentNullException(nameof(systemUtilities));
        _logger = logger;
        new Thread(WatchLoop) { IsBackground = true, Name = "Recoil latency watchdog" }.Start();
    }

    /// <summary>Idioma de los textos ("ES"/"EN").</summary>
    public string CurrentLanguage { get; set; } = "ES";

    /// <summary>Activa la purga automática de la lista standby (iSLC).</summary>
    public bool IsEnabled { get; set; }

    /// <summary>Último jitter medido del temporizador del kernel en µs (0 = aún sin medir).</summary>
    public int KernelJitterMicroseconds { get; private set; }

    /// <summary>Jitter en µs y su texto de estado; se lanza desde un hilo de fondo.</summary>
    public event Action<int, string>? JitterUpdated;

    /// <summary>Purga la lista standby ahora, sin esperar a los umbrales.</summary>
    public void TriggerManualPurge() => _ = Task.Run(() => PurgeStandbyList());

    /// <summary>Texto de estado para un jitter dado, p. ej. "⚡ 12 µs | Jitter Mínimo".</summary>
    public static string FormatJitterStatus(int jitterMicroseconds, string language)
    {
        bool isEs = string.Equals(language, "ES", StringComparison.OrdinalIgnoreCase);
        return jitterMicroseconds switch
        {
            < 20 => $"⚡ {jitterMicroseconds} µs | {(isEs ? "Jitter Mínimo" : "Minimal Jitter")}",
            < 50 => $"✅ {jitterMicroseconds} µs | {(isEs ? "Jitter Bajo" : "Low Jitter")}",
            < 100 => $"⚠️ {jitterMicroseconds} µs | {(isEs ? "Jitter Moderado" : "Moderate Jitter")}",
            _ => $"🔥 {jitterMicroseconds} µs | {(isEs ? "Jitter Alto" : "High Jitter")}"
        };
    }

    private void WatchLoop()
    {
        while (true)
        {
            // Jitter = desviación típica del retraso de despertar en esperas de 1 ms
            double[] delays = LatencyDiagnosticService.SampleTimerDelays(200, CancellationToken.None);
            if (delays.Length > 1)
            {
                double mean = delays.Average();
                int jitter = (int)Math.Round(Math.Sqrt(delays.Average(d => (d - mean) * (d - mean))));
                KernelJitterMicroseconds = jitter;
                JitterUpdated?.Invoke(jitter, FormatJitterStatus(jitter, CurrentLanguage));
            }

            if (IsEnabled && ShouldPurge())
            {
                PurgeStandbyList();
            }
            Thread.Sleep(CycleIntervalMs);
        }
    }

    /// <summary>Umbrales iSLC: lista standby de al menos 1 GB y memoria libre por debajo de la mitad de la RAM instalada.</summary>
    private bool ShouldPurge()
    {
        if (_installedRamGb <= 0) _installedRamGb = _systemUtilities.GetSystemRamGb();
        lock (_purgeLock)
        {
            _privilegeEnabled ??= EnableProfilePrivilege();
        }
        var (standbyBytes, freeBytes) = ReadMemoryLists();
        return standbyBytes >= MinStandbyBytesToPurge && _installedRamGb > 0
            && freeBytes < _installedRamGb * 1024 * 1024 * 1024 / 2;
    }

    private void PurgeStandbyList()
    {
        bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);
        lock (_purgeLock)
        {
            _privilegeEnabled ??= EnableProfilePrivilege();
            if (_privilegeEnabled != true)
            {
                _logger?.Invoke(isEs
                    ? "[Watchdog iSLC] No se puede purgar la lista standby: se requieren privilegios de administrador."
                    : "[iSLC Watchdog] Cannot purge the standby list: administrator privileges are required.");
                return;
            }

            long before = ReadMemoryLists().StandbyBytes;
            int command = MemoryPurgeStandbyList;
            int status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
            long freedMb = Math.Max(0, before - ReadMemoryLists().StandbyBytes) / (1024 * 1024);
            _logger?.Invoke(status == 0
                ? (isEs ? $"[Watchdog iSLC] Lista standby purgada: {freedMb} MB liberados." : $"[iSLC Watchdog] Standby list purged: {freedMb} MB released.")
                : (isEs ? $"[Watchdog iSLC] Falló la purga de la lista standby (NTSTATUS 0x{status:X8})." : $"[iSLC Watchdog] Standby list purge failed (NTSTATUS 0x{status:X8})."));
        }
    }

    /// <summary>Bytes en la lista standby y en las listas libre/cero (SYSTEM_MEMORY_LIST_INFORMATION); ceros si no se puede leer.</summary>
    private static (long StandbyBytes, long FreeBytes) ReadMemoryLists()
    {
        // ZeroPageCount, FreePageCount, Modified, ModifiedNoWrite, Bad, PageCountByPriority[8], RepurposedPagesByPriority[8], ModifiedPageFile
        const int fields = 22;
        IntPtr buffer = Marshal.AllocHGlobal(fields * IntPtr.Size);
        try
        {
            if (NtQuerySystemInformation(SystemMemoryListInformation, buffer, fields * IntPtr.Size, out _) != 0) return (0, 0);
            long Pages(int index) => Marshal.ReadIntPtr(buffer, index * IntPtr.Size).ToInt64() * Environment.SystemPageSize;
            long standby = Enumerable.Range(5, 8).Sum(Pages);
            return (standby, Pages(0) + Pages(1));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Habilita SeProfileSingleProcessPrivilege, necesario para consultar y purgar las listas de memoria.</summary>
    private static bool EnableProfilePrivilege()
    {
        if (!OpenProcessToken(new IntPtr(-1), TokenAdjustPrivileges | TokenQuery, out IntPtr token)) return false;
        try
        {
            if (!LookupPrivilegeValueW(null, "SeProfileSingleProcessPrivilege", out long luid)) return false;
            var privileges = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == 0; // ERROR_NOT_ALL_ASSIGNED si el token no tiene el privilegio
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
