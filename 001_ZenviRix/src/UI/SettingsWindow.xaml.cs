using System.Windows;

namespace ZenviRix.UI;

/// <summary>
///     Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow
{
    /// <summary>
    /// Has no logic beyond loading its XAML.
    /// </summary>
    public SettingsWindow() =>
        InitializeComponent();
}
