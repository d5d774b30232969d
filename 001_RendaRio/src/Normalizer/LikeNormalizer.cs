/*
 * Converts a TikTokLiveSharp LikeMessage into a NormalizedLikeEvent. Identity and avatar fields
 * come from the message's User through NormalizationHelpers, and the like counts are copied as
 * given.
 */
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class LikeNormalizer
{
    public static NormalizedLikeEvent Normalize(string method, long messageId, LikeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Count and Total are copied without checks. Message renders Count without a singular
        // form, so 15 gives "15 likes" and 1 gives "1 likes".
        return new NormalizedLikeEvent
        {
            EventType = NormalizedWebcastEventType.Like,
            Method = method,
            MessageId = messageId,
            Timestamp = NormalizationHelpers.ResolveTimestamp(message.Header),
            RoomId = NormalizationHelpers.ResolveRoomId(message.Header),
            UserId = NormalizationHelpers.BuildUserId(message.User),
            UserUniqueId = message.User?.DisplayId ?? string.Empty,
            Nickname = message.User?.NickName ?? string.Empty,
            ProfilePictureUrl = NormalizationHelpers.FirstNonEmpty(
                NormalizationHelpers.GetImageUrl(message.User?.AvatarMedium),
                NormalizationHelpers.GetImageUrl(message.User?.AvatarLarge),
                NormalizationHelpers.GetImageUrl(message.User?.AvatarThumb)),
            SecUid = message.User?.SecUid ?? string.Empty,
            Message = $"{message.Count} likes",
            Count = message.Count,
            Total = message.Total,
            SourcePath = "LikeMessage.User|LikeMessage.Count|LikeMessage.Total"
        };
    }
}
