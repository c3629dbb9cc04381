using System;
using System.Diagnostics;
using System.Linq;

namespace RecoilOptimizer.Security;

/// <summary>
/// Tells whether the code runs under a unit-test host, so that side effects (sentinels, hardware
/// auto-detection, real driver installs, tab auto-scans) are skipped.
/// </summary>
public static class TestEnvironmentDetector
{
    private static readonly string[] TestAssemblyPrefixes =
    {
        "xunit", "nunit.framework", "Microsoft.VisualStudio.TestPlatform", "Microsoft.VisualStudio.QualityTools.UnitTestFramework", "MSTest", "testhost"
    };

    private static readonly Lazy<bool> IsTestHostProcess = new(() =>
    {
        using var current = Process.GetCurrentProcess();
        return current.ProcessName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase);
    });

    /// <summary>A unit-test framework assembly is loaded in the AppDomain.</summary>
    public static bool IsTestFrameworkLoaded =>
        AppDomain.CurrentDomain.GetAssemblies().Any(a =>
        {
            string? name = a.GetName().Name;
            return name != null && TestAssemblyPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        });

    /// <summary>A test framework is loaded or the process is a test host.</summary>
    public static bool IsTestEnvironment => IsTestHostProcess.Value || IsTestFrameworkLoaded;
}
