using System;

namespace RecoilOptimizer.Security;

/// <summary>
/// Detects inline hooks on critical Windows exports and tampered .text sections of loaded modules.
/// </summary>
public interface IApiIntegrityGuard : IDisposable
{
}
