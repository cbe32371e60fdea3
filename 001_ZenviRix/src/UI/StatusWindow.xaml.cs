/*
 * Status window that cannot be minimized or maximized, is hidden instead of closed, and optionally
 * hides when it loses focus. The native style change waits for SourceInitialized, the point at
 * which a window handle exists. The option is read on every deactivation, so a settings change
 * takes effect without reopening.
 */
using System.ComponentModel;
using ZenviRix.Misc;
using System.Windows;
using System.Windows.Controls;

namespace ZenviRix.UI;

public partial class StatusWindow
{
    private const int GWL_STYLE = -16;

    private const int WS_MAXIMIZEBOX = 0x10000;

    private const int WS_MINIMIZEBOX = 0x20000;

    public StatusWindow()
    {
        InitializeComponent();
        StateChanged += OnStateChanged;
        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object sender, System.EventArgs e)
    {
        var platformHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        var windowStyles = NativeMethods.GetWindowLong(platformHandle, GWL_STYLE);
        // Both the minimize and maximize bits are cleared in one write, keeping every other style
        // bit.
        NativeMethods.SetWindowLong(platformHandle, GWL_STYLE, windowStyles & ~(WS_MINIMIZEBOX | WS_MAXIMIZEBOX));
    }

    private void OnStateChanged(object sender, System.EventArgs e)
    {
        // A maximize that still happens, for example through the keyboard, is reverted to the
        // normal state at once.
        if (WindowState == WindowState.Maximized)
            WindowState = WindowState.Normal;
    }


    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Cancelling the close keeps this same window instance alive, so it can be shown again
        // after it is hidden.
        e.Cancel = true;
        Hide();
    }
    protected override void OnDeactivated(System.EventArgs e)
    {
        base.OnDeactivated(e);

        if (Options.CurrentOptions.HideWindowOnDeactivate)
            Hide();
    }
}
