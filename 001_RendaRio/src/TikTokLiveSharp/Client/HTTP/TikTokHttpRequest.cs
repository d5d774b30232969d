/*
 * Wraps one GET in its own HttpClient. Its handler uses a process-wide cookie container, so
 * cookies stored by any request go out with later ones and are there for the socket. Compression,
 * proxy, timeout and Accept-Language are set per request. Get throws on a non-2xx status, and
 * Dispose releases the client.
 */
using System.Net;

namespace TikTokLiveSharp.Client.HTTP;

/// <summary>
/// One GET request. Every request shares CookieJar, so cookies set by TikTok reach the socket.
/// </summary>
public sealed class TikTokHttpRequest : IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _uri;

    public TikTokHttpRequest(string url, bool enableCompression = true, bool skipCertValidation = false, TimeSpan? timeout = null, IWebProxy? proxy = null, string? language = null)
    {
        _uri = new Uri(url);
        // The first request creates the jar, and every later request reuses it.
        CookieJar ??= new CookieContainer();
        var handler = new HttpClientHandler
        {
            CookieContainer = CookieJar,
            AutomaticDecompression = enableCompression ? DecompressionMethods.All : DecompressionMethods.None,
            Proxy = proxy,
            UseProxy = proxy != null,
        };
        if (skipCertValidation)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

        // With no timeout given, the client waits ten seconds.
        _client = new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
        if (!string.IsNullOrWhiteSpace(language))
            _client.DefaultRequestHeaders.AcceptLanguage.ParseAdd(language);
    }

    public static CookieContainer? CookieJar { get; private set; }

    /// <summary>
    /// Throws HttpRequestException for a status outside 2xx.
    /// </summary>
    public async Task<HttpResponseMessage> Get(CancellationToken cancellationToken = default)
    {
        var response = await _client.GetAsync(_uri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return response;
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}
