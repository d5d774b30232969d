/*
 * Copy of one message's ids, method and payload bytes, plus the full base64 text and its first 96
 * characters, as built by WebcastMessageDispatcher.EnumerateRaw.
 */
namespace RendaRio.Protocol;

public sealed class RawMessage
{
    public long MessageId { get; init; }

    public int RawMsgType { get; init; }

    public string Method { get; init; } = string.Empty;

    public int PayloadLength { get; init; }

    public byte[] Payload { get; init; } = [];

    public string PayloadBase64 { get; init; } = string.Empty;

    public string PayloadBase64Head { get; init; } = string.Empty;
}
