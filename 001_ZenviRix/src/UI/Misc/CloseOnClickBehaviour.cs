/*
 * Behaviour attached to a Button that closes whichever window contains the button when it is
 * clicked. It adds its click handler on attach and removes it on detach.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace ZenviRix.UI.Misc;

public class CloseOnClickBehaviour : Behavior<Button>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.Click += OnClick;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Click -= OnClick;
    }

    private static void OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        // GetWindow yields null for a button outside any window, and then the click does nothing.
        var window = Window.GetWindow(button);
        window?.Close();
    }
}
