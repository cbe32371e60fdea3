using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Targets;

namespace ZenviRix.Misc;

/// <summary>
/// Posts each log event, rendered with its Layout, to the log intake at the app setting
/// DataDogUrl through the proxy.
/// </summary>
[Target("ProxyDataDog")]
public class ProxyDataDogTarget : AsyncTaskTarget
{
    private HttpClient _httpClient = new();

    public string ApiKey { get; set; }

    public WebProxy Proxy { get; set; }

    /// <summary>
    /// Whether the events' own properties are included, as IncludeEventProperties.
    /// </summary>
    public bool IncludeAllProperties
    {
        get => IncludeEventProperties;
        set => IncludeEventProperties = value;
    }

    protected override void InitializeTarget()
    {
        base.InitializeTarget();
        UpdateProxy(Proxy);
    }

    /// <summary>
    /// Rebuilds the HTTP client on the proxy.
    /// </summary>
    public void UpdateProxy(WebProxy proxy)
    {
        Proxy = proxy;
        _httpClient = new HttpClient(new HttpClientHandler { Proxy = proxy });
    }

    protected override async Task WriteAsyncTask(LogEventInfo logEvent, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["DataDogUrl"])
        {
            Content = new StringContent(RenderLogEvent(Layout, logEvent), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("DD-API-KEY", ApiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
