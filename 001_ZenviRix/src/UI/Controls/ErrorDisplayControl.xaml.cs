/*
 * Holds an error reason and optional extra content as dependency properties for the control's
 * markup to display; it has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using ZenviRix.Models;

namespace ZenviRix.UI.Controls;

public partial class ErrorDisplayControl : UserControl
{
    /// <summary>
    /// Defaults to ErrorReason.None when nothing is bound.
    /// </summary>
    public static readonly DependencyProperty ReasonProperty =
        DependencyProperty.Register("Reason", typeof(ErrorReason), typeof(ErrorDisplayControl),
            new PropertyMetadata(ErrorReason.None));

    /// <summary>
    /// Typed as object so any value or element can be passed; the default is null.
    /// </summary>
    public static readonly DependencyProperty AdditionalContentProperty =
        DependencyProperty.Register("AdditionalContent", typeof(object), typeof(ErrorDisplayControl));

    public ErrorDisplayControl()
    {
        InitializeComponent();
    }

    public object AdditionalContent
    {
        get => GetValue(AdditionalContentProperty);
        set => SetValue(AdditionalContentProperty, value);
    }

    public ErrorReason Reason
    {
        get => (ErrorReason)GetValue(ReasonProperty);
        set => SetValue(ReasonProperty, value);
    }
}
