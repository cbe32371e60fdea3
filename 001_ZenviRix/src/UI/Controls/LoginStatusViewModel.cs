/*
 * Tracks the login state and the user's display name for binding. The constructor copies the
 * current state. It then subscribes to LoginStatusChanged with a lambda that refreshes both values
 * on each change.
 */
using System.Threading.Tasks;

namespace ZenviRix.UI.Controls;

public class LoginStatusViewModel : BaseViewModel
{
    private bool _isLoggedIn;
    private string _username = string.Empty;

    public LoginStatusViewModel()
    {
        IsLoggedIn = AuthenticationManager.IsLoggedIn;
        UpdateUsername();

        AuthenticationManager.LoginStatusChanged += (loggedIn, _) =>
        {
            IsLoggedIn = loggedIn;
            UpdateUsername();
            return Task.CompletedTask;
        };
    }

    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        set => SetProperty(ref _isLoggedIn, value);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    private void UpdateUsername()
    {
        // Falls back to an empty string when there is no user or no display name, so this method
        // never assigns null.
        Username = AuthenticationManager.User?.DisplayName ?? string.Empty;
    }
}
