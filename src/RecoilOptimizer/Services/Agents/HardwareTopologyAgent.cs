using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace RecoilOptimizer.Services.Agents;

/// <summary>
/// Agente de topología de CPU: clasifica el procesador (Intel híbrida P/E, AMD 3D V-Cache de uno o dos CCD, estándar)
/// y fija la afinidad de un juego a los núcleos óptimos (P-Cores o el CCD0 con la V-Cache).
/// </summary>
public sealed class HardwareTopologyAgent
{
    /// <summary>Clase de topología de la CPU.</summary>
    public enum CpuArchitectureType
    {
        Standard,
        IntelHybridArchitecture,
        Amd3dVCacheSingleCcd,
        Amd3dVCacheDualCcd
    }

    private const int CpuSetInformation = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(IntPtr information, uint bufferLength, out uint returnedLength, IntPtr process, uint flags);

    private readonly Action<string>? _logger;

    public HardwareTopologyAgent(Action<string>? logger)
    {
        _logger = logger;
    }

    public CpuArchitectureType DetectArchitecture(string? cpuModel)
    {
        if (string.IsNullOrWhiteSpace(cpuModel)) return CpuArchitectureType.Standard;
        if (HardwareConsensusDetector.IsIntelHybridCpu(cpuModel)) return CpuArchitectureType.IntelHybridArchitecture;
        if (HardwareConsensusDetector.IsAmdDualCcdX3d(cpuModel)) return CpuArchitectureType.Amd3dVCacheDualCcd;
        return cpuModel.Contains("X3D", StringComparison.OrdinalIgnoreCase) && cpuModel.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)
            ? CpuArchitectureType.Amd3dVCacheSingleCcd
            : CpuArchitectureType.Standard;
    }

    public string GetTopologyRecommendation(string cpuModel) => DetectArchitecture(cpuModel) switch
    {
        CpuArchitectureType.IntelHybridArchitecture => "Intel Hybrid (P+E): P-Core lock recommended for games",
        CpuArchitectureType.Amd3dVCacheDualCcd => "AMD X3D Dual-CCD: pin games to CCD0 (3D V-Cache), keep core parking",
        CpuArchitectureType.Amd3dVCacheSingleCcd => "AMD X3D Single-CCD: every core shares the 3D V-Cache",
        _ => "Standard Topology: Windows scheduling is already optimal"
    };

    /// <summary>
    /// Fija la afinidad del proceso a los P-Cores (Intel híbrida) o al CCD0 con la V-Cache (AMD X3D de dos CCD);
    /// no hace nada en las demás topologías.
    /// </summary>
    public void ApplyOptimalAffinityToProcess(int processId, string? cpuModel)
    {
        var architecture = DetectArchitecture(cpuModel);
        if (architecture is not (CpuArchitectureType.IntelHybridArchitecture or CpuArchitectureType.Amd3dVCacheDualCcd)) return;

        var cpus = ReadCpuSets().Where(c => c.Group == 0 && c.LogicalIndex < IntPtr.Size * 8).ToList();
        if (cpus.Count == 0) return;

        // P-Cores: la clase de eficiencia más alta; V-Cache: el CCD (caché L3) del procesador lógico 0
        var chosen = architecture == CpuArchitectureType.IntelHybridArchitecture
            ? cpus.Where(c => c.EfficiencyClass == cpus.Max(x => x.EfficiencyClass))
            : cpus.Where(c => c.CacheIndex == cpus.MinBy(x => x.LogicalIndex).CacheIndex);
        long mask = chosen.Aggregate(0L, (acc, c) => acc | (1L << c.LogicalIndex));
        long all = cpus.Aggregate(0L, (acc, c) => acc | (1L << c.LogicalIndex));
        if (mask == 0 || mask == all) return; // la topología real no distingue núcleos: no se limita nada

        using var process = Process.GetProcessById(processId);
        process.ProcessorAffinity = new IntPtr(mask);
        string target = architecture == CpuArchitectureType.IntelHybridArchitecture ? "P-Cores" : "CCD0 (3D V-Cache)";
        _logger?.Invoke($"[Topología] Afinidad de {process.ProcessName} (PID {processId}) fijada a {target}: máscara 0x{mask:X}.");
    }

    /// <summary>Conjuntos de CPU del sistema (GetSystemCpuSetInformation, Windows 10+); vacío si no está disponible.</summary>
    private static List<(int Group, int LogicalIndex, int CacheIndex, int EfficiencyClass)> ReadCpuSets()
    {
        var result = new List<(int, int, int, int)>();
        try
        {
            GetSystemCpuSetInformation(IntPtr.Zero, 0, out uint length, IntPtr.Zero, 0);
            if (length == 0) return result;
            IntPtr buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetSystemCpuSetInformation(buffer, length, out length, IntPtr.Zero, 0)) throw new Win32Exception();
                // SYSTEM_CPU_SET_INFORMATION: Size(4) Type(4) Id(4) Group(2) LogicalProcessorIndex(1) CoreIndex(1)
                // LastLevelCacheIndex(1) NumaNodeIndex(1) EfficiencyClass(1)...
                for (int offset = 0; offset < length;)
                {
                    int size = Marshal.ReadInt32(buffer, offset);
                    if (size <= 0) break;
                    if (Marshal.ReadInt32(buffer, offset + 4) == CpuSetInformation)
                    {
                        result.Add((Marshal.ReadInt16(buffer, offset + 12), Marshal.ReadByte(buffer, offset + 14),
                            Marshal.ReadByte(buffer, offset + 16), Marshal.ReadByte(buffer, offset + 18)));
                    }
                    offset += size;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or Win32Exception)
        {
            result.Clear();
        }
        return result;
    }
}
