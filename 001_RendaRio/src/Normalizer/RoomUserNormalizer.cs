/*
 * Converts a TikTokLiveSharp RoomUserSeqMessage into a NormalizedRoomUserEvent with viewer counts,
 * popularity and a short contributor list. No single user is involved, so the user fields keep
 * their empty defaults.
 */
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class RoomUserNormalizer
{
    public static NormalizedRoomUserEvent Normalize(string method, long messageId, RoomUserSeqMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // TopContributors takes the first four ranks and keeps one name for each: nickname, else
        // display id, else id string. Ranks without any name are dropped, so the list can hold
        // fewer than four. Message shows Total, for example "120 viewers".
        return new NormalizedRoomUserEvent
        {
            EventType = NormalizedWebcastEventType.RoomUser,
            Method = method,
            MessageId = messageId,
            Timestamp = NormalizationHelpers.ResolveTimestamp(message.Header),
            RoomId = NormalizationHelpers.ResolveRoomId(message.Header),
            Message = $"{message.Total} viewers",
            ViewerCount = message.Total,
            TotalUser = message.TotalUser,
            Popularity = message.Popularity,
            TopContributors = message.RanksList
                .Take(4)
                .Select(rank => NormalizationHelpers.FirstNonEmpty(
                    rank.User?.NickName,
                    rank.User?.DisplayId,
                    rank.User?.IdStr))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray(),
            SourcePath = "RoomUserSeqMessage.RanksList|RoomUserSeqMessage.Total|RoomUserSeqMessage.Popularity"
        };
    }
}
