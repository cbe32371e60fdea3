using System.Threading.Tasks;

namespace ZenviRix.Authentication;

/// <summary>
/// A way of signing the user in that gives a token for device registration.
/// </summary>
public interface IAuthentication
{
    Task<AuthenticationResult> Authenticate();
}
