namespace RecoilOptimizer.Security;

/// <summary>
/// Policy for integrity violations: whether enforcement goes past recording the violation.
/// Never under a unit-test host.
/// </summary>
public static class SecurityEnforcementGuard
{
    public static bool ShouldTerminate() => !TestEnvironmentDetector.IsTestEnvironment;
}
