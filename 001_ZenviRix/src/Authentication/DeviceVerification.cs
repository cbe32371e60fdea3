using System.Dynamic;
using System.Threading.Tasks;
using DaltaNex.Http;
using DaltaNex.Http.Response;
using DaltaNex.Model;
using DaltaNex.Repository.Api;

namespace ZenviRix.Authentication;

/// <summary>
/// The device's registration and validation, and the signed-in user's details, through one API
/// client.
/// </summary>
public class DeviceVerification
{
    private readonly MetatronClient _client;

    public DeviceVerification(MetatronClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Null while the device isn't registered yet, else the service's validation (null when it
    /// fails).
    /// </summary>
    public Task<DeviceRegistrationResponse> Validate()
    {
        return _client.EncryptionService?.IsConfigured == true
            ? new DeviceApiAuthenticationRepository(_client).Validate()
            : Task.FromResult<DeviceRegistrationResponse>(null);
    }

    public async Task<DeviceRegistrationResponse> Register(string token, string type)
    {
        dynamic details = new ExpandoObject();
        details.token = token;
        return await new DeviceApiAuthenticationRepository(_client).Register(type, details);
    }

    public Task<User> GetUserDetails(string userId)
    {
        return new UserApiAuthenticationRepository(_client).GetById(userId);
    }
}
