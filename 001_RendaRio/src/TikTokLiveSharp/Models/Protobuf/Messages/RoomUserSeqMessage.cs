/*
 * Protobuf contract for the room viewer message, with the ranking as a nested list of
 * contributors. The tests turn Total 12 into "12 viewers" and keep only the first three named
 * contributors.
 */
using ProtoBuf;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

[ProtoContract]
public class RoomUserSeqMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
    [ProtoMember(2)] public List<Contributor> RanksList { get; set; } = new();
    [ProtoMember(3)] public long Total { get; set; }
    [ProtoMember(6)] public long Popularity { get; set; }
    [ProtoMember(7)] public long TotalUser { get; set; }

    /// <summary>
    /// One entry of the viewer ranking.
    /// </summary>
    [ProtoContract]
    public class Contributor : AProtoBase
    {
        [ProtoMember(2)] public User? User { get; set; }
    }
}
