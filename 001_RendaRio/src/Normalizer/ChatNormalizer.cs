/*
 * Converts a TikTokLiveSharp ChatMessage into a NormalizedChatEvent. Normalize reads the user,
 * identity and message-filter sub-objects once and derives levels and flags through the private
 * resolvers. It then writes those values into typed properties and again into a string dictionary
 * built by BuildRawMeta. A missing source yields null rather than false or 0, so consumers can
 * tell "unknown" from "no". Timestamp, room id, user id and avatar come from NormalizationHelpers,
 * the same way the other normalizers get them.
 */
using System.Globalization;
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace RendaRio.Normalizer;

public static class ChatNormalizer
{
    public static NormalizedChatEvent Normalize(string method, long messageId, ChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var user = message.User;
        var identity = message.UserIdentity;
        var msgFilter = message.MsgFilter;

        // Every level source passes through PositiveInt, so 0 or a negative value counts as
        // missing and anything above int.MaxValue is clamped.
        var badgeLevel = PositiveInt(user?.FansClub_Info?.FansLevel);
        var donateLevel = PositiveInt(user?.Fans_Club?.Data?.Level);
        var payGrade = PositiveInt(user?.Pay_Grade?.Level);
        var topDonatorRank = PositiveInt(user?.TopVipNo);
        var badgeNames = BuildBadgeNames(user);

        // Null when the message carries no UserIdentity, not false.
        var isHost = identity?.IsAnchor;
        bool? isFollower = ResolveFollower(user, identity);
        var isModerator = identity?.IsModeratorOfAnchor;
        bool? isSubscriber = ResolveSubscriber(user, identity, msgFilter);
        // Only true or null: a missing or non-positive rank never produces false.
        var isTopDonator = topDonatorRank.HasValue ? true : (bool?)null;
        // Levels fall back on each other when a source is missing. With badge level 3, no donate
        // level and pay grade 7, teamLevel is 3, fanLevel is 7 and fansClubLevel is 3.
        var teamLevel = badgeLevel ?? donateLevel;
        var fanLevel = payGrade ?? badgeLevel;
        var fansClubLevel = donateLevel ?? badgeLevel;

        // Message and Content both hold the raw chat text. IsSuperFan is always null and is passed
        // as null to BuildRawMeta too, so that key never appears in RawMeta.
        return new NormalizedChatEvent
        {
            EventType = NormalizedWebcastEventType.Chat,
            Method = method,
            MessageId = messageId,
            Timestamp = NormalizationHelpers.ResolveTimestamp(message.Header),
            RoomId = NormalizationHelpers.ResolveRoomId(message.Header),
            UserId = NormalizationHelpers.BuildUserId(user),
            UserUniqueId = user?.DisplayId ?? string.Empty,
            Nickname = user?.NickName ?? string.Empty,
            ProfilePictureUrl = NormalizationHelpers.FirstNonEmpty(
                NormalizationHelpers.GetImageUrl(user?.AvatarMedium),
                NormalizationHelpers.GetImageUrl(user?.AvatarLarge),
                NormalizationHelpers.GetImageUrl(user?.AvatarThumb)),
            SecUid = user?.SecUid ?? string.Empty,
            Message = message.Content ?? string.Empty,
            Content = message.Content ?? string.Empty,
            IsHost = isHost,
            IsFollower = isFollower,
            IsModerator = isModerator,
            IsSubscriber = isSubscriber,
            IsSuperFan = null,
            TeamLevel = teamLevel,
            FanLevel = fanLevel,
            FansClubLevel = fansClubLevel,
            IsTopDonator = isTopDonator,
            TopDonatorRank = topDonatorRank,
            BadgeNames = badgeNames,
            RawMeta = BuildRawMeta(
                isHost,
                isFollower,
                isModerator,
                isSubscriber,
                null,
                teamLevel,
                fanLevel,
                fansClubLevel,
                isTopDonator,
                topDonatorRank,
                badgeNames),
            SourcePath = "ChatMessage.User|ChatMessage.Content"
        };
    }

    /// <summary>
    /// Takes the first source available. Identity's follower flag wins outright, even when false.
    /// Without identity, the result is true from IsFollower or from a positive follow status on
    /// User or Follow_Info, and otherwise null. A follow status of 0 or below gives null, not
    /// false, because PositiveInt discards it.
    /// </summary>
    private static bool? ResolveFollower(User? user, UserIdentity? identity)
    {
        if (identity is not null)
            return identity.IsFollowerOfAnchor;

        if (user?.IsFollower == true)
            return true;

        var followStatus = PositiveInt(user?.FollowStatus) ?? PositiveInt(user?.Follow_Info?.FollowStatus);
        return followStatus.HasValue ? followStatus.Value > 0 : null;
    }

    /// <summary>
    /// Uses the same precedence: identity wins even when false, then the message filter.
    /// Subscribe_Info comes last, and either of its two flags makes the result true. With none of
    /// the three present the result is null.
    /// </summary>
    private static bool? ResolveSubscriber(User? user, UserIdentity? identity, MsgFilter? msgFilter)
    {
        if (identity is not null)
            return identity.IsSubscriberOfAnchor;

        if (msgFilter is not null)
            return msgFilter.IsSubscribedToAnchor;

        return user?.Subscribe_Info is null
            ? null
            : user.Subscribe_Info.IsSubscribe || user.Subscribe_Info.IsSubscribedToAnchor;
    }

    /// <summary>
    /// Maps null, 0 and negatives to null and clamps large values, so 5000000000 becomes
    /// 2147483647.
    /// </summary>
    private static int? PositiveInt(long? value)
    {
        if (!value.HasValue || value.Value <= 0)
            return null;

        return value.Value > int.MaxValue ? int.MaxValue : (int)value.Value;
    }

    /// <summary>
    /// Collects up to five trimmed strings per badge: text pattern, string, combine string and the
    /// ToString of DisplayType and SceneType. It then removes case-insensitive duplicates, keeping
    /// the first spelling seen, and keeps the first 20 in order.
    /// </summary>
    private static IReadOnlyList<string> BuildBadgeNames(User? user)
    {
        if (user?.BadgeList is null || user.BadgeList.Count == 0)
            return Array.Empty<string>();

        var values = new List<string>();
        foreach (var badge in user.BadgeList)
        {
            AddIfNotEmpty(values, badge.Text?.DefaultPattern);
            AddIfNotEmpty(values, badge.Str?.Str);
            AddIfNotEmpty(values, badge.Combine?.Str);
            AddIfNotEmpty(values, badge.DisplayType.ToString());
            AddIfNotEmpty(values, badge.SceneType.ToString());
        }

        return values
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList()
            .AsReadOnly();
    }

    private static void AddIfNotEmpty(List<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            values.Add(value.Trim());
    }

    /// <summary>
    /// Keys compare case-insensitively and each is written only when its value is non-null, so
    /// unknown flags are absent rather than empty. Badge names are joined with ", " and capped at
    /// 10, fewer than the 20 kept in BadgeNames.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildRawMeta(
        bool? isHost,
        bool? isFollower,
        bool? isModerator,
        bool? isSubscriber,
        bool? isSuperFan,
        int? teamLevel,
        int? fanLevel,
        int? fansClubLevel,
        bool? isTopDonator,
        int? topDonatorRank,
        IReadOnlyList<string> badgeNames)
    {
        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddMeta(meta, "isHost", isHost);
        AddMeta(meta, "isFollower", isFollower);
        AddMeta(meta, "isModerator", isModerator);
        AddMeta(meta, "isSubscriber", isSubscriber);
        AddMeta(meta, "isSuperFan", isSuperFan);
        AddMeta(meta, "teamLevel", teamLevel);
        AddMeta(meta, "fanLevel", fanLevel);
        AddMeta(meta, "fansClubLevel", fansClubLevel);
        AddMeta(meta, "isTopDonator", isTopDonator);
        AddMeta(meta, "topDonatorRank", topDonatorRank);

        if (badgeNames.Count > 0)
            meta["badgeNames"] = string.Join(", ", badgeNames.Take(10));

        return meta;
    }

    private static void AddMeta(Dictionary<string, string> meta, string key, object? value)
    {
        if (value is null)
            return;

        // Invariant culture keeps the text stable across machines: bools become "True" or "False"
        // and ints have no group separators.
        meta[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
