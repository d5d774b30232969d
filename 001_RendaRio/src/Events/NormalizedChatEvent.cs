namespace RendaRio.Events;

/// <summary>
/// Chat event. Nullable flags stay null when the source carries no information.
/// </summary>
public sealed class NormalizedChatEvent : NormalizedWebcastEvent
{
    /// <summary>
    /// 聊天内容。
    /// </summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>
    /// 是否主播身份，拿不到时为 null。
    /// </summary>
    public bool? IsHost { get; init; }

    /// <summary>
    /// 是否粉丝，拿不到时为 null。
    /// </summary>
    public bool? IsFollower { get; init; }

    /// <summary>
    /// 是否房管，拿不到时为 null。
    /// </summary>
    public bool? IsModerator { get; init; }

    /// <summary>
    /// 是否订阅，拿不到时为 null。
    /// </summary>
    public bool? IsSubscriber { get; init; }

    /// <summary>
    /// 是否超级粉丝，拿不到时为 null。
    /// </summary>
    public bool? IsSuperFan { get; init; }

    /// <summary>
    /// 团队等级，拿不到时为 null。
    /// </summary>
    public int? TeamLevel { get; init; }

    /// <summary>
    /// 粉丝等级，拿不到时为 null。
    /// </summary>
    public int? FanLevel { get; init; }

    /// <summary>
    /// 粉丝团等级，拿不到时为 null。
    /// </summary>
    public int? FansClubLevel { get; init; }

    /// <summary>
    /// 是否 Top Donator，拿不到时为 null。
    /// </summary>
    public bool? IsTopDonator { get; init; }

    /// <summary>
    /// Top Donator 排名，拿不到时为 null。
    /// </summary>
    public int? TopDonatorRank { get; init; }

    /// <summary>
    /// 徽章名称列表，拿不到时为空。
    /// </summary>
    public IReadOnlyList<string> BadgeNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 额外调试字段。
    /// </summary>
    public IReadOnlyDictionary<string, string> RawMeta { get; init; } = new Dictionary<string, string>();
}
