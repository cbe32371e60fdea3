/*
 * Sends requests to one service base URL and returns each reply body as text, or throws a typed
 * exception when the status is not a success. GetAsync, PostAsync, RawPostAsync and
 * GetCustomActionAsync all pass through SendAsync. SendAsync loads the base URL from user config
 * on first use if none is set, adds whichever token, device, correlation and signature headers are
 * available, and maps a failing status to an exception. The base URL and the header values are
 * instance state, set through UpdateHttpEndpoint and UpdateClientHeaders and read by every later
 * request.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DaltaNex.Config.Utils;
using DaltaNex.Encryption;
using DaltaNex.Exception;
using DaltaNex.Http.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace DaltaNex.Http
{
    /// <summary>
    /// HTTP client for the document service; every call returns the raw JSON text of the reply.
    /// Requests are signed with the device's shared secret once the EncryptionService holds one.
    /// </summary>
    public class MetatronClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient _httpClient;
        private readonly object _endpointLock = new();
        private string? _baseUrl;
        /// <summary>
        /// While non-null, these two are added as headers to every request.
        /// </summary>
        private string? _token;
        private string? _deviceApiId;

        public MetatronClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // Each construction overwrites Instance; earlier clients keep working but are no
            // longer reachable through it.
            Instance = this;
        }

        /// <summary>
        /// The client made last.
        /// </summary>
        public static MetatronClient Instance { get; private set; } = null!;

        public EncryptionService? EncryptionService { get; set; }

        /// <summary>
        /// Without a url the environment's APIUrl is read again from the user config.
        /// </summary>
        public void UpdateHttpEndpoint(string? url = null)
        {
            // An explicit url wins; passing null re-reads config even if a url was set earlier.
            _baseUrl = url ?? ConfigUtils.LoadUserConfig().EnvironmentProperties["APIUrl"];
        }

        /// <summary>
        /// A null argument leaves that header as it is.
        /// </summary>
        public void UpdateClientHeaders(string? token = null, string? deviceApiId = null)
        {
            // Because null keeps the old value, a header once set cannot be cleared here.
            _token = token ?? _token;
            _deviceApiId = deviceApiId ?? _deviceApiId;
        }

        public Task<string?> GetAsync(string endpoint, string? id = null, object? additionalData = null,
            string? correlationId = null)
        {
            // For example, endpoint "document" with id "42" gives "document/42", and a null or
            // empty id gives just "document".
            var path = string.IsNullOrEmpty(id) ? endpoint : $"{endpoint}/{id}";
            // Each top-level property becomes an escaped name=value pair, so new { type = "a b" }
            // gives "type=a%20b".
            var query = additionalData == null
                ? string.Empty
                : string.Join("&", JObject.FromObject(additionalData).Properties()
                    .Select(p => $"{Uri.EscapeDataString(p.Name)}={Uri.EscapeDataString(p.Value.ToString())}"));
            return SendAsync(HttpMethod.Get, path, query, null, correlationId);
        }

        public Task<string?> PostAsync(string endpoint, object data, string? correlationId = null)
        {
            // Serialized with Json.NET's default settings, then sent as raw text.
            return RawPostAsync(endpoint, JsonConvert.SerializeObject(data), correlationId);
        }

        public Task<string?> RawPostAsync(string endpoint, string data, string? correlationId = null)
        {
            return SendAsync(HttpMethod.Post, endpoint, string.Empty, data, correlationId);
        }

        /// <summary>
        /// Posts the action and its data in the service's request envelope.
        /// </summary>
        public Task<string?> GetCustomActionAsync(string endpoint, string action, object data)
        {
            // The action name is wrapped in an HttpAction and placed beside the data in an
            // HttpPayload, which is posted as JSON.
            return PostAsync(endpoint, new HttpPayload { Action = new HttpAction { Value = action }, Data = data });
        }

        private async Task<string?> SendAsync(HttpMethod method, string path, string query, string? body,
            string? correlationId)
        {
            // The first requests of a new client may come from several threads at once.
            lock (_endpointLock)
            {
                // An endpoint already set through UpdateHttpEndpoint is kept, so config is read
                // only when none has been set.
                if (_baseUrl == null)
                {
                    UpdateHttpEndpoint();
                }
            }

            var url = $"{_baseUrl!.TrimEnd('/')}/{path}{(query.Length > 0 ? "?" + query : string.Empty)}";
            using var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            if (_token != null)
            {
                request.Headers.Add(HttpConstants.AccessTokenHeader, _token);
            }

            if (_deviceApiId != null)
            {
                request.Headers.Add(HttpConstants.DeviceIdHeader, _deviceApiId);
            }

            if (correlationId != null)
            {
                request.Headers.Add(HttpConstants.CorrelationIdHeader, correlationId);
            }

            // Without a configured EncryptionService the request goes out unsigned.
            if (EncryptionService is { IsConfigured: true })
            {
                // The signature covers only the path and the body, not the base URL or the query;
                // a GET signs an empty body.
                request.Headers.Add(HttpConstants.SignatureHeader, EncryptionService.ComputeSignature(path, body ?? string.Empty));
            }

            Logger.Trace("{method} {url}", method, url);
            using var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so that a failure can quote it.
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return text;
            }

            var message = $"{method} {path} failed with {(int)response.StatusCode}: {text}";
            // 400 gives BadRequestException, 401 and 403 give AuthorizationException, and any
            // other failing status gives ApiException, with a message such as "GET document/42
            // failed with 404: …".
            throw response.StatusCode switch
            {
                HttpStatusCode.BadRequest => new BadRequestException(message),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new AuthorizationException(message),
                _ => new ApiException(message)
            };
        }
    }
}
