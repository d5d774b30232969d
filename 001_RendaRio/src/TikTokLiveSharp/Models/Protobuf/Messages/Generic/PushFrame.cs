using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Messages.Generic;

/// <summary>
/// Outer frame of every binary web socket message. Payload holds a Response, often gzipped.
/// </summary>
[ProtoContract]
public class PushFrame : AProtoBase
{
    [ProtoMember(1)] public ulong SeqId { get; set; }
    [ProtoMember(2)] public ulong LogId { get; set; }
    [ProtoMember(6)] public string? PayloadEncoding { get; set; }
    [ProtoMember(7)] public string? PayloadType { get; set; }
    [ProtoMember(8)] public byte[]? Payload { get; set; }
}
