/*
 * Single entry point that turns a decoded webcast message into a normalized event. It switches on
 * the message kind, extracts the typed payload and hands it to the matching normalizer, so callers
 * receive one NormalizedWebcastEvent subtype per kind. Kinds without their own normalizer become
 * unknown events that keep the method, id and raw type code.
 */
using RendaRio.Events;
using RendaRio.Protocol;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class WebcastEventNormalizer
{
    public static NormalizedWebcastEvent Normalize(DecodedWebcastMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Barrage is the only branch that passes RawMsgType on to its normalizer. StarComment
        // becomes an unknown event with a fixed reason. Every unlisted kind uses the decoder's
        // reason, or "unsupported-method" when that is blank. PayloadLength is left unset in both
        // unknown cases.
        return message.Kind switch
        {
            WebcastMessageKind.Gift => GiftNormalizer.Normalize(
                message.Method,
                message.MessageId,
                RequirePayload<GiftMessage>(message)),

            WebcastMessageKind.Chat => ChatNormalizer.Normalize(
                message.Method,
                message.MessageId,
                RequirePayload<ChatMessage>(message)),

            WebcastMessageKind.Member => MemberNormalizer.Normalize(
                message.Method,
                message.MessageId,
                RequirePayload<MemberMessage>(message)),

            WebcastMessageKind.Like => LikeNormalizer.Normalize(
                message.Method,
                message.MessageId,
                RequirePayload<LikeMessage>(message)),

            WebcastMessageKind.RoomUser => RoomUserNormalizer.Normalize(
                message.Method,
                message.MessageId,
                RequirePayload<RoomUserSeqMessage>(message)),

            WebcastMessageKind.Barrage => BarrageMessageNormalizer.Normalize(
                message.Method,
                message.MessageId,
                message.RawMsgType,
                RequirePayload<BarrageMessage>(message)),

            WebcastMessageKind.StarComment => UnknownMessageNormalizer.Normalize(
                new UnknownMessage
                {
                    Method = message.Method,
                    MessageId = message.MessageId,
                    RawMsgType = message.RawMsgType,
                    Reason = "star-comment-handled-by-consumer"
                }),

            _ => UnknownMessageNormalizer.Normalize(
                new UnknownMessage
                {
                    Method = message.Method,
                    MessageId = message.MessageId,
                    RawMsgType = message.RawMsgType,
                    Reason = string.IsNullOrWhiteSpace(message.Reason) ? "unsupported-method" : message.Reason
                })
        };
    }

    /// <summary>
    /// When GetPayload returns null, this throws InvalidOperationException naming the expected type
    /// and method, for example "Decoded payload is not GiftMessage for method ...". No fallback
    /// event is produced.
    /// </summary>
    private static T RequirePayload<T>(DecodedWebcastMessage message) where T : class
    {
        return message.GetPayload<T>()
            ?? throw new InvalidOperationException($"Decoded payload is not {typeof(T).Name} for method '{message.Method}'.");
    }
}
