/*
 * Metadata of an undecoded message: ids, method, payload length and a reason, built by
 * CreateUnknown.
 */
namespace RendaRio.Protocol;

public sealed class UnknownMessage
{
    public long MessageId { get; init; }

    public int RawMsgType { get; init; }

    public string Method { get; init; } = string.Empty;

    public int PayloadLength { get; init; }

    public string Reason { get; init; } = string.Empty;
}
