/*
 * Protobuf-net contracts for an hourly rank message. The root holds a header, a RankContainer and
 * a number, and the container nests two further record shapes that mix numbers, rankings and
 * strings. Each ProtoMember tag is the field number on the wire. Fields without a matching
 * property are kept in the extension object inherited from AProtoBase.
 */
using System.ComponentModel;
using ProtoBuf;
namespace TikTokLiveSharp.Models.Protobuf.UnknownObjects;

/// <summary>
/// Represents a message containing hourly ranking information.
/// </summary>
[ProtoContract]
public class HourlyRankMessage : AProtoBase
{
    [ProtoMember(1)] public Messages.Header? Header { get; }
    [ProtoMember(2)] public RankContainer? Data2 { get; }
    [ProtoMember(3)] public uint Data3 { get; }

    /// <summary>
    /// Represents a container for ranking information
    /// </summary>
    [ProtoContract]
    public class RankContainer : AProtoBase
    {
        [ProtoMember(1)] public uint Data1 { get; }
        [ProtoMember(2)] public RankingData? Data2 { get; }
        [ProtoMember(3)] public uint Data3 { get; }
        [ProtoMember(4)] public Data.Ranking? Data4 { get; }
        [ProtoMember(5)] public RankingData2? Data5 { get; }
        [ProtoMember(6)] public uint Data6 { get; }
        [ProtoMember(7)] public uint Data7 { get; }
        
        [ProtoContract]
        public class RankingData : AProtoBase
        {
            [ProtoMember(1)] public uint Data1 { get; }
            [ProtoMember(2)] public Data.Ranking? Data2 { get; }
            /// <summary>
            /// The DefaultValue matches the initializer, so protobuf-net treats an empty string as
            /// this field's default and leaves it off the wire when serializing.
            /// </summary>
            [ProtoMember(3), DefaultValue("")] public string Data3 { get; } = string.Empty;
        }
        
        [ProtoContract]
        public class RankingData2 : AProtoBase
        {
            [ProtoMember(1)] public uint Data1 { get; }
            [ProtoMember(2)] public uint Data2 { get; }
            [ProtoMember(3)] public Data.Ranking? Data3 { get; }
            [ProtoMember(4), DefaultValue("")] public string Data4 { get; } = string.Empty;
            [ProtoMember(5)] public uint Data5 { get; }
            [ProtoMember(6)] public uint Data6 { get; }
        }
    }
}
