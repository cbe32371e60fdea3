/*
 * View model for the status window. It exposes the shared DocumentManager.Documents collection and
 * keeps ShowMinimizeButton as the inverse of the HideWindowOnDeactivate option. It reads the
 * product environment from app settings and follows the updater's lifecycle through its events. An
 * update moves from UpdateAvailable to ApplyingUpdate, then through percentage reports, and ends
 * at ApplyFinished or ApplyUpdateError; the handlers set the Updating, UpdateAvailable and
 * UpdateError flags that the view binds to.
 */
using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows.Input;
using ZenviRix.Misc;
using ZenviRix.Models;
using DaltaNex.Config.Utils;
using System;

namespace ZenviRix.UI;

public class StatusWindowViewModel : BaseViewModel
{
    private ObservableCollection<CheckedOutDocument> _documents = new();

    private ICommand _logoutCommand;

    private ConfigurationEnvironment _productEnvironment;

    private string _productInfo = string.Empty;

    private bool _updateAvailable;


    private bool _updating;

    private bool _updateError;

    private int _updatePercentage;

    private Version _updateVersion;

    private string _updateErrorMessage = string.Empty;

    /// <summary>
    /// Initialized from the options in force at construction, then kept current by the
    /// OptionsChanged handler in the constructor.
    /// </summary>
    private bool _showMinimizeButton = !Options.CurrentOptions.HideWindowOnDeactivate;

    public StatusWindowViewModel()
    {
        // The view model holds the same collection instance DocumentManager owns, so changes made
        // there appear here.
        Documents = DocumentManager.Documents;
        Options.OptionsChanged += options =>
        {
            ShowMinimizeButton = !options.HideWindowOnDeactivate;
        };
        DocumentManager.Documents.CollectionChanged += (_, _) =>
        {
            // Raising a change for Documents on every collection change makes bindings that read
            // derived values, such as counts, evaluate again.
            OnPropertyChanged(nameof(Documents));
        };

        // The parse ignores case. A missing or unparsable "Environment" setting leaves
        // ProductEnvironment at the enum's default value.
        if (Enum.TryParse(ConfigurationManager.AppSettings["Environment"], true, out ConfigurationEnvironment configEnvironment))
        {
            ProductEnvironment = configEnvironment;
        }

        Updater.ApplyingUpdate += OnApplyingUpdate;
        Updater.ApplyFinished += OnApplyFinished;
        Updater.UpdateAvailable += OnUpdateAvailable;
        Updater.ApplyUpdateError += OnUpdateError;
    }

    public string UpdateErrorMessage
    {
        get => _updateErrorMessage;
        set => SetProperty(ref _updateErrorMessage, value);
    }

    public bool UpdateError
    {
        get => _updateError;
        set => SetProperty(ref _updateError, value);
    }

    public ObservableCollection<CheckedOutDocument> Documents
    {
        get => _documents;
        set => SetProperty(ref _documents, value);
    }

    public ICommand LogoutCommand =>
        _logoutCommand ??= new RelayCommand((_) => Logout(),
            _ => true);

    public ConfigurationEnvironment ProductEnvironment
    {
        get => _productEnvironment;
        set => SetProperty(ref _productEnvironment, value);
    }

    public bool ShowMinimizeButton
    {
        get => _showMinimizeButton;
        set => SetProperty(ref _showMinimizeButton, value);
    }

    public bool UpdateAvailable
    {
        get => _updateAvailable;
        set => SetProperty(ref _updateAvailable, value);
    }

    public int UpdatePercentage
    {
        get => _updatePercentage;
        set => SetProperty(ref _updatePercentage, value);
    }

    public Version UpdateVersion
    {
        get => _updateVersion;
        set => SetProperty(ref _updateVersion, value);
    }

    public bool Updating
    {
        get => _updating;
        set => SetProperty(ref _updating, value);
    }

    private void OnUpdateError(string message)
    {
        // Clearing Updating and UpdateAvailable before setting UpdateError leaves the error as the
        // only active update state shown.
        Updating = false;
        UpdateAvailable = false;
        UpdateErrorMessage = message;
        UpdateError = true;

        // The notification icon is refreshed after the flags change, so it reflects the new update
        // state.
        App.UpdateNotificationIconName();
    }

    private void OnUpdateAvailable(Version version)
    {
        // A new available update clears any earlier error before the version and flag are set.
        UpdateError = false;
        UpdateVersion = version;
        UpdateAvailable = true;

        App.UpdateNotificationIconName();
    }

    private void OnApplyFinished()
    {
        Updating = false;
        // Progress reports are listened to only while an update is being applied; removing the
        // handler here keeps the next ApplyingUpdate from subscribing it twice.
        Updater.ApplyStatus -= OnApplyStatus;
    }

    private void OnApplyingUpdate(Version version)
    {
        UpdateAvailable = false;
        Updating = true;
        UpdateVersion = version;

        // Subscribing here, after Updating is set, means percentages arrive only for the update
        // now in progress.
        Updater.ApplyStatus += OnApplyStatus;
    }

    private void OnApplyStatus(int percent)
    {
        UpdatePercentage = percent;
    }

    /// <summary>
    /// Logout is delegated entirely to AuthenticationManager; the command passes no parameter
    /// through.
    /// </summary>
    private static void Logout() =>
        AuthenticationManager.Logout();
}
