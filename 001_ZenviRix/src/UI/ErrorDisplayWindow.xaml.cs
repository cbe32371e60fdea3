/*
 * Dialog window that exposes an error title and message as bindable properties and offers a
 * command that copies the message to the clipboard. Each property setter notifies only on a real
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace ZenviRix.UI;

public partial class ErrorDisplayWindow : INotifyPropertyChanged
{
    private string _errorMessage;

    private string _errorTitle;

    public ErrorDisplayWindow()
    {
        InitializeComponent();
    }

    public string ErrorTitle
    {
        get => _errorTitle;
        set => SetField(ref _errorTitle, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetField(ref _errorMessage, value);
    }

    /// <summary>
    /// A new command is built on every read of this property, and it can run only while
    /// ErrorMessage is neither null nor empty.
    /// </summary>
    public ICommand CopyCommand =>
        new RelayCommand(Copy, obj => !string.IsNullOrEmpty(ErrorMessage));

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value,
        [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void Copy(object obj)
    {
        try
        {
            // Any exception from Clipboard.SetText is caught and discarded, so a failed copy has
            // no visible effect and the window stays usable.
            Clipboard.SetText(ErrorMessage);
        }
        catch (Exception)
        {
        }
    }
}
