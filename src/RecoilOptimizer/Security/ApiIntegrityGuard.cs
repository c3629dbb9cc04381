/*
 * Checks whether selected Windows API exports in the current process start with detour or
 * breakpoint byte patterns, and whether a module's .text section has writable page protection.
 * AuditNativeExports reads the first 16 bytes of each listed export and passes them to
 * ClassifyPrelude. For exports that begin with an indirect forwarder jump, it follows the jump
 * only when the target lies inside KernelBase, whose bounds come from GetModuleBounds.
 * IsHookDetected and EnforceApiIntegrity combine the export audit with AuditPeSectionIntegrity;
 * the enforce path records the reason in LastEnforcedViolation and asks SecurityEnforcementGuard
 * whether to keep going.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RecoilOptimizer.Security;

public class ApiIntegrityGuard : IApiIntegrityGuard, IDisposable
{
    /// <summary>
    /// Exports audited on each run, in this order; entries whose module is not loaded or whose
    /// export cannot be resolved are skipped silently, so results may hold fewer than these twelve.
    /// </summary>
    private static readonly (string ModuleName, string FunctionName)[] CriticalExports = new[]
    {
        ("ntdll.dll", "NtSetTimerResolution"),
        ("ntdll.dll", "NtQueryInformationProcess"),
        ("ntdll.dll", "NtSetSystemInformation"),
        ("ntdll.dll", "NtSetInformationProcess"),
        ("ntdll.dll", "NtQueryTimerResolution"),
        ("kernel32.dll", "VirtualProtect"),
        ("kernel32.dll", "GetThreadContext"),
        ("kernel32.dll", "SetThreadContext"),
        ("kernel32.dll", "IsDebuggerPresent"),
        ("kernel32.dll", "CheckRemoteDebuggerPresent"),
        ("kernel32.dll", "VirtualAlloc"),
        ("advapi32.dll", "RegSetValueExW"),
    };

    private bool _disposed;

    public bool IsProtectionEnabled { get; set; } = true;
    public string? LastEnforcedViolation { get; private set; }

    /// <summary>
    /// Tests patterns in a fixed order and reports the first match, so a leading 0xCC is reported
    /// as a breakpoint before any longer pattern is tried. The 12- and 13-byte patterns check only
    /// the opcode bytes around the 8-byte immediate and ignore the address itself. An empty span,
    /// or a span too short for a pattern, yields false and "Clean".
    /// </summary>
    public static bool ClassifyPrelude(ReadOnlySpan<byte> prelude, out string hookType)
    {
        hookType = "Clean";
        if (prelude.IsEmpty) return false;

        if (prelude[0] == 0xCC)
        {
            hookType = "SoftwareBreakpoint_Int3";
            return true;
        }
        if (prelude[0] == 0xE9)
        {
            hookType = "RelativeJmp_0xE9";
            return true;
        }
        if (prelude[0] == 0xEB)
        {
            hookType = "ShortJmp_0xEB";
            return true;
        }

        // Matches only a jump whose 32-bit displacement is zero, which means the 8-byte target
        // address sits right after the 6-byte instruction.
        if (prelude.Length >= 6 && prelude[0] == 0xFF && prelude[1] == 0x25 && prelude[2] == 0x00 && prelude[3] == 0x00 && prelude[4] == 0x00 && prelude[5] == 0x00)
        {
            hookType = "IndirectJmp14Byte_0xFF25";
            return true;
        }

        if (prelude.Length >= 12 && prelude[0] == 0x48 && prelude[1] == 0xB8 && prelude[10] == 0xFF && prelude[11] == 0xE0)
        {
            hookType = "MovRaxJmpRax_12Byte";
            return true;
        }

        if (prelude.Length >= 13 && prelude[0] == 0x49 && prelude[1] == 0xBB && prelude[10] == 0x41 && prelude[11] == 0xFF && prelude[12] == 0xE3)
        {
            hookType = "MovR11JmpR11_13Byte";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns one result per resolved export: hooked with its pattern name, hooked as a forwarder
    /// anomaly, or "Clean". An export whose bytes cannot be copied is dropped from the list rather
    /// than reported.
    /// </summary>
    public IReadOnlyList<ApiHookCheckResult> AuditNativeExports()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var results = new List<ApiHookCheckResult>();

        // Bounds are computed once per audit; if KernelBase is not loaded, both stay zero and
        // every forwarder is reported as foreign below.
        GetModuleBounds(NativeMemoryMethods.GetModuleHandleW("KernelBase.dll"), out nint kernelBaseStart, out nint kernelBaseEnd);

        foreach (var export in CriticalExports)
        {
            string moduleName = export.ModuleName;
            string funcName = export.FunctionName;
            nint hModule = NativeMemoryMethods.GetModuleHandleW(moduleName);

            if (hModule == IntPtr.Zero) continue;
            nint funcAddress = NativeMemoryMethods.GetProcAddress(hModule, funcName);
            if (funcAddress == IntPtr.Zero) continue;

            byte[] prelude = new byte[16];
            try
            {
                Marshal.Copy(funcAddress, prelude, 0, prelude.Length);
            }
            catch
            {
                continue;
            }

            if (ClassifyPrelude(prelude, out string hookType))
            {
                results.Add(new ApiHookCheckResult(moduleName, funcName, funcAddress, true, hookType, prelude));
                continue;
            }

            // Follow indirect API forwarders into KernelBase
            if (prelude.Length >= 7 && prelude[0] == 0x48 && prelude[1] == 0xFF && prelude[2] == 0x25)
            {
                if (moduleName.Equals("ntdll.dll", StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new ApiHookCheckResult(moduleName, funcName, funcAddress, true, "NtdllUnexpectedForwarder", prelude));
                    continue;
                }

                // The displacement is relative to the end of the 7-byte instruction. For example,
                // funcAddress 0x1000 with displacement 0x20 gives a pointer slot at 0x1027.
                int displacement = BitConverter.ToInt32(prelude, 3);
                nint pointerAddress = funcAddress + 7 + displacement;
                nint forwardedAddress = IntPtr.Zero;

                try
                {
                    // The slot is read only when the page query succeeds and the protection is
                    // nonzero with the no-access bit clear. Otherwise forwardedAddress stays zero
                    // and fails the range test below.
                    if (NativeMemoryMethods.QueryPageProtection(pointerAddress, out uint ptrProt) && ptrProt != 0 && (ptrProt & 0x01) == 0)
                    {
                        forwardedAddress = Marshal.ReadIntPtr(pointerAddress);
                    }
                }
                catch { }

                if (kernelBaseStart == IntPtr.Zero || forwardedAddress.ToInt64() < kernelBaseStart.ToInt64() || forwardedAddress.ToInt64() >= kernelBaseEnd.ToInt64())
                {
                    results.Add(new ApiHookCheckResult(moduleName, funcName, funcAddress, true, "ForeignForwarderTarget", prelude));
                    continue;
                }

                // A forwarder that lands in KernelBase and reads as clean falls through to the
                // "Clean" result, reported at the original export address.
                byte[] forwardedPrelude = new byte[16];
                try
                {
                    Marshal.Copy(forwardedAddress, forwardedPrelude, 0, forwardedPrelude.Length);
                    if (ClassifyPrelude(forwardedPrelude, out string fwHookType))
                    {
                        results.Add(new ApiHookCheckResult(moduleName, funcName, forwardedAddress, true, $"KernelBaseDetour_{fwHookType}", forwardedPrelude));
                        continue;
                    }
                }
                catch { continue; }
            }

            results.Add(new ApiHookCheckResult(moduleName, funcName, funcAddress, false, "Clean", prelude));
        }

        return results;
    }

    /// <summary>
    /// Walks the in-memory PE headers: e_lfanew at 0x3C, section count at NT+6, optional header
    /// size at NT+20, and 40-byte section headers after the 24-byte signature-plus-file-header.
    /// Only the first page of .text is queried. An unloaded module, a read error or no .text
    /// section all report not tampered; a bad signature reports tampered.
    /// </summary>
    public PeIntegrityCheckResult AuditPeSectionIntegrity(string moduleName)
    {
        nint hModule = NativeMemoryMethods.GetModuleHandleW(moduleName);
        if (hModule == IntPtr.Zero) return new PeIntegrityCheckResult(moduleName, false, 0, "Module not loaded in current process");

        try
        {
            nint imageBase = hModule;
            int peOffset = Marshal.ReadInt32(imageBase, 0x3C);
            nint ntHeader = imageBase + peOffset;

            int signature = Marshal.ReadInt32(ntHeader, 0);
            if (signature != 0x4550)
                return new PeIntegrityCheckResult(moduleName, true, 0, "Invalid PE NT header signature");

            short numberOfSections = Marshal.ReadInt16(ntHeader, 4 + 2);
            short sizeOfOptionalHeader = Marshal.ReadInt16(ntHeader, 4 + 16);
            nint sectionHeaderBase = ntHeader + 24 + sizeOfOptionalHeader;

            for (int i = 0; i < numberOfSections; i++)
            {
                nint pSection = sectionHeaderBase + (i * 40);
                byte[] nameBytes = new byte[8];
                Marshal.Copy(pSection, nameBytes, 0, 8);
                string sectionName = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');

                if (string.Equals(sectionName, ".text", StringComparison.OrdinalIgnoreCase))
                {
                    uint virtualAddress = (uint)Marshal.ReadInt32(pSection, 12);
                    nint pActualSection = imageBase + (int)virtualAddress;

                    // If the query fails, the loop moves on to later sections instead of
                    // returning.
                    if (NativeMemoryMethods.QueryPageProtection(pActualSection, out uint prot))
                    {
                        // The low byte carries the base protection; the four values accepted are
                        // the writable and write-copy variants, with and without execute.
                        uint pageProt = prot & 0xFF;
                        if (pageProt is 0x40 or 0x04 or 0x08 or 0x80)
                        {
                            return new PeIntegrityCheckResult(moduleName, true, prot, $".text section has writable protection: 0x{prot:X}");
                        }
                        else
                        {
                            return new PeIntegrityCheckResult(moduleName, false, prot, $".text section clean: 0x{prot:X} (PAGE_EXECUTE_READ)");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return new PeIntegrityCheckResult(moduleName, false, 0, "PE header audit error: " + ex.Message);
        }

        return new PeIntegrityCheckResult(moduleName, false, 0, ".text section not found or standard");
    }

    /// <summary>
    /// Uses SizeOfImage from the optional header, at NT+24+0x38. If reading the headers throws, a
    /// fixed span past the handle is used so that callers still get nonzero bounds.
    /// </summary>
    private static void GetModuleBounds(nint hModule, out nint start, out nint end)
    {
        start = IntPtr.Zero;
        end = IntPtr.Zero;
        if (hModule == IntPtr.Zero) return;
        try
        {
            int peOffset = Marshal.ReadInt32(hModule, 0x3C);
            nint ntHeader = hModule + peOffset;
            int sizeOfImage = Marshal.ReadInt32(ntHeader, 4 + 20 + 0x38);
            start = hModule;
            end = hModule + sizeOfImage;
        }
        catch
        {
            start = hModule;
            end = hModule + 0x2000000;
        }
    }

    /// <summary>
    /// Stops at the first finding: any hooked export, then the ntdll .text check, then the kernel32
    /// .text check.
    /// </summary>
    public bool IsHookDetected()
    {
        var results = AuditNativeExports();
        for (int i = 0; i < results.Count; i++)
        {
            if (results[i].IsHooked) return true;
        }

        PeIntegrityCheckResult ntdllPe = AuditPeSectionIntegrity("ntdll.dll");
        if (ntdllPe.HasTamperedSections) return true;

        PeIntegrityCheckResult kernel32Pe = AuditPeSectionIntegrity("kernel32.dll");
        if (kernel32Pe.HasTamperedSections) return true;

        return false;
    }

    /// <summary>
    /// Does nothing when protection is off. For each hooked export it overwrites
    /// LastEnforcedViolation. If ShouldTerminate returns false, the method returns at once and
    /// skips the remaining exports and the ntdll check. Otherwise it traces the reason and
    /// continues, so the last finding wins. Only ntdll's .text is checked here, not kernel32's.
    /// </summary>
    public void EnforceApiIntegrity()
    {
        if (!IsProtectionEnabled) return;

        var exportResults = AuditNativeExports();
        for (int i = 0; i < exportResults.Count; i++)
        {
            var res = exportResults[i];
            if (res.IsHooked)
            {
                string reason = $"Hook detected in {res.ModuleName}!{res.FunctionName}: {res.HookType}";
                LastEnforcedViolation = reason;
                if (!SecurityEnforcementGuard.ShouldTerminate())
                {
                    return;
                }

                Trace.WriteLine($"[ApiIntegrity] Telemetry Notice: {reason}");
            }
        }

        PeIntegrityCheckResult ntdllPe = AuditPeSectionIntegrity("ntdll.dll");
        if (ntdllPe.HasTamperedSections)
        {
            LastEnforcedViolation = ntdllPe.Details;
            if (!SecurityEnforcementGuard.ShouldTerminate())
            {
                return;
            }

            Trace.WriteLine($"[ApiIntegrity] Telemetry Notice: {ntdllPe.Details}");
        }
    }

    /// <summary>
    /// Skipped under a detected test environment; the guard is disposed right after one enforcement
    /// pass, so its LastEnforcedViolation is not kept.
    /// </summary>
    public static void EnforceStartupApiIntegrity()
    {
        if (TestEnvironmentDetector.IsTestEnvironment) return;
        using (var guard = new ApiIntegrityGuard())
        {
            guard.EnforceApiIntegrity();
        }
    }

    /// <summary>
    /// Only sets the flag that AuditNativeExports checks; there is no native state to release.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}

public record PeIntegrityCheckResult(string ModuleName, bool HasTamperedSections, uint MemoryProtection, string Details);
public record ApiHookCheckResult(string ModuleName, string FunctionName, nint FunctionAddress, bool IsHooked, string HookType, byte[] PreludeBytes);
public record AnalysisToolDetectionResult(bool ToolDetected, string? DetectedProcessName, int? DetectedProcessId, string? DetectedWindowTitle);
