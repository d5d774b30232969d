using System.Globalization;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Connection;

public sealed class WebcastRequestBuilder
{
    /// <summary>
    /// The web client's query params for a room; AdditionalClientParams are merged in last, so
    /// they override the defaults.
    /// </summary>
    public static Dictionary<string, object> CreateDefaultClientParams(FensavexTikTokLiveClientOptions options, string roomId)
    {
        var clientParams = new Dictionary<string, object>
        {
            ["aid"] = 1988,
            ["app_name"] = "tiktok_web",
            ["device_platform"] = "web",
            ["room_id"] = roomId,
            ["app_language"] = options.ClientLanguage,
            ["webcast_language"] = options.ClientLanguage,
        };
        foreach (var pair in options.AdditionalClientParams)
            clientParams[pair.Key] = pair.Value;

        return clientParams;
    }

    /// <summary>
    /// The socket URL is the push server followed by the client params, the route params,
    /// internal_ext and cursor, each URL-encoded.
    /// </summary>
    public static SignedWebSocketBootstrap CreateSignedBootstrap((Response Response, IReadOnlyDictionary<string, string> Cookies) signed, IReadOnlyDictionary<string, object> clientParams)
    {
        var response = signed.Response;
        var query = clientParams
            .Select(pair => KeyValuePair.Create(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? string.Empty))
            .Concat(response.RouteParamsMap)
            .Append(KeyValuePair.Create("internal_ext", response.InternalExt ?? string.Empty))
            .Append(KeyValuePair.Create("cursor", response.Cursor ?? string.Empty))
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}");

        return new SignedWebSocketBootstrap
        {
            RoomId = Convert.ToString(clientParams["room_id"], CultureInfo.InvariantCulture) ?? string.Empty,
            WebSocketUrl = $"{response.PushServer}?{string.Join("&", query)}",
            HeartbeatDuration = response.HeartbeatDuration,
            CookieHeaders = signed.Cookies,
            InitialResponse = response,
        };
    }
}
