/*
 * Gift event data filled by GiftNormalizer: gift id, name, count, diamond value and whether the
 * streak has ended.
 */
namespace RendaRio.Events;

public sealed class NormalizedGiftEvent : NormalizedWebcastEvent
{
    public long GiftId { get; init; }

    public string GiftName { get; init; } = string.Empty;

    public long GiftCount { get; init; }

    public long DiamondCount { get; init; }

    public bool StreakFinished { get; init; }
}
