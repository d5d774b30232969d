/*
 * Protobuf contract for a chat message: header, sender, text content, filter and identity, read by
 * field number, with the numbers in between left unmapped.
 */
using ProtoBuf;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

[ProtoContract]
public class ChatMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
    [ProtoMember(2)] public User? User { get; set; }
    [ProtoMember(3)] public string? Content { get; set; }
    [ProtoMember(15)] public MsgFilter? MsgFilter { get; set; }
    [ProtoMember(18)] public UserIdentity? UserIdentity { get; set; }
}
