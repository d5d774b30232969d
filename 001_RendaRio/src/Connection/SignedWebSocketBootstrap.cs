using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Connection;

/// <summary>
/// What a socket needs after signing: its full URL, heartbeat, cookies and the first Response.
/// </summary>
public sealed record SignedWebSocketBootstrap
{
    public string RoomId { get; init; } = string.Empty;

    public string WebSocketUrl { get; init; } = string.Empty;

    /// <summary>
    /// Milliseconds between heartbeats.
    /// </summary>
    public int HeartbeatDuration { get; init; }

    public IReadOnlyDictionary<string, string> CookieHeaders { get; init; } = new Dictionary<string, string>();

    public Response? InitialResponse { get; init; }
}
