/*
 * Shows update state through four inheritable dependency properties: whether an update is
 * available, its version string, whether updating is under way, and a percentage. Because they
 * inherit, values set here reach descendant elements in the markup. The hyperlink calls
 * Updater.Restart.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenviRix.UI.Controls;

public partial class NewVersionControl : UserControl
{
    /// <summary>
    /// Defaults to 0 and is stored exactly as given; the code does not limit it to 0–100.
    /// </summary>
    public static readonly DependencyProperty PercentProperty =
        DependencyProperty.Register("Percent", typeof(int), typeof(NewVersionControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty VersionProperty =
        DependencyProperty.Register("Version", typeof(string), typeof(NewVersionControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Defaults to false, like UpdateAvailable, until the host sets it.
    /// </summary>
    public static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.Register("Updating", typeof(bool), typeof(NewVersionControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty UpdateAvailableProperty =
        DependencyProperty.Register("UpdateAvailable", typeof(bool), typeof(NewVersionControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public NewVersionControl()
    {
        InitializeComponent();
    }

    public int Percent
    {
        get => (int)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public bool UpdateAvailable
    {
        get => (bool)GetValue(UpdateAvailableProperty);
        set => SetValue(UpdateAvailableProperty, value);
    }

    public bool Updating
    {
        get => (bool)GetValue(UpdatingProperty);
        set => SetValue(UpdatingProperty, value);
    }

    public string Version
    {
        get => (string)GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    /// <summary>
    /// Calls Updater.Restart, whereas FooterControl's restart command calls App.Restart.
    /// </summary>
    private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        Updater.Restart();
    }
}
