/*
 * Progress window whose Status text starts as the localized downloading message and can be
 * replaced by callers. The Status setter raises PropertyChanged on every assignment, even when the
 * text is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using ZenviRix.Properties;

namespace ZenviRix.UI;

public partial class OpeningDocumentWindow : INotifyPropertyChanged
{
    private string _status = ZenviRix.Properties.Resources.Downloading_document___;

    public OpeningDocumentWindow() =>
        InitializeComponent();

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
