/*
 * Carries the decoded summary of one message to OnDecodedData handlers; TikTokLiveClient copies
 * each field from the transport's decoded message. Strings default to empty and HasExtensionBuffer
 * to false.
 */
namespace TikTokLiveSharp.Events.V3;

/// <summary>
/// Summary of one decoded message. The level fields are -1 where they do not apply.
/// </summary>
public sealed class DecodedDataEventArgs : EventArgs
{
    public string Method { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int RawMsgType { get; init; }
    public string DecodedType { get; init; } = string.Empty;
    public string BarrageMsgType { get; init; } = string.Empty;
    public string ContentKey { get; init; } = string.Empty;
    public string Pattern { get; init; } = string.Empty;
    public string MessageText { get; init; } = string.Empty;
    /// <summary>
    /// Fan level and user grade are kept apart, each with its own display config, since a barrage
    /// message has separate parameters for each.
    /// </summary>
    public int FansLevel { get; init; } = -1;
    public int FansDisplayConfig { get; init; } = -1;
    public int UserGradeLevel { get; init; } = -1;
    public int UserGradeDisplayConfig { get; init; } = -1;
    public string UserGradeUserId { get; init; } = string.Empty;
    public string TextPiecesSummary { get; init; } = string.Empty;
    public string EventParamsSummary { get; init; } = string.Empty;
    public string CandidateSummary { get; init; } = string.Empty;
    public bool HasExtensionBuffer { get; init; }
    public string ExtensionBufferBase64Head { get; init; } = string.Empty;
}
