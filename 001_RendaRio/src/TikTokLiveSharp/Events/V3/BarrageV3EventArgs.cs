/*
 * Carries one normalized barrage event to OnBarrageV3, OnFanLevelUp and OnSuperFanJoin handlers,
 * and TikTokLiveClient fills every property from that event. Strings default to empty, while Level
 * and DisplayConfig default to -1, so an unset value shows as -1 rather than 0.
 */
namespace TikTokLiveSharp.Events.V3;

/// <summary>
/// The fields read from one barrage message.
/// </summary>
public sealed class BarrageV3EventArgs : EventArgs
{
    public string Method { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int RawMsgType { get; init; }
    public string BarrageMsgType { get; init; } = string.Empty;
    public string ContentKey { get; init; } = string.Empty;
    public string Pattern { get; init; } = string.Empty;
    public string MessageText { get; init; } = string.Empty;
    public string UserUniqueId { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string Nickname { get; init; } = string.Empty;
    public string ProfilePictureUrl { get; init; } = string.Empty;
    public string SecUid { get; init; } = string.Empty;
    public int Level { get; init; } = -1;
    public string DisplayType { get; init; } = string.Empty;
    public int DisplayConfig { get; init; } = -1;
    public string SourcePathSummary { get; init; } = string.Empty;
    public string EventParamsSummary { get; init; } = string.Empty;
}
