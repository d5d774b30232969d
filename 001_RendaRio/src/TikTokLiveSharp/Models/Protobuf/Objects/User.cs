/*
 * Protobuf contract for a user as messages carry it, with small nested messages for follow, pay
 * grade, fans club and subscription data. The normalizers read the user id from IdStr and the
 * unique id from DisplayId, as the tests show.
 */
using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

[ProtoContract]
public class User : AProtoBase
{
    [ProtoMember(1)] public long Id { get; set; }
    [ProtoMember(3)] public string? NickName { get; set; }
    /// <summary>
    /// In the tests the profile picture is AvatarLarge's first URL that is not blank.
    /// </summary>
    [ProtoMember(9)] public Image? AvatarThumb { get; set; }
    [ProtoMember(10)] public Image? AvatarMedium { get; set; }
    [ProtoMember(11)] public Image? AvatarLarge { get; set; }
    [ProtoMember(22)] public FollowInfo? Follow_Info { get; set; }
    [ProtoMember(23)] public PayGrade? Pay_Grade { get; set; }
    [ProtoMember(24)] public FansClub? Fans_Club { get; set; }
    /// <summary>
    /// In the chat tests a value of 2 makes the sender a top donator of rank 2, and 0 leaves that
    /// flag null.
    /// </summary>
    [ProtoMember(31)] public int TopVipNo { get; set; }
    /// <summary>
    /// The @unique id.
    /// </summary>
    [ProtoMember(38)] public string? DisplayId { get; set; }
    [ProtoMember(46)] public string? SecUid { get; set; }
    [ProtoMember(63)] public SubscribeInfo? Subscribe_Info { get; set; }
    [ProtoMember(64)] public List<Badge> BadgeList { get; set; } = new();
    /// <summary>
    /// In the chat tests FansLevel 4 fills the team, fan and fans club levels alike.
    /// </summary>
    [ProtoMember(66)] public FansClubInfo? FansClub_Info { get; set; }
    [ProtoMember(1024)] public long FollowStatus { get; set; }
    [ProtoMember(1028)] public string? IdStr { get; set; }
    [ProtoMember(1029)] public bool IsFollower { get; set; }

    [ProtoContract]
    public class FollowInfo : AProtoBase
    {
        [ProtoMember(3)] public long FollowStatus { get; set; }
    }

    [ProtoContract]
    public class PayGrade : AProtoBase
    {
        [ProtoMember(6)] public long Level { get; set; }
    }

    [ProtoContract]
    public class FansClub : AProtoBase
    {
        [ProtoMember(1)] public FansClubData? Data { get; set; }

        [ProtoContract]
        public class FansClubData : AProtoBase
        {
            [ProtoMember(2)] public int Level { get; set; }
        }
    }

    [ProtoContract]
    public class SubscribeInfo : AProtoBase
    {
        [ProtoMember(2)] public bool IsSubscribe { get; set; }
        [ProtoMember(7)] public bool IsSubscribedToAnchor { get; set; }
    }

    [ProtoContract]
    public class FansClubInfo : AProtoBase
    {
        [ProtoMember(2)] public int FansLevel { get; set; }
    }
}
