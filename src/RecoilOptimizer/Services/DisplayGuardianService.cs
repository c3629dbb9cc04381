/*
 * Reads and changes the primary display's refresh rate through the Win32 display-settings calls in
 * user32. GetPrimaryDisplayInfo reads the current mode and asks GetSupportedRefreshRates for every
 * frequency offered at the current resolution. It flags the display when a higher rate than the
 * current one exists. SyncMaximumRefreshRate passes the highest listed rate to ApplyRefreshRate,
 * which rewrites only the frequency of the current mode. Failures come back as default values
 * (1920x1080 at 60 Hz) or false rather than as exceptions.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services
{
    public sealed class DisplayGuardianService : IDisplayGuardianService
    {
        /// <summary>
        /// Managed copy of the wide-character device-mode record that both native calls take by
        /// reference. Field order and the two 32-character inline strings fix the marshalled
        /// layout, so reordering or resizing a field shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODEW
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            public uint dmDisplayFrequency;
            public uint dmICMMethod;
            public uint dmICMIntent;
            public uint dmMediaType;
            public uint dmDitherType;
            public uint dmReserved1;
            public uint dmReserved2;
            public uint dmPanningWidth;
            public uint dmPanningHeight;
        }

        /// <summary>
        /// Passed as the mode index to read the mode now in use instead of an entry from the
        /// enumerated list.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        /// <summary>
        /// Makes ChangeDisplaySettingsExW store the new mode as well as apply it, so the change
        /// persists.
        /// </summary>
        private const int CDS_UPDATEREGISTRY = 0x00000001;
        private const int DISP_CHANGE_SUCCESSFUL = 0;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string lpszDeviceName, int iModeNum, ref DEVMODEW lpDevMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsExW(string lpszDeviceName, ref DEVMODEW lpDevMode, IntPtr hwnd, int dwflags, IntPtr lParam);

        public DisplayInfo GetPrimaryDisplayInfo()
        {
            try
            {
                DEVMODEW devMode = new DEVMODEW();
                // The native call reads dmSize to learn how large a record it was handed, so it is
                // set before every call.
                devMode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODEW));
                if (!EnumDisplaySettingsW(null, ENUM_CURRENT_SETTINGS, ref devMode))
                {
                    return new DisplayInfo("\\\\.\\DISPLAY1", "Pantalla Principal (Genérica)", 1920, 1080, 60, 60, false);
                }

                // Zero fields fall back to 1920, 1080 and 60, so a driver that leaves them unset
                // still yields a usable size and rate.
                int w = devMode.dmPelsWidth > 0 ? (int)devMode.dmPelsWidth : 1920;
                int h = devMode.dmPelsHeight > 0 ? (int)devMode.dmPelsHeight : 1080;
                int currentHz = devMode.dmDisplayFrequency > 0 ? (int)devMode.dmDisplayFrequency : 60;

                var rates = GetSupportedRefreshRates();
                // Example: a current rate of 60 Hz with listed rates {60, 144} gives maxHz 144 and
                // needsSync true. If the list only holds rates below the current one, maxHz is
                // raised to currentHz and needsSync stays false.
                int maxHz = rates.Count > 0 ? rates.Max() : currentHz;
                if (maxHz < currentHz) maxHz = currentHz;

                bool needsSync = maxHz > currentHz;
                return new DisplayInfo("\\\\.\\DISPLAY1", $"Monitor Principal ({w}x{h})", w, h, currentHz, maxHz, needsSync);
            }
            catch
            {
                return new DisplayInfo("\\\\.\\DISPLAY1", "Pantalla Principal", 1920, 1080, 60, 60, false);
            }
        }

        /// <summary>
        /// Returns the distinct rates the driver lists for the current width and height, in
        /// ascending order; a null deviceName selects the current display device. The result always
        /// has at least one entry.
        /// </summary>
        public IReadOnlyList<int> GetSupportedRefreshRates(string deviceName = null)
        {
            // SortedSet drops rates repeated by modes that differ only in other fields, such as
            // colour depth, and keeps the list ascending.
            var rates = new SortedSet<int>();
            try
            {
                DEVMODEW baseMode = new DEVMODEW();
                baseMode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODEW));
                if (!EnumDisplaySettingsW(deviceName, ENUM_CURRENT_SETTINGS, ref baseMode))
                {
                    return new List<int> { 60 };
                }

                uint currW = baseMode.dmPelsWidth;
                uint currH = baseMode.dmPelsHeight;

                int modeIdx = 0;
                DEVMODEW loopMode = new DEVMODEW();
                loopMode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODEW));

                // Mode indices count up from zero until the call reports no more modes, and the
                // 5000 cap bounds the loop if it never does. The post-increment passes the current
                // index and then advances it.
                while (modeIdx < 5000 && EnumDisplaySettingsW(deviceName, modeIdx++, ref loopMode))
                {
                    // Only modes at the current resolution count, so every listed rate can be
                    // applied without changing width or height.
                    if (loopMode.dmPelsWidth == currW && loopMode.dmPelsHeight == currH)
                    {
                        if (loopMode.dmDisplayFrequency > 0)
                        {
                            rates.Add((int)loopMode.dmDisplayFrequency);
                        }
                    }
                    // dmSize is set again before the next enumeration call, so each call states
                    // the record size.
                    loopMode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODEW));
                }

                // Example: a driver that lists only zero frequencies at this resolution still
                // yields a one-element list holding the current rate, or 60.
                if (rates.Count == 0)
                {
                    rates.Add(baseMode.dmDisplayFrequency > 0 ? (int)baseMode.dmDisplayFrequency : 60);
                }
            }
            catch
            {
                rates.Add(60);
            }
            return rates.ToList();
        }

        public bool ApplyRefreshRate(int targetHz, string deviceName = null)
        {
            try
            {
                DEVMODEW mode = new DEVMODEW();
                mode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODEW));
                if (!EnumDisplaySettingsW(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
                {
                    return false;
                }

                // Starts from the current mode, so width, height and the other fields are kept and
                // only the frequency changes; the flags below tell the driver which fields to
                // honour.
                mode.dmDisplayFrequency = (uint)targetHz;
                mode.dmFields |= 0x00400000 | 0x00080000 | 0x00100000; // DM_DISPLAYFREQUENCY | DM_PELSWIDTH | DM_PELSHEIGHT

                // Only DISP_CHANGE_SUCCESSFUL counts as success; every other result code,
                // including one that asks for a restart, returns false.
                int result = ChangeDisplaySettingsExW(deviceName, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
                return result == DISP_CHANGE_SUCCESSFUL;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// appliedHz is set to the highest listed rate even when ApplyRefreshRate fails, so callers
        /// must check the return value before trusting it.
        /// </summary>
        public bool SyncMaximumRefreshRate(out int appliedHz, string deviceName = null)
        {
            var rates = GetSupportedRefreshRates(deviceName);
            appliedHz = rates.Count > 0 ? rates.Max() : 60;
            return ApplyRefreshRate(appliedHz, deviceName);
        }
    }
}
