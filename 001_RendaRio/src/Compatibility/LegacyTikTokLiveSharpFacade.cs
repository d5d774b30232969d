/*
 * Wraps an existing TikTokLiveClient, rejecting null, and exposes its connection flag plus room ID
 * and host name, with either string becoming empty when null.
 */
using TikTokLiveSharp.Client;

namespace RendaRio.Compatibility;

public sealed class LegacyTikTokLiveSharpFacade
{
    public LegacyTikTokLiveSharpFacade(TikTokLiveClient legacyClient)
    {
        LegacyClient = legacyClient ?? throw new ArgumentNullException(nameof(legacyClient));
    }

    public TikTokLiveClient LegacyClient { get; }

    public bool Connected => LegacyClient.Connected;

    public string RoomId => LegacyClient.RoomID ?? string.Empty;

    public string UniqueId => LegacyClient.HostName ?? string.Empty;
}
