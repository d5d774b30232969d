/*
 * Converts a TikTokLiveSharp MemberMessage into a NormalizedMemberEvent. It combines top-level
 * message fields with those of its User and uses NormalizationHelpers for the header and avatar
 * values.
 */
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class MemberNormalizer
{
    public static NormalizedMemberEvent Normalize(string method, long messageId, MemberMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // UserId prefers the message's own UserId when positive, else the User's IdStr or positive
        // Id. Message uses ActionDescription when it is non-blank, else the nickname, else empty.
        // Message is trimmed by FirstNonEmpty, while ActionDescription is stored untrimmed.
        return new NormalizedMemberEvent
        {
            EventType = NormalizedWebcastEventType.Member,
            Method = method,
            MessageId = messageId,
            Timestamp = NormalizationHelpers.ResolveTimestamp(message.Header),
            RoomId = NormalizationHelpers.ResolveRoomId(message.Header),
            UserId = NormalizationHelpers.FirstNonEmpty(
                message.UserId > 0 ? message.UserId.ToString() : string.Empty,
                NormalizationHelpers.BuildUserId(message.User)),
            UserUniqueId = message.User?.DisplayId ?? string.Empty,
            Nickname = message.User?.NickName ?? string.Empty,
            ProfilePictureUrl = NormalizationHelpers.FirstNonEmpty(
                NormalizationHelpers.GetImageUrl(message.User?.AvatarMedium),
                NormalizationHelpers.GetImageUrl(message.User?.AvatarLarge),
                NormalizationHelpers.GetImageUrl(message.User?.AvatarThumb)),
            SecUid = message.User?.SecUid ?? string.Empty,
            Message = NormalizationHelpers.FirstNonEmpty(message.ActionDescription, message.User?.NickName),
            MemberCount = message.MemberCount,
            Action = message.Action,
            ActionDescription = message.ActionDescription ?? string.Empty,
            EnterType = message.EnterType,
            SourcePath = "MemberMessage.User|MemberMessage.MemberCount|MemberMessage.Action"
        };
    }
}
