/*
 * Footer that shows product info and provides a restart command. The constructor fills ProductInfo
 * once from Utility.GetProductInfo. Later assignments go through SetField, which raises
 * PropertyChanged only when the value actually changes. The command is cached after its first
 * read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenviRix.UI.Controls;

public partial class FooterControl : UserControl, INotifyPropertyChanged
{
    #region Fields

    private string _productInfo;

    private ICommand _restartCommand;

    #endregion

    #region Constructors

    public FooterControl()
    {
        InitializeComponent();

        ProductInfo = Utility.GetProductInfo();
    }

    #endregion

    #region Properties

    public string ProductInfo
    {
        get => _productInfo;
        set => SetField(ref _productInfo, value);
    }

    /// <summary>
    /// Always executable, and its parameter is ignored.
    /// </summary>
    public ICommand RestartCommand =>
        _restartCommand ??= new RelayCommand(Restart, _ => true);

    #endregion

    #region Update Check

    private static void Restart(object obj)
    {
        App.Restart();
    }

    #endregion

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares with EqualityComparer&lt;T&gt;.Default; for example, assigning "A" and then "A"
    /// again returns false the second time and raises nothing.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
