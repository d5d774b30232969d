/*
 * Protobuf contract for a gift message, filled by protobuf-net from a Message payload. Each
 * ProtoMember number must match its wire field, since changing one reads different data into the
 * property.
 */
using ProtoBuf;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

[ProtoContract]
public class GiftMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
    [ProtoMember(2)] public long GiftId { get; set; }
    [ProtoMember(5)] public int RepeatCount { get; set; }
    [ProtoMember(6)] public int ComboCount { get; set; }
    [ProtoMember(7)] public User? User { get; set; }
    [ProtoMember(9)] public int RepeatEnd { get; set; }
    [ProtoMember(15)] public Gift? Gift { get; set; }
}
