using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

[ProtoContract]
public class Image : AProtoBase
{
    [ProtoMember(1)] public List<string> Urls { get; set; } = new();
    [ProtoMember(2)] public string? Uri { get; set; }
    /// <summary>
    /// The wire number is not known; 3 is unused by the other members.
    /// </summary>
    [ProtoMember(3)] public string? OpenWebUrl { get; set; }
}
