/*
 * Declares the Win32 calls used through P/Invoke: reading and writing a window's long values,
 * getting the foreground window, and the shell's icon lookup with its SHFILEINFO buffer and flags.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenviRix.Misc;

internal static class NativeMethods
{
    internal const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    internal const uint SHGFI_ICON = 0x100;
    internal const uint SHGFI_SMALLICON = 0x1;
    internal const uint SHGFI_USEFILEATTRIBUTES = 0x10;

    /// <summary>
    /// Sequential Unicode layout with fixed-size strings matches the native struct, so
    /// Marshal.SizeOf gives the size SHGetFileInfo expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("user32.dll")]
    internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    /// <summary>
    /// Each icon handle that SHGetFileInfo returns must be freed here, or it leaks.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool DestroyIcon(IntPtr hIcon);
}
