using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

/// <summary>
/// Only the type is needed: star comments are left to the consumer.
/// </summary>
[ProtoContract]
public class StarCommentPushMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
}

[ProtoContract]
public class StarCommentNotificationMessage : AProtoBase
{
    [ProtoMember(1)] public Header? Header { get; set; }
}
