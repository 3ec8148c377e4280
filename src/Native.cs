/*
 * Declares the Win32 constants, structs and entry points used to read monitors, query and change
 * the display configuration, move the cursor and register hotkeys, with layouts matching the
 * native ones so they can be passed by ref. The usual Win32 order applies: set cbSize or dmSize
 * before GetMonitorInfo or EnumDisplaySettings; size the arrays from GetDisplayConfigBufferSizes
 * before QueryDisplayConfig; fill a device-info header's type, size, adapter and id before
 * DisplayConfigGetDeviceInfo. Position changes can be staged with CDS_NORESET and applied together
 * by one ChangeDisplaySettingsEx call with a null device and a null mode.
 */
using System;
using System.Runtime.InteropServices;

namespace MonitorAlign
{
    /// <summary>The Win32 calls and structs the program uses, declared as the Windows SDK declares them.</summary>
    internal static class Native
    {
        /// <summary>
        /// The display-config calls return a Win32 error code (ERROR_SUCCESS on success), while
        /// ChangeDisplaySettingsEx returns a DISP_CHANGE code of its own.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        public const int DISP_CHANGE_SUCCESSFUL = 0;
        /// <summary>
        /// Passed as iModeNum, this makes EnumDisplaySettings fill in the mode now in use instead
        /// of a mode from the adapter's list.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;
        public const uint MONITORINFOF_PRIMARY = 0x1;
        /// <summary>
        /// Set in dmFields so ChangeDisplaySettingsEx reads dmPositionX and dmPositionY; position
        /// fields without this bit are ignored.
        /// </summary>
        public const uint DM_POSITION = 0x20;
        /// <summary>
        /// These flags combine with OR; CDS_NORESET saves a change without applying it, so several
        /// monitors can move in one step.
        /// </summary>
        public const uint CDS_UPDATEREGISTRY = 0x1;
        public const uint CDS_SET_PRIMARY = 0x10;
        public const uint CDS_NORESET = 0x10000000;
        public const uint QDC_ONLY_ACTIVE_PATHS = 0x2;
        public const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
        public const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
        /// <summary>
        /// Both values can mark a built-in panel; the internal one has the high bit set, which is
        /// why these are uint and not int.
        /// </summary>
        public const uint DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11;
        public const uint DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        /// <summary>
        /// cbSize must be set to Marshal.SizeOf of this struct before GetMonitorInfo, or the call
        /// fails or fills only the shorter MONITORINFO part.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            /// <summary>
            /// The GDI device name, at most 32 UTF-16 characters including the terminator; it is
            /// the same name that the source device name and DEVMODE carry.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        /// <summary>
        /// The adapter LUID together with a source or target id names one output across the
        /// display-config calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID { public uint LowPart; public int HighPart; }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_RATIONAL { public uint Numerator, Denominator; }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint statusFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint outputTechnology;
            public uint rotation;
            public uint scaling;
            public DISPLAYCONFIG_RATIONAL refreshRate;
            public uint scanLineOrdering;
            /// <summary>
            /// A Win32 BOOL, so it is marshalled as a 4-byte int rather than a bool.
            /// </summary>
            public int targetAvailable;
            public uint statusFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
            public uint flags;
        }

        /// <summary>
        /// The header of the mode record; the target/source/desktop-image union that follows it
        /// (48 bytes, 64 in all) is never read here.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        public struct DISPLAYCONFIG_MODE_INFO
        {
            /// <summary>
            /// infoType says which union branch the rest of the 64-byte record holds; id and
            /// adapterId tie the mode back to a path's source or target.
            /// </summary>
            [FieldOffset(0)] public uint infoType;
            [FieldOffset(4)] public uint id;
            [FieldOffset(8)] public LUID adapterId;
        }

        /// <summary>
        /// type picks what DisplayConfigGetDeviceInfo returns, and size must be the size of the
        /// whole request struct, not of this header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public uint type;
            public uint size;
            public LUID adapterId;
            public uint id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            /// <summary>
            /// Matching this name to MONITORINFOEX.szDevice links a display-config source to a
            /// monitor handle.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint flags;
            public uint outputTechnology;
            public ushort edidManufactureId;
            public ushort edidProductCodeId;
            public uint connectorInstance;
            /// <summary>
            /// Read from the monitor's EDID, so it may be empty.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
        }

        /// <summary>DEVMODEW with the display branch of its unions.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            /// <summary>
            /// dmSize must be set to Marshal.SizeOf of this struct before EnumDisplaySettings;
            /// dmDriverExtra stays 0 because no driver data follows.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            /// <summary>
            /// The top-left corner in virtual-desktop coordinates; the primary monitor sits at 0,0
            /// and the others are placed relative to it.
            /// </summary>
            public int dmPositionX;
            public int dmPositionY;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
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
        /// Returning false stops the enumeration early; the delegate passed in must stay referenced
        /// until EnumDisplayMonitors returns.
        /// </summary>
        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        /// <summary>
        /// Returns an HRESULT, 0 on success; dpiType selects the kind of DPI reported.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The counts are only a snapshot, so a display change before QueryDisplayConfig can still
        /// make that call fail for lack of room.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        /// <summary>
        /// The counts go in as array capacities and come back as the number of elements actually
        /// filled.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
            ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId);

        /// <summary>
        /// The overloads differ only in the packet type, and header.type must agree with the one
        /// passed.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
        public static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        public static extern int ChangeDisplaySettingsEx(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

        /// <summary>
        /// Called with IntPtr.Zero for the mode (and a null device name), it applies every change
        /// staged earlier with CDS_NORESET.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        public static extern int ChangeDisplaySettingsEx(string lpszDeviceName, IntPtr lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Fails when another application already holds the combination; SetLastError lets
        /// Marshal.GetLastWin32Error report why.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
