/*
 * Converts a TikTokLiveSharp GiftMessage into a NormalizedGiftEvent. The common user, room and
 * timestamp fields come through NormalizationHelpers, and the gift values come directly from the
 * message and its Gift object.
 */
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class GiftNormalizer
{
    public static NormalizedGiftEvent Normalize(string method, long messageId, GiftMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var nickname = message.User?.NickName ?? string.Empty;
        // Falls back to Describe only when Name is null; an empty Name is kept as it is.
        var giftName = message.Gift?.Name ?? message.Gift?.Describe ?? string.Empty;
        // A sentence such as "alice sent Rose" is built only when both parts are non-blank.
        // Otherwise Message falls back to the gift name alone, or to empty.
        var composedMessage = !string.IsNullOrWhiteSpace(nickname) && !string.IsNullOrWhiteSpace(giftName)
            ? $"{nickname} sent {giftName}"
            : string.Empty;

        // GiftId prefers the message's own id when positive, and GiftCount prefers ComboCount over
        // RepeatCount when positive. The streak counts as finished when RepeatEnd is 1 or the gift
        // is not marked streakable, which includes a null Gift.
        return new NormalizedGiftEvent
        {
            EventType = NormalizedWebcastEventType.Gift,
            Method = method,
            MessageId = messageId,
            Timestamp = NormalizationHelpers.ResolveTimestamp(message.Header),
            RoomId = NormalizationHelpers.ResolveRoomId(message.Header),
            UserId = NormalizationHelpers.BuildUserId(message.User),
            UserUniqueId = message.User?.DisplayId ?? string.Empty,
            Nickname = nickname,
            ProfilePictureUrl = NormalizationHelpers.FirstNonEmpty(
                NormalizationHelpers.GetImageUrl(message.User?.AvatarMedium),
                NormalizationHelpers.GetImageUrl(message.User?.AvatarLarge),
                NormalizationHelpers.GetImageUrl(message.User?.AvatarThumb)),
            SecUid = message.User?.SecUid ?? string.Empty,
            Message = NormalizationHelpers.FirstNonEmpty(composedMessage, giftName),
            GiftId = message.GiftId > 0 ? message.GiftId : message.Gift?.Id ?? 0,
            GiftName = giftName,
            GiftCount = message.ComboCount > 0 ? message.ComboCount : message.RepeatCount,
            DiamondCount = message.Gift?.DiamondCount ?? 0,
            StreakFinished = message.RepeatEnd == 1 || message.Gift?.IsStreakable != true,
            SourcePath = "GiftMessage.User|GiftMessage.Gift"
        };
    }
}
