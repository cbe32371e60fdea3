/*
 * Window shown while components install; once loaded, it clears the system-menu style bit on its
 * native handle, which removes the title-bar control box.
 */
using System.Windows;
using ZenviRix.Misc;
using System.Windows.Controls;

namespace ZenviRix.UI;

public partial class InstallingComponentsWindow
{
    private const int GWL_STYLE = -16;

    private const int WS_SYSMENU = 0x80000;

    public InstallingComponentsWindow() =>
        InitializeComponent();

    private void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        var platformHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        // The current style is read first so that only the system-menu bit is cleared and every
        // other style bit is kept when it is written back.
        int windowStyles = NativeMethods.GetWindowLong(platformHandle, GWL_STYLE);
        NativeMethods.SetWindowLong(platformHandle, GWL_STYLE, windowStyles & ~WS_SYSMENU);
    }
}
