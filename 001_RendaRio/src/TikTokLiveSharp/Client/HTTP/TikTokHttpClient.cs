/*
 * Fetches a room's first Response from a signing server, along with the cookies it returns for the
 * socket. One GET to /webcast/fetch carries the room id and, if given, the key. The
 * X-Set-TT-Cookie header is split into a name-to-value map, and the body is decoded into a
 * Response by WebcastResponseDecoder.
 */
using System.Net;
using RendaRio.Protocol;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace TikTokLiveSharp.Client.HTTP;

/// <summary>
/// Calls the signing server, which answers the first Response for a room and the socket cookies.
/// </summary>
public sealed class TikTokHttpClient
{
    public const string DefaultSigningServerUrl = "https://tiktok.eulerstream.com";

    private readonly TimeSpan _timeout;
    private readonly bool _enableCompression;
    private readonly IWebProxy? _proxy;
    private readonly string _language;

    public TikTokHttpClient(TimeSpan timeout, bool enableCompression, IWebProxy? proxy, string language)
    {
        _timeout = timeout;
        _enableCompression = enableCompression;
        _proxy = proxy;
        _language = language;
    }

    /// <summary>
    /// A null server URL means the public signing server. The cookies come from the
    /// X-Set-TT-Cookie header, written as "name=value; name2=value2".
    /// </summary>
    public async Task<(Response Response, IReadOnlyDictionary<string, string> Cookies)> GetSignedWebsocketData(string roomId, string? signServerUrl = null, string? apiKey = null)
    {
        var url = $"{(signServerUrl ?? DefaultSigningServerUrl).TrimEnd('/')}/webcast/fetch?room_id={Uri.EscapeDataString(roomId)}&client=ttlive-net";
        if (apiKey != null)
            url += "&apiKey=" + Uri.EscapeDataString(apiKey);

        using var request = new TikTokHttpRequest(url, _enableCompression, false, _timeout, _proxy, _language);
        using var response = await request.Get().ConfigureAwait(false);
        var cookies = new Dictionary<string, string>();
        if (response.Headers.TryGetValues("X-Set-TT-Cookie", out var headers))
        {
            // Several header values are joined with ';' before splitting, so "a=1; b=2" and a
            // second header "c=3" give three pairs; empty pieces are dropped.
            foreach (var pair in string.Join(';', headers).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only the first '=' splits, so "t=x=y" maps t to "x=y". A piece with no name or
                // no '=' is skipped, and a repeated name keeps its last value.
                var separator = pair.IndexOf('=');
                if (separator > 0)
                    cookies[pair[..separator]] = pair[(separator + 1)..];
            }
        }

        var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return (WebcastResponseDecoder.Decode(body), cookies);
    }
}
