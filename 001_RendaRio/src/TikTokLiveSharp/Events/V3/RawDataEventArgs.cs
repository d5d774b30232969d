/*
 * Carries one raw message to OnRawData handlers, with the payload as bytes, as Base64 and as a
 * Base64 head, all copied from the transport.
 */
namespace TikTokLiveSharp.Events.V3;

/// <summary>
/// One message of a Response before decoding.
/// </summary>
public sealed class RawDataEventArgs : EventArgs
{
    public string Method { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int RawMsgType { get; init; }
    public int PayloadLength { get; init; }
    public byte[] Payload { get; init; } = [];
    public string PayloadBase64 { get; init; } = string.Empty;
    public string PayloadBase64Head { get; init; } = string.Empty;
}
