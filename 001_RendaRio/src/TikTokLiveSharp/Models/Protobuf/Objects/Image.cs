using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

[ProtoContract]
public class Image : AProtoBase
{
    [ProtoMember(1)] public List<string> Urls { get; set; } = new();
    [ProtoMember(2)] public string? Uri { get; set; }
    /// <summary>
    /// The wire number is not known; 10 is the first number the wire leaves free.
    /// </summary>
    [ProtoMember(10)] public string? OpenWebUrl { get; set; }
}
