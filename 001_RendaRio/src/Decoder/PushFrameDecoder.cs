/*
 * Static entry points that pass raw frame bytes or a payload straight through to
 * WebcastFrameProcessor or WebcastResponseDecoder, adding no logic of their own.
 */
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Messages.Generic;
using RendaRio.Protocol;

namespace RendaRio.Decoder;

public static class PushFrameDecoder
{
    public static PushFrame DecodePushFrame(byte[] rawFrame)
    {
        return WebcastFrameProcessor.DecodePushFrame(rawFrame);
    }

    public static DecodedWebcastFrame DecodeFrame(byte[] rawFrame)
    {
        return WebcastFrameProcessor.DecodeFrame(rawFrame);
    }

    public static Response DecodeResponse(byte[] payload)
    {
        return WebcastResponseDecoder.Decode(payload);
    }
}
