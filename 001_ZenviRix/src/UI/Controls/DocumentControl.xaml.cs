/*
 * Code-behind for a control that shows one checked-out document and passes open, check-in, retry
 * and remove actions to DocumentManager. Each command is built on first read and then cached in
 * its field. IsLoggedIn follows AuthenticationManager: OnLoaded copies the current state and
 * subscribes to LoginStatusChanged, and OnUnloaded unsubscribes. Only the check-in command depends
 * on that state. The static action methods take the document as the command parameter rather than
 * reading the property.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZenviRix.Models;
using ZenviRix.Properties;

namespace ZenviRix.UI.Controls;

public partial class DocumentControl : UserControl, INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Registered with Inherits, so a value set here flows down to descendant elements in the
    /// control's tree; the default is null.
    /// </summary>
    public static readonly DependencyProperty CheckedOutDocumentProperty =
        DependencyProperty.Register("CheckedOutDocument",
            typeof(CheckedOutDocument),
            typeof(DocumentControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits)
        );

    private ICommand _checkInCommand;
    /// <summary>
    /// Backing field for IsLoggedIn; it stays false until OnLoaded reads AuthenticationManager.
    /// </summary>
    private bool _isLoggedIn;
    private ICommand _openCommand;
    private ICommand _removeCommand;
    private ICommand _retryCommand;

    #endregion

    #region Constructors

    public DocumentControl()
    {
        InitializeComponent();
    }

    #endregion

    #region  Properties

    public CheckedOutDocument CheckedOutDocument
    {
        get => (CheckedOutDocument)GetValue(CheckedOutDocumentProperty);
        set => SetValue(CheckedOutDocumentProperty, value);
    }

    /// <summary>
    /// The can-execute predicate reads IsLoggedIn, so check-in is enabled only while logged in; the
    /// other three commands are always enabled.
    /// </summary>
    public ICommand CheckInCommand =>
        _checkInCommand ??= new RelayCommand(CheckIn, _ => IsLoggedIn);

    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set
        {
            _isLoggedIn = value;
            OnPropertyChanged();
        }
    }

    public ICommand OpenCommand =>
        _openCommand ??= new RelayCommand(Open, _ => true);

    public ICommand RemoveCommand =>
        _removeCommand ??= new RelayCommand(Remove, _ => true);

    public ICommand RetryCommand =>
        _retryCommand ??= new RelayCommand(Retry, _ => true);

    #endregion

    #region Methods

    /// <summary>
    /// Has the shape of a LoginStatusChanged handler, returning a Task; it completes synchronously
    /// and ignores firstConnection.
    /// </summary>
    private Task OnLoginStatusChanged(bool loggedIn, bool firstConnection)
    {
        IsLoggedIn = loggedIn;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing unless the parameter is a CheckedOutDocument with CanOpen set; if the local
    /// file is gone, shows a message box instead of opening.
    /// </summary>
    private static void Open(object obj)
    {
        if (obj is not CheckedOutDocument document) return;

        if (!document.CanOpen) return;

        if (!document.FileExists)
        {
            MessageBox.Show(ZenviRix.Properties.Resources.Local_file_deleted_or_file_access_error, ZenviRix.Properties.Resources.Application_Name);
            return;
        }

        Utility.OpenWithDefaultProgram(document.Path);
    }

    private static void CheckIn(object obj)
    {
        // The returned task is not awaited, so the command returns as soon as check-in starts.
        if (obj is CheckedOutDocument document) DocumentManager.CheckIn(document, true).ConfigureAwait(false);
    }

    private static void Retry(object obj)
    {
        // Also not awaited; the command returns while the retry runs.
        if (obj is CheckedOutDocument document) DocumentManager.RetryDocument(document, false).ConfigureAwait(false);
    }

    private static void Remove(object obj)
    {
        if (obj is CheckedOutDocument document) DocumentManager.RemoveDocument(document, false);
    }

    #endregion

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Checks the path and the file on disk before calling Open, so a missing file on
        // double-click does nothing instead of showing Open's message box.
        if (!string.IsNullOrEmpty(CheckedOutDocument.Path) && System.IO.File.Exists(CheckedOutDocument.Path))
            Open(CheckedOutDocument);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler on unload means the static event no longer holds this control.
        AuthenticationManager.LoginStatusChanged -= OnLoginStatusChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reads the current state before subscribing so the control is correct before any change
        // event arrives; this pairs with the removal in OnUnloaded.
        IsLoggedIn = AuthenticationManager.IsLoggedIn;
        AuthenticationManager.LoginStatusChanged += OnLoginStatusChanged;
    }
}
