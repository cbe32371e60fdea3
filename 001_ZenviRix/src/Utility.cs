using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenviRix.Misc;
using ZenviRix.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ZenviRix;

public static class Utility
{
    private const string ProtocolCommandKey = @"Software\Classes\ZENMEREX\shell\open\command";

    /// <summary>
    /// Whether the WebView2 runtime is installed.
    /// </summary>
    public static bool WebView2Available()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    public static string GetProductVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

    public static string GetProductInfo() =>
        $"{ZenviRix.Properties.Resources.Application_Name} {GetProductVersion()}";

    public static void OpenWithDefaultProgram(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Whether the zenmerex: protocol keys are present and open this executable.
    /// </summary>
    public static bool CheckRegistryKeys()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ProtocolCommandKey);
        var command = key?.GetValue(string.Empty) as string;
        var executable = FindStubExecutable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        return command != null && command.Contains(executable, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The program's own executable in the folder.
    /// </summary>
    public static string FindStubExecutable(string directory) =>
        Path.Combine(directory, Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location) + ".exe");

    /// <summary>
    /// The shell's small icon for the extension, frozen so that any thread may hand it on; null
    /// for no extension.
    /// </summary>
    public static ImageSource GetFileIcon(string extension)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return null;
        }

        var info = new NativeMethods.SHFILEINFO();
        NativeMethods.SHGetFileInfo(extension, NativeMethods.FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info),
            NativeMethods.SHGFI_ICON | NativeMethods.SHGFI_SMALLICON | NativeMethods.SHGFI_USEFILEATTRIBUTES);
        if (info.hIcon == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            icon.Freeze();
            return icon;
        }
        finally
        {
            NativeMethods.DestroyIcon(info.hIcon);
        }
    }

    /// <summary>
    /// True with None when the file opens for reading and writing with no sharing; else why not.
    /// </summary>
    public static bool CheckFileAccess(string path, out ErrorReason reason)
    {
        try
        {
            if (!File.Exists(path))
            {
                reason = ErrorReason.LocalFileRemoved;
                return false;
            }

            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                reason = ErrorReason.None;
                return true;
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            reason = ErrorReason.LocalFileRemoved;
        }
        catch (IOException)
        {
            reason = ErrorReason.FileInUse;
        }
        catch (UnauthorizedAccessException)
        {
            reason = ErrorReason.FileAccessDenied;
        }

        return false;
    }

    /// <summary>
    /// The SHA-256 of the file's bytes as hex, read while another program may hold the file open.
    /// </summary>
    public static string GetFileSHA256Hash(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
