/*
 * Collects the detected traits of one machine, covering processor, graphics, memory, storage,
 * motherboard, Windows and power, as independently settable properties. Only TotalMemoryGb and
 * IsHdd are computed, and both read other fields at each access, so they follow later assignments.
 */
using System;

namespace RecoilOptimizer.Models;

/// <summary>
/// Perfil técnico de hardware detectado en el sistema.
/// Contiene el núcleo lógico mapeado, fabricantes de GPU, topología CCD/V-Cache y parámetros del sistema operativo.
/// </summary>
public class HardwareProfile
{
    public string CpuName { get; set; } = string.Empty;
    public int PhysicalCores { get; set; }
    public int LogicalProcessors { get; set; }
    public bool IsAmd { get; set; }
    public bool IsIntel { get; set; }
    public bool Has3dVcache { get; set; }
    public bool HasHybridArchitecture { get; set; }
    public bool IsDualCcdX3d { get; set; }

    public string GpuName { get; set; } = string.Empty;
    public bool IsNvidia { get; set; }
    public bool IsAmdGpu { get; set; }
    public bool IsIntelGpu { get; set; }
    public bool IsIntelArc { get; set; }
    public bool IsVirtualGpu { get; set; }
    public string DriverVersion { get; set; } = string.Empty;

    public ulong TotalMemoryBytes { get; set; }
    /// <summary>
    /// Divides by 1024³, giving binary gigabytes: 17179869184 bytes reads as 16.0, and 0 bytes as
    /// 0.
    /// </summary>
    public double TotalMemoryGb => TotalMemoryBytes / (1024.0 * 1024.0 * 1024.0);
    public string RamSpeedMhz { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "SSD", so a profile whose drive type is never set counts as non-mechanical.
    /// </summary>
    public string SystemDriveType { get; set; } = "SSD";
    public bool IsNvme { get; set; }
    /// <summary>
    /// Matches "HDD" or "Mecánico" anywhere in the text, ignoring case; the default "SSD", a value
    /// like "NVMe SSD", or null all yield false.
    /// </summary>
    public bool IsHdd => SystemDriveType != null && (SystemDriveType.Contains("HDD", StringComparison.OrdinalIgnoreCase) || SystemDriveType.Contains("Mecánico", StringComparison.OrdinalIgnoreCase));

    public string MotherboardManufacturer { get; set; } = string.Empty;
    public string MotherboardProduct { get; set; } = string.Empty;
    public string BiosVersion { get; set; } = string.Empty;

    public string WindowsVersion { get; set; } = string.Empty;
    public uint WindowsBuild { get; set; }
    public bool IsWindows11 { get; set; }

    public bool IsLaptop { get; set; }
    public bool HasBattery { get; set; }
}
