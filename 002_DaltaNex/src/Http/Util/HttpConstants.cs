/*
 * Names of the custom HTTP headers for device id, signature, correlation id and access token.
 */
namespace DaltaNex.Http.Util
{
    public static class HttpConstants
    {
        public const string DeviceIdHeader = "x-zenmerex-device";
        public const string SignatureHeader = "x-zenmerex-signature";
        public const string CorrelationIdHeader = "x-correlation-id";
        public const string AccessTokenHeader = "x-access-token";
    }
}
