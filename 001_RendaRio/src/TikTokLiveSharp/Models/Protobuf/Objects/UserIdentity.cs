/*
 * Protobuf contracts for a chat sender's role flags. In the chat tests any UserIdentity, even an
 * empty one, decides follower and subscriber ahead of MsgFilter and User.
 */
using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

[ProtoContract]
public class UserIdentity : AProtoBase
{
    [ProtoMember(2)] public bool IsSubscriberOfAnchor { get; set; }
    [ProtoMember(4)] public bool IsFollowerOfAnchor { get; set; }
    [ProtoMember(5)] public bool IsModeratorOfAnchor { get; set; }
    [ProtoMember(6)] public bool IsAnchor { get; set; }
}

[ProtoContract]
public class MsgFilter : AProtoBase
{
    [ProtoMember(2)] public bool IsSubscribedToAnchor { get; set; }
}
