/*
 * Protobuf contract for the gift itself. In the tests Describe names the gift only when Name is
 * null; an empty Name still wins.
 */
using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

[ProtoContract]
public class Gift : AProtoBase
{
    [ProtoMember(2)] public string? Describe { get; set; }
    [ProtoMember(5)] public long Id { get; set; }
    [ProtoMember(10)] public bool IsStreakable { get; set; }
    [ProtoMember(12)] public int DiamondCount { get; set; }
    [ProtoMember(16)] public string? Name { get; set; }
}
