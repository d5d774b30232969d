/*
 * Protobuf contract for a member message. In the tests the normalized event takes its UserId from
 * field 12 as text, not from User, and uses ActionDescription as its message.
 */
using ProtoBuf;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

[ProtoContract]
public class MemberMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
    [ProtoMember(2)] public User? User { get; set; }
    [ProtoMember(3)] public long MemberCount { get; set; }
    [ProtoMember(9)] public long EnterType { get; set; }
    [ProtoMember(10)] public int Action { get; set; }
    [ProtoMember(11)] public string? ActionDescription { get; set; }
    [ProtoMember(12)] public long UserId { get; set; }
}
