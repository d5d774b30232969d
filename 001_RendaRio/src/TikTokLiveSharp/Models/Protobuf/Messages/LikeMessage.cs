/*
 * Protobuf contract for a like message. In the tests the normalizer turns Count 3 into the text "3
 * likes" and copies Total unchanged.
 */
using ProtoBuf;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

[ProtoContract]
public class LikeMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
    [ProtoMember(2)] public int Count { get; set; }
    [ProtoMember(3)] public int Total { get; set; }
    [ProtoMember(5)] public User? User { get; set; }
}
