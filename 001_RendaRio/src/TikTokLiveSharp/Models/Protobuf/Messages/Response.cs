using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Messages;

/// <summary>
/// The payload of a push frame and the body of the signing answer: the messages plus what the
/// socket needs (its URL, route params, cursor and heartbeat).
/// </summary>
[ProtoContract]
public class Response : AProtoBase
{
    [ProtoMember(1)] public List<Message> MessagesList { get; set; } = new();
    [ProtoMember(2)] public string? Cursor { get; set; }
    [ProtoMember(3)] public long FetchInterval { get; set; }
    [ProtoMember(4)] public long Now { get; set; }
    [ProtoMember(5)] public string? InternalExt { get; set; }
    [ProtoMember(6)] public int FetchType { get; set; }
    [ProtoMember(7)] public Dictionary<string, string> RouteParamsMap { get; set; } = new();
    /// <summary>
    /// Milliseconds between heartbeats.
    /// </summary>
    [ProtoMember(8)] public int HeartbeatDuration { get; set; }
    [ProtoMember(9)] public bool NeedsAck { get; set; }
    [ProtoMember(10)] public string? PushServer { get; set; }
}

/// <summary>
/// One message of a Response; Payload is the message named by Method, still encoded.
/// </summary>
[ProtoContract]
public class Message : AProtoBase
{
    [ProtoMember(1)] public string Method { get; set; } = string.Empty;
    [ProtoMember(2)] public byte[]? Payload { get; set; }
    [ProtoMember(3)] public long MsgId { get; set; }
    [ProtoMember(4)] public int MsgType { get; set; }
}

/// <summary>
/// Common header, field 1 of every message.
/// </summary>
[ProtoContract]
public class Header : AProtoBase
{
    [ProtoMember(1)] public string? Method { get; set; }
    [ProtoMember(2)] public long MsgId { get; set; }
    [ProtoMember(3)] public long RoomId { get; set; }
    [ProtoMember(4)] public long CreateTime { get; set; }
}
