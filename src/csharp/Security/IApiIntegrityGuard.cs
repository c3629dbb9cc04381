using System;
using System.Collections.Generic;

namespace RecoilOptimizer.Security;

/// <summary>
/// Detects inline hooks on critical Windows exports and tampered .text sections of loaded modules.
/// </summary>
public interface IApiIntegrityGuard : IDisposable
{
    bool IsProtectionEnabled { get; set; }
    string? LastEnforcedViolation { get; }
    IReadOnlyList<ApiHookCheckResult> AuditNativeExports();
    PeIntegrityCheckResult AuditPeSectionIntegrity(string moduleName);
    bool IsHookDetected();
    void EnforceApiIntegrity();
}
