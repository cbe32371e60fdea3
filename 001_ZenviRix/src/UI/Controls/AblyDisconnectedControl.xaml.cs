/*
 * Shows a notification while the status reported by AuthenticationManager.AblyStatusChanged is
 * false, and offers a command that restarts the application. The constructor subscribes a handler
 * that sets ShowNotification to the inverse of the reported flag. SetField raises PropertyChanged
 * only when the stored value actually changes, so a repeated status report leaves bindings
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenviRix.Misc;
using ZenviRix.Properties;

namespace ZenviRix.UI.Controls;

public partial class AblyDisconnectedControl : INotifyPropertyChanged
{
    private ICommand _restartCommand;
    private bool _showNotification;

    public AblyDisconnectedControl()
    {
        InitializeComponent();

        AuthenticationManager.AblyStatusChanged += connected =>
        {
            // Dispatcher.Invoke runs the update synchronously on the control's UI thread, so the
            // returned completed task is handed back only after the flag is set.
            Dispatcher.Invoke(() => { ShowNotification = !connected; });
            return Task.CompletedTask;
        };
    }

    public bool ShowNotification
    {
        get => _showNotification;
        set => SetField(ref _showNotification, value);
    }

    /// <summary>
    /// The command is created on first read and cached, and it can always execute.
    /// </summary>
    public ICommand RestartCommand =>
        _restartCommand ??= new RelayCommand(Restart, _ => true);

    public event PropertyChangedEventHandler PropertyChanged;

    private static void Restart(object obj)
    {
        App.Restart();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value,
        [CallerMemberName] string propertyName = null)
    {
        // Example: setting ShowNotification to true twice raises PropertyChanged once, because the
        // second call finds the field equal and returns false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
