/*
 * Unpacks push frames: deserializes the PushFrame with protobuf-net, gunzips its payload when the
 * payload starts with gzip header bytes, and decodes a Response only when the payload encoding is
 * "pb". It also builds the outbound ack and heartbeat frames. The Try variants turn any exception
 * into a false return with a null result.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Messages.Generic;
using ProtoBuf;

namespace RendaRio.Protocol;

public static class WebcastFrameProcessor
{
    private static readonly byte[] LegacyHeartbeatFrame = [0x3A, 0x02, 0x68, 0x62];

    public static PushFrame DecodePushFrame(byte[] rawFrame)
    {
        ArgumentNullException.ThrowIfNull(rawFrame);

        using var stream = new MemoryStream(rawFrame, writable: false);
        return Serializer.Deserialize<PushFrame>(stream);
    }

    public static bool TryDecodePushFrame(byte[] rawFrame, out PushFrame? pushFrame)
    {
        try
        {
            pushFrame = DecodePushFrame(rawFrame);
            return true;
        }
        catch
        {
            pushFrame = null;
            return false;
        }
    }

    public static DecodedWebcastFrame DecodeFrame(byte[] rawFrame)
    {
        var pushFrame = DecodePushFrame(rawFrame);
        // A null payload becomes an empty array, so IsGzip and the length check below work on any
        // frame.
        var payload = pushFrame.Payload ?? [];
        var wasCompressed = false;

        if (IsGzip(payload))
        {
            payload = DecompressGzip(payload);
            wasCompressed = true;
        }

        Response? response = null;
        // Response decoding is skipped for empty or non-"pb" payloads, and its failures leave
        // Response null. Gzip errors above are not caught; they propagate, which makes
        // TryDecodeFrame return false.
        if (payload.Length > 0 &&
            string.Equals(pushFrame.PayloadEncoding, "pb", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                response = WebcastResponseDecoder.Decode(payload);
            }
            catch
            {
                response = null;
            }
        }

        return new DecodedWebcastFrame
        {
            PushFrame = pushFrame,
            PayloadBytes = payload,
            WasGzipCompressed = wasCompressed,
            Response = response
        };
    }

    public static bool TryDecodeFrame(byte[] rawFrame, out DecodedWebcastFrame? frame)
    {
        try
        {
            frame = DecodeFrame(rawFrame);
            return true;
        }
        catch
        {
            frame = null;
            return false;
        }
    }

    public static Response DecodeResponse(byte[] payload)
    {
        return WebcastResponseDecoder.Decode(payload);
    }

    /// <summary>
    /// Serializes a WebsocketAck that carries the given sequence id and the literal "ack".
    /// </summary>
    public static byte[] CreateAcknowledgementFrame(ulong sequenceId)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, new WebsocketAck(sequenceId, "ack"));
        return stream.ToArray();
    }

    /// <summary>
    /// Returns a copy so callers cannot alter the shared static bytes.
    /// </summary>
    public static byte[] CreateLegacyHeartbeatFrame()
    {
        return LegacyHeartbeatFrame.ToArray();
    }

    /// <summary>
    /// Needs at least three bytes, then checks the two gzip magic bytes and the deflate method
    /// byte.
    /// </summary>
    public static bool IsGzip(byte[] payload)
    {
        return payload.Length > 2 &&
               payload[0] == 0x1F &&
               payload[1] == 0x8B &&
               payload[2] == 0x08;
    }

    public static byte[] DecompressGzip(byte[] payload)
    {
        using var input = new MemoryStream(payload, writable: false);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }
}
