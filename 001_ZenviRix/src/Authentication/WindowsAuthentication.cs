using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using NLog;
using ZenviRix.Misc;

namespace ZenviRix.Authentication;

/// <summary>
/// Signs the Windows user in with their Microsoft account through the Windows broker: silently
/// with the operating system's account, interactively when that needs the user.
/// </summary>
public class WindowsAuthentication : IAuthentication
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly WebProxy _proxy;

    public WindowsAuthentication(WebProxy proxy)
    {
        _proxy = proxy;
    }

    public async Task<AuthenticationResult> Authenticate()
    {
        try
        {
            // With no app registration, the Microsoft sign-in can't be had: the document-service
            // stand-in's Microsoft sign-in page stands in for it.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["MsalClientId"]))
            {
                return await new XeroAuthentication(_proxy, "msft", ZenviRix.Properties.Resources.Login_With_Windows).Authenticate();
            }

            var scopes = ConfigurationManager.AppSettings["MsalScopes"].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var application = PublicClientApplicationBuilder.Create(ConfigurationManager.AppSettings["MsalClientId"])
                .WithAuthority(AzureCloudInstance.AzurePublic, ConfigurationManager.AppSettings["MsalTenant"])
                .WithDefaultRedirectUri()
                .WithParentActivityOrWindow(NativeMethods.GetForegroundWindow)
                .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows))
                .WithHttpClientFactory(new ProxyHttpClientFactory(_proxy))
                .Build();

            Microsoft.Identity.Client.AuthenticationResult result;
            try
            {
                result = await application.AcquireTokenSilent(scopes, PublicClientApplication.OperatingSystemAccount).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                result = await application.AcquireTokenInteractive(scopes)
                    .WithAccount(PublicClientApplication.OperatingSystemAccount)
                    .ExecuteAsync();
            }

            return new AuthenticationResult { Status = AuthenticationResult.Result.Success, Token = result.AccessToken, Type = "msft" };
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Windows sign-in failed");
            return AuthenticationResult.Error(e.Message);
        }
    }

    /// <summary>
    /// Hands MSAL an HttpClient that goes through the options' proxy.
    /// </summary>
    private class ProxyHttpClientFactory : IMsalHttpClientFactory
    {
        private readonly HttpClient _httpClient;

        public ProxyHttpClientFactory(WebProxy proxy)
        {
            _httpClient = new HttpClient(new HttpClientHandler { Proxy = proxy });
        }

        public HttpClient GetHttpClient() => _httpClient;
    }
}
