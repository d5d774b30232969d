/*
 * Outcome of dispatching one message: the Kind and deserialized payload on success, or Kind
 * Unknown with a Reason.
 */
namespace RendaRio.Protocol;

public sealed class DecodedWebcastMessage
{
    public long MessageId { get; init; }

    public int RawMsgType { get; init; }

    public WebcastMessageKind Kind { get; init; }

    public string Method { get; init; } = string.Empty;

    public object? DecodedPayload { get; init; }

    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Returns null when no payload is held or the payload is not a T.
    /// </summary>
    public T? GetPayload<T>()
        where T : class
    {
        return DecodedPayload as T;
    }
}
