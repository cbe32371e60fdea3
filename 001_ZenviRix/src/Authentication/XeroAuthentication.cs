/*
 * Opens the service's sign-in page for the provider in a WebView2 window and turns the outcome
 * into an AuthenticationResult. A TaskCompletionSource keeps the first of three outcomes:
 * navigating to the callback URL gives success, the five-minute timer gives a timeout error, and
 * closing the window gives a cancellation error. Each outcome uses TrySetResult, so any later one
 * is dropped.
 */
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
/// service's callback carries the token. Another provider's page of the service (its path is the
/// result's type) opens in the same window under the given title.
/// </summary>
public class XeroAuthentication : IAuthentication
{
    private static readonly TimeSpan _timeout = TimeSpan.FromMinutes(5);
    private readonly WebProxy _proxy;
    private readonly string _provider;
    private readonly string _title;

    public XeroAuthentication(WebProxy proxy, string provider = "xero", string title = null)
    {
        _proxy = proxy;
        _provider = provider;
        _title = title ?? ZenviRix.Properties.Resources.Xero_Login;
    }

    public Task<AuthenticationResult> Authenticate()
    {
        // SignIn builds WPF controls, so it runs on the UI thread; InvokeAsync returns a task of a
        // task, which Unwrap flattens into the sign-in's result.
        return App.UIDispatcher.InvokeAsync(SignIn).Task.Unwrap();
    }

    private async Task<AuthenticationResult> SignIn()
    {
        var apiUrl = ConfigUtils.LoadUserConfig().EnvironmentProperties["APIUrl"];
        // APIUrl is joined with no separator, so it must end with a slash.
        var callbackUrl = $"{apiUrl}auth/{_provider}/callback";
        var result = new TaskCompletionSource<AuthenticationResult>();
        var webView = new WebView2();
        var window = new Window
        {
            Title = _title,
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
        // Success and timeout both close the window, so this handler runs after them too; its
        // TrySetResult then changes nothing, and stopping the timer keeps it from firing later.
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

            // Cancelling stops the web view from loading the callback; the token comes from the
            // query string and is null when there is no token parameter.
            e.Cancel = true;
            result.TrySetResult(new AuthenticationResult
            {
                Status = AuthenticationResult.Result.Success,
                Token = HttpUtility.ParseQueryString(new Uri(e.Uri).Query)["token"],
                Type = _provider
            });
            window.Close();
        };

        window.Show();
        timer.Start();
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.AppDataPath, "WebView2"),
            new CoreWebView2EnvironmentOptions(_proxy == null ? null : $"--proxy-server={_proxy.Address}"));
        await webView.EnsureCoreWebView2Async(environment);
        webView.Source = new Uri($"{apiUrl}auth/{_provider}");
        return await result.Task;
    }
}
