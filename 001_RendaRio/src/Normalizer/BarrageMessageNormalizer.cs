/*
 * Turns one protobuf barrage message into a flat NormalizedBarrageEvent. Text pieces give the
 * content key, pattern and display text. User fields come from the message's primary user and fall
 * back to event params that are looked up under several alias keys. Level and display config come
 * from the fan-level or user-grade params. The content key and pattern then pick a barrage
 * subtype, which is mapped onto a webcast event type, and a summary records the source path of
 * each filled field. All members are static and keep no state.
 */
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class BarrageMessageNormalizer
{
    public static NormalizedBarrageEvent Normalize(
        string method,
        long messageId,
        int rawMsgType,
        BarrageMessage barrageMessage)
    {
        // Only the message is null-checked; method and ids are copied through as given.
        ArgumentNullException.ThrowIfNull(barrageMessage);
        var (user, userSourcePath) = NormalizationHelpers.TryResolvePrimaryUser(barrageMessage);
        var (text, textSourcePath) = NormalizationHelpers.ResolvePrimaryText(barrageMessage);
        // Missing text leaves the key and pattern empty rather than null, so ResolveType's
        // Contains calls and the summary's blank checks work on any message.
        var contentKey = text?.Key ?? string.Empty;
        var pattern = text?.DefaultPattern ?? string.Empty;
        var displayText = NormalizationHelpers.BuildDisplayText(text);
        // Each lookup passes alternative spellings of one key to GetEventParamValue. The results
        // serve as fallbacks below and as comparison values in the source-path summary.
        var eventUniqueId = NormalizationHelpers.GetEventParamValue(barrageMessage.Event, "userUniqueId", "uniqueId", "unique_id");
        var eventUserId = NormalizationHelpers.GetEventParamValue(barrageMessage.Event, "userId", "user_id", "uid");
        var eventNickname = NormalizationHelpers.GetEventParamValue(barrageMessage.Event, "nickname", "nickName", "displayName");
        var eventSecUid = NormalizationHelpers.GetEventParamValue(barrageMessage.Event, "secUid", "sec_uid");
        var eventProfilePictureUrl = NormalizationHelpers.GetEventParamValue(barrageMessage.Event, "profilePictureUrl", "avatarUrl", "avatar_url");
        var displayType = NormalizationHelpers.GetEventParamValue(barrageMessage.Event, "displayType", "display_type", "displaytype");
        // Every FirstNonEmpty call lists the user object's fields ahead of the event param. For
        // userId, UserGradeParam.UserId sits between the two.
        var uniqueId = NormalizationHelpers.FirstNonEmpty(user?.DisplayId, user?.IdStr, eventUniqueId);
        var userId = NormalizationHelpers.FirstNonEmpty(NormalizationHelpers.BuildUserId(user), barrageMessage.UserGradeParam?.UserId, eventUserId);
        var nickname = NormalizationHelpers.FirstNonEmpty(user?.NickName, eventNickname);
        var secUid = NormalizationHelpers.FirstNonEmpty(user?.SecUid, eventSecUid);
        // Avatar sizes are tried in the order medium, large, thumb, and only then the event param.
        var profilePictureUrl = NormalizationHelpers.FirstNonEmpty(
            NormalizationHelpers.GetImageUrl(user?.AvatarMedium),
            NormalizationHelpers.GetImageUrl(user?.AvatarLarge),
            NormalizationHelpers.GetImageUrl(user?.AvatarThumb),
            eventProfilePictureUrl);
        // -1 marks an absent param. A fan grade wins only when it is above zero; otherwise the
        // user grade is used even if it is 0 or -1. For example, a fan grade of 0 and a user grade
        // of 12 give level 12.
        var fansLevel = barrageMessage.FansLevelParam?.CurrentGrade ?? -1;
        var userGradeLevel = barrageMessage.UserGradeParam?.CurrentGrade ?? -1;
        var level = fansLevel > 0 ? fansLevel : userGradeLevel;
        // Display config follows the same choice as level, so both come from one param. In the
        // example above it is UserGradeParam.DisplayConfig, or -1 when that param is null.
        var displayConfig = fansLevel > 0
            ? barrageMessage.FansLevelParam?.DisplayConfig ?? -1
            : barrageMessage.UserGradeParam?.DisplayConfig ?? -1;
        var barrageMsgType = barrageMessage.MsgType.ToString();
        // The subtype depends on the content key and pattern only; user and level data play no
        // part.
        var type = ResolveType(contentKey, pattern);

        // Message and MessageText carry the same display text, and SourcePath and
        // SourcePathSummary get identical summaries built from the same arguments.
        // EventParamsSummary lists at most the first 8 params as key=value joined by ", ", or is
        // empty when there is no event or params map.
        return new NormalizedBarrageEvent
        {
            EventType = MapEventType(type),
            Type = type,
            Method = method,
            MessageId = messageId,
            RawMsgType = rawMsgType,
            Timestamp = NormalizationHelpers.ResolveTimestamp(barrageMessage.Header),
            RoomId = NormalizationHelpers.ResolveRoomId(barrageMessage.Header),
            BarrageMsgType = barrageMsgType,
            ContentKey = contentKey,
            Pattern = pattern,
            Message = displayText,
            MessageText = displayText,
            UserUniqueId = uniqueId,
            UserId = userId,
            Nickname = nickname,
            ProfilePictureUrl = profilePictureUrl,
            SecUid = secUid,
            Level = level,
            DisplayType = displayType,
            DisplayConfig = displayConfig,
            SourcePath = BuildSourcePathSummary(
                contentKey, pattern, uniqueId, userId, nickname, secUid, profilePictureUrl, level, displayType, displayConfig,
                textSourcePath, userSourcePath, eventUniqueId, eventUserId, eventNickname, eventSecUid),
            SourcePathSummary = BuildSourcePathSummary(
                contentKey, pattern, uniqueId, userId, nickname, secUid, profilePictureUrl, level, displayType, displayConfig,
                textSourcePath, userSourcePath, eventUniqueId, eventUserId, eventNickname, eventSecUid),
            EventParamsSummary = barrageMessage.Event?.ParamsMap is null
                ? string.Empty
                : string.Join(", ", barrageMessage.Event.ParamsMap.Take(8).Select(kvp => $"{kvp.Key}={kvp.Value}"))
        };
    }

    /// <summary>
    /// Emits a "field=path" entry, joined by "; ", for each field that ended up non-blank. For user
    /// fields, the path names the event param whenever the chosen value equals a non-blank param
    /// value, and otherwise names the user source path. For example, nickname "abc" with event
    /// nickname "abc" gives "nickname=BarrageMessage.Event.ParamsMap[nickname]".
    /// </summary>
    private static string BuildSourcePathSummary(
        string contentKey,
        string pattern,
        string uniqueId,
        string userId,
        string nickname,
        string secUid,
        string profilePictureUrl,
        int level,
        string displayType,
        int displayConfig,
        string textSourcePath,
        string userSourcePath,
        string paramUniqueId,
        string paramUserId,
        string paramNickname,
        string paramSecUid)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(contentKey))
        {
            parts.Add($"contentKey={textSourcePath}.Key");
        }

        if (!string.IsNullOrWhiteSpace(pattern))
        {
            parts.Add($"pattern={textSourcePath}.DefaultPattern");
        }

        if (!string.IsNullOrWhiteSpace(uniqueId))
        {
            // The param label is a fixed first spelling, whichever alias the value was found
            // under.
            parts.Add($"uniqueId={(uniqueId == paramUniqueId && !string.IsNullOrWhiteSpace(paramUniqueId) ? "BarrageMessage.Event.ParamsMap[userUniqueId]" : $"{userSourcePath}.DisplayId")}");
        }

        if (!string.IsNullOrWhiteSpace(userId))
        {
            parts.Add($"userId={(userId == paramUserId && !string.IsNullOrWhiteSpace(paramUserId) ? "BarrageMessage.Event.ParamsMap[userId]" : $"{userSourcePath}.IdStr|Id")}");
        }

        if (!string.IsNullOrWhiteSpace(nickname))
        {
            parts.Add($"nickname={(nickname == paramNickname && !string.IsNullOrWhiteSpace(paramNickname) ? "BarrageMessage.Event.ParamsMap[nickname]" : $"{userSourcePath}.NickName")}");
        }

        if (!string.IsNullOrWhiteSpace(secUid))
        {
            parts.Add($"secUid={(secUid == paramSecUid && !string.IsNullOrWhiteSpace(paramSecUid) ? "BarrageMessage.Event.ParamsMap[secUid]" : $"{userSourcePath}.SecUid")}");
        }

        if (!string.IsNullOrWhiteSpace(profilePictureUrl))
        {
            // These labels list every candidate field joined by "|" and do not say which one
            // supplied the value.
            parts.Add($"profilePictureUrl={userSourcePath}.AvatarMedium|AvatarLarge|AvatarThumb");
        }

        if (level > 0)
        {
            parts.Add("level=BarrageMessage.FansLevelParam.CurrentGrade|BarrageMessage.UserGradeParam.CurrentGrade");
        }

        if (!string.IsNullOrWhiteSpace(displayType))
        {
            parts.Add("displayType=BarrageMessage.Event.ParamsMap[displayType]");
        }

        // A displayConfig of 0 counts as present, while level must be above 0.
        if (displayConfig >= 0)
        {
            parts.Add("displayConfig=BarrageMessage.FansLevelParam.DisplayConfig|BarrageMessage.UserGradeParam.DisplayConfig");
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Key comparisons are exact and
    /// case-sensitive, while pattern checks ignore case. Because &amp;&amp; binds tighter than ||,
    /// SuperFanJoin needs either its key or a pattern holding both "Super Fan" and "joined". A
    /// pattern with "reached member Lv" becomes FanLevelUp even if it also mentions Super Fan.
    /// Anything unmatched is a plain Barrage.
    /// </summary>
    private static NormalizedBarrageEventType ResolveType(string contentKey, string pattern)
    {
        if (string.Equals(contentKey, "pm_mt_fan_live_upgrade_bullet", StringComparison.Ordinal) ||
            string.Equals(contentKey, "pm_mt_fan_live_upgrade_bulletNew", StringComparison.Ordinal) ||
            pattern.Contains("reached member Lv", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizedBarrageEventType.FanLevelUp;
        }

        if (string.Equals(contentKey, "ttlive_superFan_commentNotif_superFanJoined", StringComparison.Ordinal) ||
            pattern.Contains("Super Fan", StringComparison.OrdinalIgnoreCase) &&
            pattern.Contains("joined", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizedBarrageEventType.SuperFanJoin;
        }

        if (string.Equals(contentKey, "pm_mt_alp_join_animation", StringComparison.Ordinal))
        {
            return NormalizedBarrageEventType.UserGradeEntrance;
        }

        if (string.Equals(contentKey, "pm_mt_alp_reach_animation", StringComparison.Ordinal) ||
            string.Equals(contentKey, "pm_mt_alp_reach_animation_1New", StringComparison.Ordinal))
        {
            return NormalizedBarrageEventType.UserGradeUpgrade;
        }

        return NormalizedBarrageEventType.Barrage;
    }

    /// <summary>
    /// Each barrage subtype maps one-to-one; any value not listed falls to the webcast Barrage
    /// type.
    /// </summary>
    private static NormalizedWebcastEventType MapEventType(NormalizedBarrageEventType type)
    {
        return type switch
        {
            NormalizedBarrageEventType.FanLevelUp => NormalizedWebcastEventType.FanLevelUp,
            NormalizedBarrageEventType.SuperFanJoin => NormalizedWebcastEventType.SuperFanJoin,
            NormalizedBarrageEventType.UserGradeEntrance => NormalizedWebcastEventType.UserGradeEntrance,
            NormalizedBarrageEventType.UserGradeUpgrade => NormalizedWebcastEventType.UserGradeUpgrade,
            _ => NormalizedWebcastEventType.Barrage
        };
    }
}
