/*
 * Flat, init-only record of the fields read from one message, with strings defaulting to empty so
 * readers need no null checks.
 */
namespace RendaRio.Protocol;

public sealed class DecodedMessage
{
    public long MessageId { get; init; }

    public int RawMsgType { get; init; }

    public bool HasExtensionBuffer { get; init; }

    public string Method { get; init; } = string.Empty;

    public string DecodedType { get; init; } = string.Empty;

    public string BarrageMsgType { get; init; } = string.Empty;

    public string ContentKey { get; init; } = string.Empty;

    public string Pattern { get; init; } = string.Empty;

    public string MessageText { get; init; } = string.Empty;

    /// <summary>
    /// The level and display-config fields default to -1, the same marker the normalizer uses for
    /// an absent param, so 0 remains a real value.
    /// </summary>
    public int FansLevel { get; init; } = -1;

    public int FansDisplayConfig { get; init; } = -1;

    public int UserGradeLevel { get; init; } = -1;

    public int UserGradeDisplayConfig { get; init; } = -1;

    public string UserGradeUserId { get; init; } = string.Empty;

    public string TextPiecesSummary { get; init; } = string.Empty;

    public string EventParamsSummary { get; init; } = string.Empty;

    public string CandidateSummary { get; init; } = string.Empty;

    public string ExtensionBufferBase64Head { get; init; } = string.Empty;
}
