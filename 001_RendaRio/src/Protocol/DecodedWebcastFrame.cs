/*
 * Result of WebcastFrameProcessor.DecodeFrame: the push frame, the payload after any gzip
 * decompression, a compression flag, and a Response that is null when not decoded.
 */
namespace RendaRio.Protocol;

public sealed class DecodedWebcastFrame
{
    public TikTokLiveSharp.Models.Protobuf.Messages.Generic.PushFrame PushFrame { get; init; } = new();

    public byte[] PayloadBytes { get; init; } = [];

    public bool WasGzipCompressed { get; init; }

    public TikTokLiveSharp.Models.Protobuf.Messages.Response? Response { get; init; }
}
