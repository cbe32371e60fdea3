using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using DaltaNex.Config.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenviRix.Authentication;

/// <summary>
/// Signs the user in with Xero on the service's sign-in page, in a window of its own; the
/// service's callback carries the token.
/// </summary>
public class XeroAuthentication : IAuthentication
{
    private static readonly TimeSpan _timeout = TimeSpan.FromMinutes(5);
    private readonly WebProxy _proxy;

    public XeroAuthentication(WebProxy proxy)
    {
        _proxy = proxy;
    }

    public Task<AuthenticationResult> Authenticate()
    {
        return App.UIDispatcher.InvokeAsync(SignIn).Task.Unwrap();
    }

    private async Task<AuthenticationResult> SignIn()
    {
        var apiUrl = ConfigUtils.LoadUserConfig().EnvironmentProperties["APIUrl"];
        var callbackUrl = $"{apiUrl}auth/xero/callback";
        var result = new TaskCompletionSource<AuthenticationResult>();
        var webView = new WebView2();
        var window = new Window
        {
            Title = ZenviRix.Properties.Resources.Xero_Login,
            Width = 600,
            Height = 750,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = webView
        };
        var timer = new DispatcherTimer { Interval = _timeout };
        timer.Tick += (_, _) =>
        {
            result.TrySetResult(AuthenticationResult.Error(ZenviRix.Properties.Resources.Authentication_Timeout));
            window.Close();
        };
        window.Closed += (_, _) =>
        {
            timer.Stop();
            result.TrySetResult(AuthenticationResult.Error(ZenviRix.Properties.Resources.Login_cancelled));
        };
        webView.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(callbackUrl, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Cancel = true;
            result.TrySetResult(new AuthenticationResult
            {
                Status = AuthenticationResult.Result.Success,
                Token = HttpUtility.ParseQueryString(new Uri(e.Uri).Query)["token"],
                Type = "xero"
            });
            window.Close();
        };

        window.Show();
        timer.Start();
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.AppDataPath, "WebView2"),
            new CoreWebView2EnvironmentOptions(_proxy == null ? null : $"--proxy-server={_proxy.Address}"));
        await webView.EnsureCoreWebView2Async(environment);
        webView.Source = new Uri($"{apiUrl}auth/xero");
        return await result.Task;
    }
}
