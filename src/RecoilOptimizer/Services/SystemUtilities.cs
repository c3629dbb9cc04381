using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Datos del equipo y de Windows (WMI, registro, Win32) y acciones del sistema
/// (planes de energía con powercfg, punto de restauración, script de reversión).
/// </summary>
public sealed class SystemUtilities : ISystemUtilities
{
    private const string NtCurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string GuidPattern = @"[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}";
    private static readonly int[] PortableChassisTypes = { 8, 9, 10, 11, 14, 30, 31, 32 };
    private static readonly string[] BcdTimerSettings = { "useplatformclock", "useplatformtick", "disabledynamictick", "tscsyncpolicy" };
    private static readonly Lazy<RegistryService> Registry = new(() => new RegistryService());

    private readonly IProcessRunner _processRunner;

    /// <summary>Instancia compartida.</summary>
    public static ISystemUtilities Default { get; } = new SystemUtilities();

    public SystemUtilities(IProcessRunner? processRunner = null)
    {
        _processRunner = processRunner ?? new SystemProcessRunner();
    }

    public string GetOperatingSystemName()
    {
        int build = GetWindowsBuildNumber();
        string? product = ReadHklm(NtCurrentVersionKey, "ProductName")?.ToString();
        if (string.IsNullOrWhiteSpace(product)) return RuntimeInformation.OSDescription;

        // ProductName sigue diciendo "Windows 10" en Windows 11
        if (build >= 22000) product = product.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        string? release = ReadHklm(NtCurrentVersionKey, "DisplayVersion")?.ToString()
            ?? ReadHklm(NtCurrentVersionKey, "ReleaseId")?.ToString()
            ?? ReadHklm(NtCurrentVersionKey, "CSDVersion")?.ToString();
        return string.IsNullOrWhiteSpace(release) ? $"{product} (Build {build})" : $"{product} {release} (Build {build})";
    }

    public int GetWindowsBuildNumber() =>
        int.TryParse(ReadHklm(NtCurrentVersionKey, "CurrentBuildNumber")?.ToString(), out int build) ? build : Environment.OSVersion.Version.Build;

    public bool IsWindows11() => GetWindowsBuildNumber() >= 22000;

    public string GetCpuModel() => HardwareConsensusDetector.DetectCpuConsensus(string.Empty);

    public string GetGpuModel()
    {
        // Orden estable: primero las GPU dedicadas, luego las integradas y al final los adaptadores virtuales
        return QueryWmi(@"root\CIMV2", "SELECT Name FROM Win32_VideoController")
            .Select(mo => mo["Name"]?.ToString()?.Trim() ?? string.Empty)
            .Where(name => name.Length > 0)
            .OrderByDescending(name => HardwareConsensusDetector.IsVirtualDisplay(name) ? 0
                : Regex.IsMatch(name, @"NVIDIA|GeForce|Quadro|Radeon\s+(RX|Pro)|\bArc\b", RegexOptions.IgnoreCase) ? 2 : 1)
            .FirstOrDefault() ?? string.Empty;
    }

    public string GetSystemRam()
    {
        double gb = GetSystemRamGb();
        return gb > 0 ? gb.ToString("0.#", CultureInfo.InvariantCulture) + " GB" : string.Empty;
    }

    public double GetSystemRamGb() => HardwareConsensusDetector.DetectRamGbConsensus(0);

    public string GetStorageDriveType()
    {
        const string storageScope = @"root\Microsoft\Windows\Storage";
        string letter = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C").TrimEnd('\\', ':');
        foreach (var partition in QueryWmi(storageScope, $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{letter}'"))
        {
            foreach (var disk in QueryWmi(storageScope, $"SELECT MediaType, BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{partition["DiskNumber"]}'"))
            {
                int bus = Convert.ToInt32(disk["BusType"] ?? 0, CultureInfo.InvariantCulture);
                int media = Convert.ToInt32(disk["MediaType"] ?? 0, CultureInfo.InvariantCulture);
                return (bus, media) switch
                {
                    (17, _) => "NVMe SSD",
                    (12, _) => "SD Card",
                    (13, _) => "eMMC",
                    (_, 4) => "SSD",
                    (_, 3) => "HDD",
                    _ => string.Empty
                };
            }
        }
        return string.Empty;
    }

    public int GetPrimaryDisplayRefreshRate() => new DisplayGuardianService().GetPrimaryDisplayInfo().CurrentRefreshRate;

    public bool IsLaptop()
    {
        var chassis = QueryWmi(@"root\CIMV2", "SELECT ChassisTypes FROM Win32_SystemEnclosure")
            .SelectMany(mo => mo["ChassisTypes"] as ushort[] ?? Array.Empty<ushort>())
            .ToList();
        // 1 = Other, 2 = Unknown: sin chasis conocido decide la batería del sistema
        if (chassis.Any(type => type > 2)) return chassis.Any(type => PortableChassisTypes.Contains(type));
        return QueryWmi(@"root\CIMV2", "SELECT DeviceID FROM Win32_Battery").Count > 0;
    }

    public bool IsBitLockerActive()
    {
        string drive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:").TrimEnd('\\');
        return QueryWmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{drive}'")
            .Any(mo => Convert.ToInt32(mo["ProtectionStatus"] ?? 0, CultureInfo.InvariantCulture) == 1);
    }

    public bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public bool ActivatePowerPlanByRegex(string namePattern)
    {
        Regex pattern;
        try
        {
            pattern = new Regex(namePattern, RegexOptions.IgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Líneas de "powercfg /list": "<GUID>  (<nombre>) *", con el texto previo según el idioma de Windows
        string? list = RunProcess("powercfg", "/list");
        if (list is null) return false;
        foreach (Match plan in Regex.Matches(list, $@"({GuidPattern})\s*\(([^)\r\n]*)\)"))
        {
            if (pattern.IsMatch(plan.Groups[1].Value) || pattern.IsMatch(plan.Groups[2].Value))
            {
                return RunProcess("powercfg", $"/setactive {plan.Groups[1].Value}") is not null;
            }
        }
        return false;
    }

    public bool CreateRestorePoint(string description)
    {
        try
        {
            using var systemRestore = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var parameters = systemRestore.GetMethodParameters("CreateRestorePoint");
            parameters["Description"] = description;
            parameters["RestorePointType"] = 12u; // MODIFY_SETTINGS
            parameters["EventType"] = 100u;       // BEGIN_SYSTEM_CHANGE
            using var result = systemRestore.InvokeMethod("CreateRestorePoint", parameters, null);
            return Convert.ToUInt32(result?["ReturnValue"] ?? 1u, CultureInfo.InvariantCulture) == 0;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return false; // Protección del sistema (VSS) desactivada o sin permisos
        }
    }

    public bool GenerateRevertCommandsScript(string outputPath)
    {
        try
        {
            Directory.CreateDirectory(outputPath);
            var script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine($"REM Recoil Optimizer - revert commands ({DateTime.Now:yyyy-MM-dd HH:mm})");
            script.AppendLine("net session >nul 2>&1 || (echo Ejecutar como administrador / Run as administrator & pause & exit /b 1)");

            script.AppendLine("REM Servicios: tipo de inicio al generar el script / Services: start type when this script was made");
            foreach (var service in ServiceController.GetServices())
            {
                using (service)
                {
                    try
                    {
                        script.AppendLine($"sc config \"{service.ServiceName}\" start= {ServiceManager.GetScStartMode(service)} >nul");
                    }
                    catch (InvalidOperationException)
                    {
                        // servicio sin acceso o eliminado durante la enumeración
                    }
                }
            }

            script.AppendLine("REM Temporizadores BCD / BCD timers");
            // Solo se copian valores no traducidos por bcdedit; el resto vuelve al valor por defecto de Windows
            string bcd = RunProcess("bcdedit", "/enum {current}") ?? string.Empty;
            foreach (string setting in BcdTimerSettings)
            {
                var current = Regex.Match(bcd, $@"^{setting}\s+(yes|no|on|off|true|false|default|legacy|enhanced)\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                script.AppendLine(current.Success
                    ? $"bcdedit /set {setting} {current.Groups[1].Value}"
                    : $"bcdedit /deletevalue {setting} >nul 2>&1");
            }

            script.AppendLine("REM Plan de energia activo / Active power plan");
            var activePlan = Regex.Match(RunProcess("powercfg", "/getactivescheme") ?? string.Empty, GuidPattern);
            script.AppendLine($"powercfg /setactive {(activePlan.Success ? activePlan.Value : "381b4222-f694-41f0-9685-ff5bb260df2e")}");
            script.AppendLine("echo Reversion completada, reinicia el equipo. / Revert complete, restart the PC.");
            script.AppendLine("pause");

            File.WriteAllText(Path.Combine(outputPath, "RECOIL_REVERT_COMMANDS.cmd"), script.ToString(), Encoding.ASCII);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Salida estándar del proceso si terminó con código 0; null si falló o no se pudo lanzar.</summary>
    private string? RunProcess(string fileName, string arguments)
    {
        try
        {
            var result = _processRunner.Run(fileName, arguments, 15000);
            return result.ExitCode == 0 ? result.StandardOutput : null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Resultados de una consulta WMI; lista vacía si el espacio de nombres o la clase no están disponibles.</summary>
    internal static List<ManagementBaseObject> QueryWmi(string scope, string query)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new List<ManagementBaseObject>();
        }
    }

    /// <summary>Valor de HKLM (vista nativa); null si no existe.</summary>
    internal static object? ReadHklm(string subKeyPath, string valueName) =>
        Registry.Value.ReadValue(RegistryHive.LocalMachine, subKeyPath, valueName);
}
