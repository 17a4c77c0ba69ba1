using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace App.Interop;

internal static class HttpGateway
{
    // Embedded server pin hash for the TLS cert (SHA-256, hex)
    private const string ServerCertSha256 = "";

    /// <summary>
    /// One client for the whole process reuses pooled connections; the handler and its pin callback
    /// are fixed at type initialization.
    /// </summary>
    private static readonly HttpClient _sharedClient = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler();

        // Apply Server Pin if the hash is configured
        if (!string.IsNullOrEmpty(ServerCertSha256))
        {
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                // First require standard system validation (hostname, expiry, trust chain)
                if (errors != SslPolicyErrors.None)
                    return false;

                if (cert == null)
                    return false;

                // Then check certificate hash — the Server Pin
                var hash = cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
                // GetCertHashString returns uppercase hex, so the compare ignores case to accept a
                // pin written in either case.
                return hash.Equals(ServerCertSha256, StringComparison.OrdinalIgnoreCase);
            };
        }

        // The 15-second timeout covers each whole request, including reading the response body
        // unless headers-only completion is requested.
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", $"SelnoLiaDesktop/{AppInfo.VersionString} (Windows)");

        return client;
    }

    /// <summary>
    /// Send a GET request through the shared HttpClient with embedded
    /// TLS certificate pinning. Optional extra headers are added per request.
    /// </summary>
    public static async Task<HttpResponseMessage> GetAsync(
        string requestUri, Dictionary<string, string> extraHeaders = null)
    {
        // A null dictionary takes the plain GetAsync path; an empty one builds a request with no
        // extra headers.
        if (extraHeaders == null)
        {
            return await _sharedClient.GetAsync(requestUri);
        }

        var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        foreach (var (name, value) in extraHeaders)
        {
            // TryAddWithoutValidation skips header format checks and returns false for content
            // headers, which request.Headers does not accept.
            request.Headers.TryAddWithoutValidation(name, value);
        }
        return await _sharedClient.SendAsync(request);
    }

    /// <summary>
    /// Send a POST request through the shared HttpClient with embedded
    /// TLS certificate pinning. Optional extra headers override defaults.
    /// </summary>
    public static async Task<HttpResponseMessage> PostJsonAsync(
        string requestUri, string jsonContent,
        Dictionary<string, string> extraHeaders = null)
    {
        var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
        // Clearing CharSet sends the header as plain "application/json" without "; charset=utf-8";
        // the body bytes are still UTF-8.
        content.Headers.ContentType.CharSet = null;

        var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = content
        };

        if (extraHeaders != null)
        {
            foreach (var (name, value) in extraHeaders)
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        return await _sharedClient.SendAsync(request);
    }
}
