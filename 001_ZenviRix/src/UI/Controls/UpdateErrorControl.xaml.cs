/*
 * Shows whether an update error occurred and its message. A details command opens a modal
 * ErrorDisplayWindow with a fixed title and the current message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenviRix.Properties;

namespace ZenviRix.UI.Controls;

public partial class UpdateErrorControl : UserControl
{
    public static readonly DependencyProperty UpdateErrorProperty =
        DependencyProperty.Register("UpdateError", typeof(bool), typeof(UpdateErrorControl), new PropertyMetadata(false));

    /// <summary>
    /// Defaults to null, which is passed to the details window unchanged if the command runs before
    /// a message is set.
    /// </summary>
    public static readonly DependencyProperty UpdateErrorMessageProperty = DependencyProperty.Register("UpdateErrorMessage",
        typeof(string),
        typeof(UpdateErrorControl),
        new PropertyMetadata(null));

    public UpdateErrorControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A new RelayCommand is built on every read instead of cached as in the other controls; it is
    /// always executable.
    /// </summary>
    public ICommand DetailsCommand => new RelayCommand(Details, o => true);

    public bool UpdateError
    {
        get => (bool)GetValue(UpdateErrorProperty);
        set => SetValue(UpdateErrorProperty, value);
    }

    public string UpdateErrorMessage
    {
        get => (string)GetValue(UpdateErrorMessageProperty);
        set => SetValue(UpdateErrorMessageProperty, value);
    }

    /// <summary>
    /// Reads UpdateErrorMessage when the command runs, so the window shows the latest message;
    /// ShowDialog blocks until the window closes.
    /// </summary>
    private void Details(object obj)
    {
        ErrorDisplayWindow window = new()
        {
            ErrorTitle = ZenviRix.Properties.Resources.Error_occurred_downloading_application_update___,
            ErrorMessage = UpdateErrorMessage
        };

        window.ShowDialog();
    }
}
