using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Data;

/// <summary>
/// Ranking entry named by HourlyRankMessage; none of its fields are read.
/// </summary>
[ProtoContract]
public class Ranking : AProtoBase
{
}
