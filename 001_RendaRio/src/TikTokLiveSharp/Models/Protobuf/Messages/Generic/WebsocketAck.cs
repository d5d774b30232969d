using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Messages.Generic;

/// <summary>
/// Acknowledgement sent back for a push frame. It shares its field numbers with PushFrame, so it
/// reads back as a push frame whose LogId is the acknowledged id.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class WebsocketAck : AProtoBase
{
    public WebsocketAck(ulong id, string type)
    {
        Id = id;
        Type = type;
    }

    [ProtoMember(2)] public ulong Id { get; set; }
    [ProtoMember(7)] public string Type { get; set; }
}
