/*
 * Copies method, id, raw type code, payload length and reason from an UnknownMessage into a
 * NormalizedUnknownMessageEvent. The reason doubles as Message text, and timestamp, room and user
 * fields keep their defaults.
 */
using RendaRio.Events;
using RendaRio.Protocol;

namespace RendaRio.Normalizer;

public static class UnknownMessageNormalizer
{
    public static NormalizedUnknownMessageEvent Normalize(UnknownMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        return new NormalizedUnknownMessageEvent
        {
            EventType = NormalizedWebcastEventType.Unknown,
            Method = message.Method,
            MessageId = message.MessageId,
            RawMsgType = message.RawMsgType,
            PayloadLength = message.PayloadLength,
            Reason = message.Reason,
            Message = message.Reason
        };
    }
}
