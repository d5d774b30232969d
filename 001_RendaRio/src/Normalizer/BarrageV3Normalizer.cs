/*
 * Builds a NormalizedBarrageEvent from a BarrageV3EventArgs whose fields are already flat, copying
 * them across one to one and classifying the event by content key and pattern. Message and
 * MessageText both take MessageText. Timestamp, RoomId and SourcePath are not assigned here.
 */
using RendaRio.Events;
using TikTokLiveSharp.Events.V3;

namespace RendaRio.Normalizer;

public static class BarrageV3Normalizer
{
    public static NormalizedBarrageEvent Normalize(BarrageV3EventArgs source)
    {
        var type = ResolveType(source);

        return new NormalizedBarrageEvent
        {
            EventType = MapEventType(type),
            Type = type,
            Method = source.Method,
            MessageId = source.MessageId,
            RawMsgType = source.RawMsgType,
            BarrageMsgType = source.BarrageMsgType,
            ContentKey = source.ContentKey,
            Pattern = source.Pattern,
            Message = source.MessageText,
            MessageText = source.MessageText,
            UserUniqueId = source.UserUniqueId,
            UserId = source.UserId,
            Nickname = source.Nickname,
            ProfilePictureUrl = source.ProfilePictureUrl,
            SecUid = source.SecUid,
            Level = source.Level,
            DisplayType = source.DisplayType,
            DisplayConfig = source.DisplayConfig,
            SourcePathSummary = source.SourcePathSummary,
            EventParamsSummary = source.EventParamsSummary
        };
    }

    /// <summary>
    /// Applies the same ordered rules as BarrageMessageNormalizer.ResolveType: exact key matches
    /// and case-insensitive pattern text, with the first match winning. For example, key
    /// "pm_mt_alp_join_animation" gives UserGradeEntrance. Pattern is used as supplied, with no
    /// empty-string fallback. Keep both copies in step so protobuf and V3 inputs classify the same
    /// way.
    /// </summary>
    private static NormalizedBarrageEventType ResolveType(BarrageV3EventArgs source)
    {
        if (string.Equals(source.ContentKey, "pm_mt_fan_live_upgrade_bullet", StringComparison.Ordinal) ||
            string.Equals(source.ContentKey, "pm_mt_fan_live_upgrade_bulletNew", StringComparison.Ordinal) ||
            source.Pattern.Contains("reached member Lv", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizedBarrageEventType.FanLevelUp;
        }

        if (string.Equals(source.ContentKey, "ttlive_superFan_commentNotif_superFanJoined", StringComparison.Ordinal) ||
            source.Pattern.Contains("Super Fan", StringComparison.OrdinalIgnoreCase) &&
            source.Pattern.Contains("joined", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizedBarrageEventType.SuperFanJoin;
        }

        if (string.Equals(source.ContentKey, "pm_mt_alp_join_animation", StringComparison.Ordinal))
        {
            return NormalizedBarrageEventType.UserGradeEntrance;
        }

        if (string.Equals(source.ContentKey, "pm_mt_alp_reach_animation", StringComparison.Ordinal) ||
            string.Equals(source.ContentKey, "pm_mt_alp_reach_animation_1New", StringComparison.Ordinal))
        {
            return NormalizedBarrageEventType.UserGradeUpgrade;
        }

        return NormalizedBarrageEventType.Barrage;
    }

    /// <summary>
    /// Mirrors the other normalizer's mapping; unlisted values become the webcast Barrage type.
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
