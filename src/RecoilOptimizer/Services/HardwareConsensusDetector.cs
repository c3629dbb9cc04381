using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RecoilOptimizer.Services;

/// <summary>
/// Identificación robusta del hardware cruzando varias fuentes (WMI, registro, Win32) con valor de respaldo,
/// y reglas de familia de CPU (AMD X3D de doble CCD, Intel híbrida) y de adaptadores de pantalla virtuales.
/// </summary>
public static class HardwareConsensusDetector
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);

    private static readonly string[] VirtualDisplayMarkers =
    {
        "Microsoft Basic Display", "Microsoft Basic Render", "Microsoft Remote Display", "Microsoft Hyper-V", "Hyper-V Video",
        "VirtualBox", "VMware SVGA", "VMware", "Parsec", "Virtual Display", "Virtual Monitor", "Citrix", "QXL", "Red Hat",
        "IddSampleDriver", "spacedesk", "Remote Display Adapter"
    };

    /// <summary>
    /// Nombre de CPU en el que coinciden WMI (Win32_Processor) y el registro (CentralProcessor\0);
    /// si discrepan gana el más descriptivo; sin fuentes, el valor de respaldo.
    /// </summary>
    public static string DetectCpuConsensus(string fallback)
    {
        var candidates = new List<string>();
        foreach (var mo in SystemUtilities.QueryWmi(@"root\CIMV2", "SELECT Name FROM Win32_Processor"))
        {
            candidates.Add(Normalize(mo["Name"]?.ToString()));
            break; // el primer zócalo basta: todos llevan el mismo modelo
        }
        candidates.Add(Normalize(SystemUtilities.ReadHklm(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.ToString()));

        string? agreed = candidates.Where(c => c.Length > 0)
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .Select(g => g.Key)
            .FirstOrDefault();
        return agreed ?? fallback;
    }

    /// <summary>
    /// GB de RAM: la memoria instalada (kernel32 o módulos WMI Win32_PhysicalMemory) cuando concuerda con la visible
    /// para Windows (GlobalMemoryStatusEx, ±15 %); si no, la visible; sin fuentes, el valor de respaldo.
    /// </summary>
    public static double DetectRamGbConsensus(double fallbackGb)
    {
        const double bytesPerGb = 1024d * 1024d * 1024d;
        double visible = 0, installed = 0, modules = 0;
        try
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref status)) visible = status.ullTotalPhys / bytesPerGb;
            if (GetPhysicallyInstalledSystemMemory(out ulong kb)) installed = kb / (1024d * 1024d);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        foreach (var mo in SystemUtilities.QueryWmi(@"root\CIMV2", "SELECT Capacity FROM Win32_PhysicalMemory"))
        {
            if (ulong.TryParse(mo["Capacity"]?.ToString(), out ulong capacity)) modules += capacity / bytesPerGb;
        }

        double gb = new[] { installed, modules }
            .FirstOrDefault(v => v > 0 && (visible <= 0 || Math.Abs(v - visible) <= v * 0.15));
        if (gb <= 0) gb = visible;
        return gb > 0 ? Math.Round(gb, 1) : fallbackGb;
    }

    /// <summary>
    /// True para Ryzen 3D V-Cache de dos CCD (7900X3D, 7950X3D, 9900X3D, 9950X3D, 7945HX3D...: segunda cifra del modelo 9),
    /// donde solo uno de los CCD lleva la caché. Más de 8 núcleos / 16 hilos (0 = desconocido) también implica dos CCD.
    /// </summary>
    public static bool IsAmdDualCcdX3d(string cpuName, int physicalCores = 0, int logicalProcessors = 0)
    {
        var model = Regex.Match(cpuName ?? string.Empty, @"\d(\d)\d{2}[A-Z]*X3D", RegexOptions.IgnoreCase);
        if (!model.Success || !Regex.IsMatch(cpuName!, @"\b(AMD|Ryzen)\b", RegexOptions.IgnoreCase)) return false;

        var coreText = Regex.Match(cpuName!, @"(\d+)-Core", RegexOptions.IgnoreCase);
        int namedCores = coreText.Success ? int.Parse(coreText.Groups[1].Value) : 0;
        return model.Groups[1].Value == "9" || Math.Max(physicalCores, namedCores) > 8 || logicalProcessors > 16;
    }

    /// <summary>
    /// True para CPUs Intel híbridas (P-Cores + E-Cores): Core Ultra y Core i5/i7/i9 de 12.ª a 14.ª generación,
    /// salvo los modelos de escritorio solo P-Core (i3-12100/13100/14100, i5-12400/12500/12600 sin K).
    /// </summary>
    public static bool IsIntelHybridCpu(string cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName)) return false;
        if (Regex.IsMatch(cpuName, @"Core\s*(\(TM\)\s*)?Ultra\s*[3579]", RegexOptions.IgnoreCase)) return true;

        var m = Regex.Match(cpuName, @"\bi([3579])-(\d{4,5})([A-Z]*)", RegexOptions.IgnoreCase);
        if (!m.Success) return false;

        int tier = m.Groups[1].Value[0] - '0';
        string number = m.Groups[2].Value;
        string suffix = m.Groups[3].Value.ToUpperInvariant();
        int generation = int.Parse(number[..2]);
        if (generation < 12 || generation > 14) return false;

        bool desktop = number.Length == 5 && !suffix.Contains('H') && !suffix.Contains('P') && !suffix.Contains('U');
        if (desktop && tier == 3) return false;
        if (desktop && tier == 5 && generation == 12 && !suffix.Contains('K')) return false;
        return true;
    }

    /// <summary>
    /// True para adaptadores virtuales o básicos (Microsoft Basic Display, VirtualBox, VMware SVGA, Hyper-V,
    /// Parsec y otros controladores de pantalla virtual).
    /// </summary>
    public static bool IsVirtualDisplay(string gpuName) =>
        !string.IsNullOrWhiteSpace(gpuName)
        && VirtualDisplayMarkers.Any(marker => gpuName.Contains(marker, StringComparison.OrdinalIgnoreCase));

    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : Regex.Replace(value.Trim(), @"\s+", " ");
}
