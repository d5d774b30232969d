using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TikTokLiveSharp.Client.HTTP;

namespace RendaRio.Connection;

/// <summary>
/// Finds the room of a unique id from TikTok's live page and its room info JSON.
/// </summary>
public sealed class RoomInfoResolver
{
    private readonly FensavexTikTokLiveClientOptions _options;

    public RoomInfoResolver(FensavexTikTokLiveClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// A configured RoomId is used as it is, with nothing fetched. Otherwise the room info's
    /// data.user.roomId wins over the "roomId" in the page, and a failed fetch or a room id in
    /// neither throws.
    /// </summary>
    public async Task<ResolvedRoomInfo> ResolveAsync(CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(_options.RoomId))
            return new ResolvedRoomInfo { UniqueId = _options.UniqueId, RoomId = _options.RoomId, ResolutionSource = "options" };

        var uniqueId = Uri.EscapeDataString(_options.UniqueId.Trim().TrimStart('@'));
        var webUrl = _options.TikTokWebUrl.TrimEnd('/');
        var html = await GetStringAsync($"{webUrl}/@{uniqueId}/live", cancellationToken).ConfigureAwait(false);
        var roomInfo = JObject.Parse(await GetStringAsync($"{webUrl}/api-live/user/room/?aid=1988&uniqueId={uniqueId}", cancellationToken).ConfigureAwait(false));

        var infoRoomId = roomInfo.SelectToken("data.user.roomId")?.ToString();
        var pageRoomId = Regex.Match(html, "\"roomId\":\"(\\d+)\"").Groups[1].Value;
        var roomId = string.IsNullOrWhiteSpace(infoRoomId) ? pageRoomId : infoRoomId;
        if (string.IsNullOrWhiteSpace(roomId))
            throw new InvalidOperationException($"No room id found for '{_options.UniqueId}'.");

        return new ResolvedRoomInfo
        {
            UniqueId = _options.UniqueId,
            RoomId = roomId,
            RoomInfo = roomInfo,
            LivePageHtml = html,
            RoomStatus = roomInfo.SelectToken("data.liveRoom.status")?.Value<int?>(),
            ResolutionSource = string.IsNullOrWhiteSpace(infoRoomId) ? "live-page" : "room-info",
        };
    }

    private async Task<string> GetStringAsync(string url, CancellationToken cancellationToken)
    {
        using var request = new TikTokHttpRequest(url, _options.EnableCompression, false, TimeSpan.FromSeconds(_options.TimeoutSeconds), _options.Proxy, _options.ClientLanguage);
        using var response = await request.Get(cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
