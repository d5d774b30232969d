/*
 * Carries a barrage-type webcast event on top of the shared base fields: its kind, raw type code,
 * display text and two summary strings.
 */
namespace RendaRio.Events;

public sealed class NormalizedBarrageEvent : NormalizedWebcastEvent
{
    public NormalizedBarrageEventType Type { get; init; }

    public int RawMsgType { get; init; }

    public string BarrageMsgType { get; init; } = string.Empty;

    public string MessageText { get; init; } = string.Empty;

    public string SourcePathSummary { get; init; } = string.Empty;

    public string EventParamsSummary { get; init; } = string.Empty;
}
