/*
 * View model for the settings window. The constructor copies the current options into bindable
 * properties. Save writes those properties back into Options.CurrentOptions and then calls
 * Options.Save. The proxy password is not a bound string: it lives in a PasswordBox owned here and
 * is read from that control at save time. Browse replaces DocumentsPath only when the user
 * confirms an existing folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using ZenviRix.Misc;

namespace ZenviRix.UI;

public class SettingsWindowViewModel : BaseViewModel
{
    private ICommand _browseCommand;

    private string _documentsPath = string.Empty;

    private bool _autoStartWindows;

    /// <summary>
    /// This resource value is only the initial text, because the constructor replaces it with
    /// Utility.GetProductInfo.
    /// </summary>
    private string _productInfo = Properties.Resources.Application_Name;

    private string _proxyHost = string.Empty;

    /// <summary>
    /// The view model creates this PasswordBox itself and exposes it through PasswordControl, so
    /// the view must host this instance for typed passwords to reach Save.
    /// </summary>
    private PasswordBox _passwordControl;

    private string _proxyUsername = string.Empty;

    private int _proxyPort;

    private ICommand _saveCommand;

    private bool _useProxy;

    private bool _hideWindowOnDeactivate;

    private bool _writeFilesOneDrive;

    /// <summary>
    /// A plain auto-property with no change notification, so a later assignment does not update
    /// bindings.
    /// </summary>
    public Visibility DebugVisibility { get; set; } = Visibility.Collapsed;
    public SettingsWindowViewModel()
    {
        // The control must exist before the stored proxy password is copied into it further down.
        _passwordControl = new PasswordBox();
        AutoStartWindows = Options.CurrentOptions.AutoStartWindows;
        DocumentsPath = Options.CurrentOptions.DocumentPath;
        UseProxy = Options.CurrentOptions.UseProxy;
        ProxyHost = Options.CurrentOptions.ProxyHost;
        // The port is copied as an int with no range check, so zero or any stored value shows as
        // is.
        ProxyPort = Options.CurrentOptions.ProxyPort;
        ProxyUsername = Options.CurrentOptions.ProxyUsername;
        HideWindowOnDeactivate = Options.CurrentOptions.HideWindowOnDeactivate;
        _passwordControl.Password = Options.CurrentOptions.ProxyPassword;

        ProductInfo = Utility.GetProductInfo();
    }

    public bool AutoStartWindows
    {
        get => _autoStartWindows;
        set => SetProperty(ref _autoStartWindows, value);
    }

    public ICommand BrowseCommand =>
        _browseCommand ??= new RelayCommand(Browse,
            _ => true);

    public string DocumentsPath
    {
        get => _documentsPath;
        set => SetProperty(ref _documentsPath, value);
    }

    public PasswordBox PasswordControl
    {
        get => _passwordControl;
        set => SetProperty(ref _passwordControl, value);
    }

    public string ProductInfo
    {
        get => _productInfo;
        set => SetProperty(ref _productInfo, value);
    }

    public string ProxyHost
    {
        get => _proxyHost;
        set => SetProperty(ref _proxyHost, value);
    }

    public int ProxyPort
    {
        get => _proxyPort;
        set => SetProperty(ref _proxyPort, value);
    }

    public string ProxyUsername
    {
        get => _proxyUsername;
        set => SetProperty(ref _proxyUsername, value);
    }

    public ICommand SaveCommand =>
        _saveCommand ??= new RelayCommand(Save,
            _ => true);

    public bool UseProxy
    {
        get => _useProxy;
        set => SetProperty(ref _useProxy, value);
    }

    public bool HideWindowOnDeactivate
    {
        get => _hideWindowOnDeactivate;
        set => SetProperty(ref _hideWindowOnDeactivate, value);
    }

    public bool WriteFilesOneDrive
    {
        get => _writeFilesOneDrive;
        set => SetProperty(ref _writeFilesOneDrive, value);
    }

    private void Browse(object obj)
    {
        var fbd = new FolderBrowserDialog();
        // The folder tree in the dialog is rooted at the user's Documents folder.
        fbd.RootFolder = Environment.SpecialFolder.MyDocuments;
        fbd.ShowNewFolderButton = true;

        var result = fbd.ShowDialog();
        // Cancelling the dialog, or picking a path that no longer exists, leaves DocumentsPath
        // unchanged.
        if (result == DialogResult.OK && Directory.Exists(fbd.SelectedPath))
        {
            DocumentsPath = fbd.SelectedPath;
        }
    }

    private void Save(object obj)
    {
        // Every field is assigned before Options.Save, so the save call writes a full set of
        // values rather than a partial update.
        Options.CurrentOptions.AutoStartWindows = AutoStartWindows;
        Options.CurrentOptions.DocumentPath = DocumentsPath;
        Options.CurrentOptions.UseProxy = UseProxy;
        Options.CurrentOptions.ProxyHost = ProxyHost;
        Options.CurrentOptions.ProxyPort = ProxyPort;
        Options.CurrentOptions.ProxyUsername = ProxyUsername;
        // The password comes straight from the control because it has no backing string property
        // in this view model.
        Options.CurrentOptions.ProxyPassword = _passwordControl.Password;
        Options.CurrentOptions.HideWindowOnDeactivate = HideWindowOnDeactivate;

        Options.Save();
    }
}
