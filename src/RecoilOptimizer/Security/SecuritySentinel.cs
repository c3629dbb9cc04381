namespace RecoilOptimizer.Security;

/// <summary>
/// General tamper/integrity sentinel of the application.
/// </summary>
public interface ISecuritySentinel
{
}

public sealed class SecuritySentinel : ISecuritySentinel
{
}
