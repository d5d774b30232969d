/*
 * Protobuf contract for a user badge. Its three nested forms sit at fields 21, 22 and 23, and each
 * maps one string of its own message. The two enums give names to the integers read from fields 1
 * and 3.
 */
using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

[ProtoContract]
public class Badge : AProtoBase
{
    [ProtoMember(1)] public BadgeDisplayType DisplayType { get; set; }
    [ProtoMember(3)] public BadgeSceneType SceneType { get; set; }
    [ProtoMember(21)] public TextBadge? Text { get; set; }
    [ProtoMember(22)] public StringBadge? Str { get; set; }
    [ProtoMember(23)] public CombineBadge? Combine { get; set; }

    [ProtoContract]
    public class TextBadge : AProtoBase
    {
        [ProtoMember(3)] public string? DefaultPattern { get; set; }
    }

    [ProtoContract]
    public class StringBadge : AProtoBase
    {
        [ProtoMember(2)] public string? Str { get; set; }
    }

    [ProtoContract]
    public class CombineBadge : AProtoBase
    {
        [ProtoMember(4)] public string? Str { get; set; }
    }
}

/// <summary>
/// Each value is the integer on the wire, so renumbering one changes how every badge is read.
/// </summary>
public enum BadgeDisplayType
{
    Unknown = 0,
    Image = 1,
    Text = 2,
    String = 3,
    Combine = 4
}

public enum BadgeSceneType
{
    Unknown = 0,
    Admin = 1,
    FirstRecharge = 2,
    Friends = 3,
    Subscriber = 4,
    Activity = 5,
    RankList = 6,
    NewSubscriber = 7,
    UserGrade = 8,
    StateControlledMedia = 9,
    Fans = 10,
    LivePro = 11,
    Anchor = 12
}
