namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Datos del equipo y de Windows (WMI, registro, Win32) y algunas acciones del sistema
/// (planes de energía, punto de restauración, script de reversión).
/// </summary>
public interface ISystemUtilities
{
    /// <summary>Nombre legible del sistema, p. ej. "Windows 11 Pro 24H2 (Build 26100)".</summary>
    string GetOperatingSystemName();

    /// <summary>Número de compilación de Windows (19045, 22631, 26100...).</summary>
    int GetWindowsBuildNumber();

    /// <summary>True en Windows 11 (compilación 22000 o superior).</summary>
    bool IsWindows11();

    /// <summary>Nombre del procesador; vacío si ninguna fuente lo da.</summary>
    string GetCpuModel();

    /// <summary>Nombre de la GPU principal (la dedicada si la hay); vacío si no se detecta.</summary>
    string GetGpuModel();

    /// <summary>RAM instalada como texto, p. ej. "16 GB"; vacío si no se detecta.</summary>
    string GetSystemRam();

    /// <summary>RAM instalada en GB; 0 si no se detecta.</summary>
    double GetSystemRamGb();

    /// <summary>Tipo de la unidad del sistema: "NVMe SSD", "SSD", "HDD", "eMMC", "SD Card"; vacío si no se detecta.</summary>
    string GetStorageDriveType();

    /// <summary>Frecuencia de refresco actual (Hz) del monitor principal; 0 o menos si no se conoce.</summary>
    int GetPrimaryDisplayRefreshRate();

    /// <summary>True si el chasis es portátil.</summary>
    bool IsLaptop();

    /// <summary>True si la unidad del sistema está protegida por BitLocker.</summary>
    bool IsBitLockerActive();

    /// <summary>True si el proceso corre elevado (administrador).</summary>
    bool IsAdministrator();

    /// <summary>Activa el primer plan de energía cuyo GUID o nombre coincide con el patrón.</summary>
    bool ActivatePowerPlanByRegex(string namePattern);

    /// <summary>Crea un punto de restauración del sistema con esa descripción.</summary>
    bool CreateRestorePoint(string description);

    /// <summary>Escribe RECOIL_REVERT_COMMANDS.cmd en la carpeta dada.</summary>
    bool GenerateRevertCommandsScript(string outputPath);
}
