/*
 * Header strip for a checked-out document. The parent supplies Document, OpenCommand and
 * CheckInCommand through dependency properties, so the buttons run whatever commands the host
 * binds. The constructor reads the Environment app setting into ProductEnvironment. Removing a
 * document first asks for a Yes/No confirmation, and unloading clears DataContext.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenviRix.Models;
using ZenviRix.Properties;
using DaltaNex.Config.Utils;

namespace ZenviRix.UI.Controls;

public partial class DocumentHeaderControl : UserControl, INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Registered without metadata, so the default is null and the value is not inherited by child
    /// elements.
    /// </summary>
    public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register("Document",
        typeof(CheckedOutDocument),
        typeof(DocumentHeaderControl));

    public static readonly DependencyProperty OpenCommandProperty = DependencyProperty.Register("OpenCommand",
        typeof(ICommand),
        typeof(DocumentHeaderControl));

    public static readonly DependencyProperty CheckInCommandProperty = DependencyProperty.Register("CheckInCommand",
        typeof(ICommand),
        typeof(DocumentHeaderControl));

    /// <summary>
    /// Backing field for ProductEnvironment; it keeps the enum default unless the constructor's
    /// parse succeeds.
    /// </summary>
    private ConfigurationEnvironment _productEnvironment;

    #endregion

    #region Constructors

    public DocumentHeaderControl()
    {
        InitializeComponent();

        // Parsing ignores case; if the setting is missing or cannot be parsed, ProductEnvironment
        // keeps the enum's default value.
        if (Enum.TryParse(ConfigurationManager.AppSettings["Environment"], true, out ConfigurationEnvironment outValue))
            ProductEnvironment = outValue;
    }

    #endregion

    #region Commands

    public ICommand CheckInCommand
    {
        get => (ICommand)GetValue(CheckInCommandProperty);
        set => SetValue(CheckInCommandProperty, value);
    }

    public CheckedOutDocument Document
    {
        get => (CheckedOutDocument)GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    public ICommand OpenCommand
    {
        get => (ICommand)GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    public ConfigurationEnvironment ProductEnvironment
    {
        get => _productEnvironment;
        set
        {
            _productEnvironment = value;
            // Raises PropertyChanged on every assignment, with no equality check.
            OnPropertyChanged();
        }
    }

    #endregion

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    private void ContextRemoveDocument(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes returns without removing anything.
        if (MessageBox.Show(ZenviRix.Properties.Resources.Are_you_sure_you_wish_to_remove_this_document_without_checking_in_,
                ZenviRix.Properties.Resources.Application_Name,
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;

        // Passes true, while DocumentControl's RemoveCommand passes false to the same method.
        if (Document != null) DocumentManager.RemoveDocument(Document, true);
    }

    private void Open_OnClick(object sender, RoutedEventArgs e)
    {
        // Requires OpenCommand to be bound; it forwards Document as the command parameter.
        OpenCommand.Execute(Document);
    }

    private void CheckIn_OnClick(object sender, RoutedEventArgs e)
    {
        // Requires CheckInCommand to be bound; the bound command's can-execute state is not
        // checked here.
        CheckInCommand.Execute(Document);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Clearing DataContext on unload stops bindings that resolve through it from pointing at
        // the previous object.
        DataContext = null;
    }
}
