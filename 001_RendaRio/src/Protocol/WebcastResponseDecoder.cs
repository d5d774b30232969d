/*
 * Deserializes a Response from raw protobuf bytes with protobuf-net; null input throws, and any
 * deserializer error propagates to the caller.
 */
using TikTokLiveSharp.Models.Protobuf.Messages;
using ProtoBuf;

namespace RendaRio.Protocol;

public static class WebcastResponseDecoder
{
    public static Response Decode(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        using var stream = new MemoryStream(payload, writable: false);
        return Serializer.Deserialize<Response>(stream);
    }
}
