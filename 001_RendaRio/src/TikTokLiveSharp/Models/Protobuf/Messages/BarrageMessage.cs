/*
 * Protobuf contracts for a barrage message, which protobuf-net reads by field number. A barrage
 * has a header, an event name with params, a type and a text content. It may also carry user,
 * common-content, user grade and fan level parts.
 */
using ProtoBuf;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

[ProtoContract]
public class BarrageMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
    [ProtoMember(2)] public BarrageEvent? Event { get; set; }
    [ProtoMember(3)] public BarrageMsgType MsgType { get; set; }
    [ProtoMember(5)] public Text? Content { get; set; }
    /// <summary>
    /// The wire number of the user is not known; 25 is the first number the wire leaves free.
    /// </summary>
    [ProtoMember(25)] public User? User { get; set; }
    /// <summary>
    /// Member numbers are out of order here; protobuf-net matches fields by number, so their order
    /// in the class does not matter.
    /// </summary>
    [ProtoMember(24)] public Text? CommonBarrageContent { get; set; }
    [ProtoMember(100)] public UserGradeParam? UserGradeParam { get; set; }
    [ProtoMember(101)] public FansLevelParam? FansLevelParam { get; set; }
}

/// <summary>
/// Each value is the number sent in the type field, and CommonBarrage skips ahead to 100.
/// </summary>
public enum BarrageMsgType
{
    Unknown = 0,
    EComOrdering = 1,
    EComBuying = 2,
    Normal = 3,
    Subscribe = 4,
    EventView = 5,
    EventRegistered = 6,
    SubscribeGift = 7,
    UserUpgrade = 8,
    GradeUserEntranceNotification = 9,
    FansLevelUpgrade = 10,
    FansLevelEntrance = 11,
    GamePartnership = 12,
    GiftGallery = 13,
    EComBought = 14,
    CommonBarrage = 100
}

[ProtoContract]
public class BarrageEvent : AProtoBase
{
    [ProtoMember(1)] public string? EventName { get; set; }
    [ProtoMember(2)] public Dictionary<string, string> ParamsMap { get; set; } = new();
}

[ProtoContract]
public class UserGradeParam : AProtoBase
{
    [ProtoMember(1)] public int CurrentGrade { get; set; }
    [ProtoMember(2)] public int DisplayConfig { get; set; }
    [ProtoMember(3)] public string? UserId { get; set; }
    [ProtoMember(4)] public User? User { get; set; }
}

/// <summary>
/// FansLevelParam maps no field 3, unlike UserGradeParam, which reads that field as UserId.
/// </summary>
[ProtoContract]
public class FansLevelParam : AProtoBase
{
    [ProtoMember(1)] public int CurrentGrade { get; set; }
    [ProtoMember(2)] public int DisplayConfig { get; set; }
    [ProtoMember(4)] public User? User { get; set; }
}
