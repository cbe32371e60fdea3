/*
 * Login status display whose hyperlink starts AuthenticationManager.CheckDevice(true) without
 * awaiting it, so the click returns at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenviRix.UI.Controls;

public partial class LoginStatusControl : UserControl
{
    public LoginStatusControl()
    {
        InitializeComponent();
    }

    private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        AuthenticationManager.CheckDevice(true).ConfigureAwait(false);
    }
}
