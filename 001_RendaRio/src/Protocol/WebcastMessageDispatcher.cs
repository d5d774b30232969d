/*
 * Turns a decoded Response into per-message results. Enumerate yields its message list, or an
 * empty list for null. EnumerateRaw copies each message with its base64 forms. Dispatch
 * deserializes a payload into the library message type chosen by the method name and tags it with
 * a WebcastMessageKind. Decoding errors become Unknown results instead of exceptions, so one bad
 * message does not stop DispatchAll.
 */
using TikTokLiveSharp.Models.Protobuf.Messages;
using ProtoBuf;

namespace RendaRio.Protocol;

public static class WebcastMessageDispatcher
{
    public static IReadOnlyList<Message> Enumerate(Response? response)
    {
        return response is not null ? response.MessagesList : [];
    }

    public static IReadOnlyList<RawMessage> EnumerateRaw(Response? response)
    {
        // A null payload is recorded as length 0 with empty bytes and base64. PayloadBase64Head
        // keeps at most the first 96 base64 characters; for example, a 90-byte payload encodes to
        // 120 characters, which are cut to 96.
        return Enumerate(response)
            .Select(message => new RawMessage
            {
                Method = message.Method,
                MessageId = message.MsgId,
                RawMsgType = message.MsgType,
                PayloadLength = message.Payload?.Length ?? 0,
                Payload = message.Payload ?? [],
                PayloadBase64 = message.Payload is { Length: > 0 }
                    ? Convert.ToBase64String(message.Payload)
                    : string.Empty,
                PayloadBase64Head = message.Payload is { Length: > 0 }
                    ? Convert.ToBase64String(message.Payload)[..Math.Min(96, Convert.ToBase64String(message.Payload).Length)]
                    : string.Empty
            })
            .ToArray();
    }

    public static IReadOnlyList<DecodedWebcastMessage> DispatchAll(Response? response)
    {
        return Enumerate(response)
            .Select(Dispatch)
            .ToArray();
    }

    public static DecodedWebcastMessage Dispatch(Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A null payload is passed on as an empty array.
        return Dispatch(message.Method, message.MsgId, message.MsgType, message.Payload ?? []);
    }

    public static DecodedWebcastMessage Dispatch(string method, long messageId, int rawMsgType, byte[] payload)
    {
        // A blank method throws before the try, so the error reaches the caller instead of
        // becoming an Unknown result.
        ArgumentException.ThrowIfNullOrWhiteSpace(method);

        try
        {
            // Method names match exactly and case-sensitively. Both star-comment methods share the
            // StarComment kind but decode to different types. Unlisted methods get Kind Unknown
            // with reason "unsupported-method" and no payload.
            return method switch
            {
                "WebcastGiftMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.Gift, DeserializePayload<GiftMessage>(payload)),
                "WebcastChatMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.Chat, DeserializePayload<ChatMessage>(payload)),
                "WebcastMemberMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.Member, DeserializePayload<MemberMessage>(payload)),
                "WebcastLikeMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.Like, DeserializePayload<LikeMessage>(payload)),
                "WebcastRoomUserSeqMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.RoomUser, DeserializePayload<RoomUserSeqMessage>(payload)),
                "WebcastBarrageMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.Barrage, DeserializePayload<BarrageMessage>(payload)),
                "WebcastStarCommentPushMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.StarComment, DeserializePayload<StarCommentPushMessage>(payload)),
                "WebcastStarCommentNotificationMessage" => CreateDecoded(method, messageId, rawMsgType, WebcastMessageKind.StarComment, DeserializePayload<StarCommentNotificationMessage>(payload)),
                _ => new DecodedWebcastMessage
                {
                    Method = method,
                    MessageId = messageId,
                    RawMsgType = rawMsgType,
                    Kind = WebcastMessageKind.Unknown,
                    Reason = "unsupported-method"
                }
            };
        }
        catch (Exception ex)
        {
            // Any deserialization exception becomes Kind Unknown with "decode-failed:" plus the
            // exception type name, for example "decode-failed:ProtoException".
            return new DecodedWebcastMessage
            {
                Method = method,
                MessageId = messageId,
                RawMsgType = rawMsgType,
                Kind = WebcastMessageKind.Unknown,
                Reason = $"decode-failed:{ex.GetType().Name}"
            };
        }
    }

    /// <summary>
    /// A null reason is stored as empty.
    /// </summary>
    public static UnknownMessage CreateUnknown(Message message, string reason)
    {
        ArgumentNullException.ThrowIfNull(message);

        return new UnknownMessage
        {
            Method = message.Method,
            MessageId = message.MsgId,
            RawMsgType = message.MsgType,
            PayloadLength = message.Payload?.Length ?? 0,
            Reason = reason ?? string.Empty
        };
    }

    private static DecodedWebcastMessage CreateDecoded(string method, long messageId, int rawMsgType, WebcastMessageKind kind, object? payload)
    {
        return new DecodedWebcastMessage
        {
            Method = method,
            MessageId = messageId,
            RawMsgType = rawMsgType,
            Kind = kind,
            DecodedPayload = payload
        };
    }

    private static T DeserializePayload<T>(byte[] payload)
    {
        // A null payload is read as an empty stream.
        using var stream = new MemoryStream(payload ?? [], writable: false);
        return Serializer.Deserialize<T>(stream);
    }
}
