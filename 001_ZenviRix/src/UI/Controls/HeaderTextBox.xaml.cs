/*
 * Labelled value control whose Header and Value are dependency properties registered with
 * Inherits, so values set on it flow down to its descendant elements for the markup to show.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenviRix.UI.Controls;

/// <summary>
///     Interaction logic for HeaderTextBox.xaml
/// </summary>
public partial class HeaderTextBox : UserControl
{
    #region Fields

    /// <summary>
    /// Typed as object, so the header can be text or any element; the default is null.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header",
        typeof(object),
        typeof(HeaderTextBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits)
    );

    /// <summary>
    /// Value is typed object, so non-string values can be bound, though the default is an empty
    /// string.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(object), typeof(HeaderTextBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.Inherits, OnTextChanged)
        );

    #endregion

    #region Constructors

    public HeaderTextBox()
    {
        InitializeComponent();
    }

    #endregion

    #region Properties

    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    #endregion

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }
}
