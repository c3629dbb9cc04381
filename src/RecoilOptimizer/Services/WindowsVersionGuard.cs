using System;

namespace RecoilOptimizer.Services;

/// <summary>
/// Generación de Windows en la que corre el programa.
/// </summary>
/// <param name="IsWindows7">Windows 7 (compilaciones 7600/7601).</param>
/// <param name="IsWindows8">Windows 8 / 8.1 (compilaciones 9200/9600).</param>
/// <param name="OsName">Nombre legible del sistema.</param>
public sealed record WindowsEnvironmentReport(bool IsWindows7, bool IsWindows8, string OsName);

/// <summary>
/// Detecta una sola vez la generación de Windows para que drivers y bloatware elijan comandos compatibles con Windows 7/8.
/// </summary>
public static class WindowsVersionGuard
{
    private static readonly Lazy<WindowsEnvironmentReport> Report = new(() =>
    {
        var system = new SystemUtilities();
        int build = system.GetWindowsBuildNumber();
        return new WindowsEnvironmentReport(build is >= 7600 and < 9200, build is >= 9200 and < 10240, system.GetOperatingSystemName());
    });

    public static WindowsEnvironmentReport AuditCurrentEnvironment() => Report.Value;
}
