using System;
using System.Runtime.InteropServices;

namespace RecoilOptimizer.Security;

/// <summary>
/// kernel32 interop used by the API integrity audit.
/// </summary>
internal static class NativeMemoryMethods
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandleW(string? moduleName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
    public static extern nint GetProcAddress(nint hModule, string procName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQuery(nint lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, nuint dwLength);

    /// <summary>Page protection (PAGE_* flags) of the region holding <paramref name="address"/>.</summary>
    public static bool QueryPageProtection(nint address, out uint protection)
    {
        protection = 0;
        if (VirtualQuery(address, out MEMORY_BASIC_INFORMATION info, (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>()) == 0)
            return false;

        protection = info.Protect;
        return true;
    }
}
