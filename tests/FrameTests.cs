/*
 * Unit tests of the frame and message layer. Models are serialized with protobuf-net and wrapped
 * as the socket sends them: a push frame with a gzipped Response, or an ack or heartbeat frame.
 * The tests then decode and dispatch these. They pin how gzip is reported, when a Response stays
 * null, how each method maps to a message kind, and what unknown or broken payloads give.
 */
using System.IO.Compression;
using ProtoBuf;
using RendaRio.Decoder;
using RendaRio.Protocol;
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Messages.Generic;

namespace Backend.Tests;

public sealed class FrameTests
{
    /// <summary>
    /// Serializes any contract by its runtime type; it is internal so NormalizerTests can import it
    /// with using static.
    /// </summary>
    internal static byte[] Bytes(object model)
    {
        using var stream = new MemoryStream();
        Serializer.NonGeneric.Serialize(stream, model);
        return stream.ToArray();
    }

    /// <summary>
    /// The gzip stream is disposed before ToArray so its final block and footer reach the output;
    /// ToArray still works on the closed MemoryStream.
    /// </summary>
    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
            gzip.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// A null payload gives two fixed bytes that the dispatch test expects to fail decoding.
    /// </summary>
    private static Message Message(string method, object? payload, long id = 1) =>
        new() { Method = method, MsgId = id, MsgType = 2, Payload = payload == null ? [0xFF, 0xFF] : Bytes(payload) };

    [Fact]
    public void DecodeFrame_InflatesAGzippedPbPayload_IntoItsResponse()
    {
        var response = new Response { NeedsAck = true, Cursor = "c1", MessagesList = { Message("WebcastLikeMessage", new LikeMessage { Count = 4 }) } };
        var raw = Bytes(new PushFrame { SeqId = 9, PayloadEncoding = "pb", PayloadType = "msg", Payload = Gzip(Bytes(response)) });

        var frame = PushFrameDecoder.DecodeFrame(raw);

        Assert.True(frame.WasGzipCompressed);
        Assert.Equal(9UL, frame.PushFrame.SeqId);
        Assert.Equal((true, "c1", "WebcastLikeMessage"), (frame.Response!.NeedsAck, frame.Response.Cursor, frame.Response.MessagesList[0].Method));
    }

    [Fact]
    public void DecodeFrame_LeavesResponseNull_ForOtherEncodingsOrBadPayloads_AndTryDecodeRefusesGarbage()
    {
        var payload = Bytes(new Response { Cursor = "c1" });
        // A json encoding is not decoded even when the bytes are a valid Response, and an
        // unparsable pb payload also leaves Response null without throwing.
        Assert.Null(WebcastFrameProcessor.DecodeFrame(Bytes(new PushFrame { PayloadEncoding = "json", Payload = payload })).Response);
        Assert.Null(WebcastFrameProcessor.DecodeFrame(Bytes(new PushFrame { PayloadEncoding = "pb", Payload = [0x0A, 0x05, 0x01] })).Response);
        Assert.False(WebcastFrameProcessor.TryDecodeFrame([0x0A, 0x05, 0x01], out var frame));
        Assert.Null(frame);
    }

    [Fact]
    public void AckAndHeartbeatFrames_DecodeBackAsPushFrames()
    {
        // The ack's id comes back as LogId because WebsocketAck writes it to field 2, the number
        // PushFrame gives LogId.
        var ack = PushFrameDecoder.DecodePushFrame(WebcastFrameProcessor.CreateAcknowledgementFrame(42));
        var heartbeat = PushFrameDecoder.DecodePushFrame(WebcastFrameProcessor.CreateLegacyHeartbeatFrame());

        Assert.Equal((42UL, "ack"), (ack.LogId, ack.PayloadType));
        Assert.Equal("hb", heartbeat.PayloadType);
    }

    [Fact]
    public void DispatchAll_DecodesEachMessageToItsKind_AndKeepsRawCopies()
    {
        var response = new Response
        {
            MessagesList =
            {
                Message("WebcastGiftMessage", new GiftMessage { GiftId = 7 }, 1),
                Message("WebcastChatMessage", new ChatMessage { Content = new string('x', 200) }, 2),
                Message("WebcastStarCommentPushMessage", new StarCommentPushMessage(), 3),
            },
        };

        var dispatched = WebcastMessageDispatcher.DispatchAll(response);
        var raw = WebcastMessageDispatcher.EnumerateRaw(response);

        Assert.Equal([WebcastMessageKind.Gift, WebcastMessageKind.Chat, WebcastMessageKind.StarComment], dispatched.Select(m => m.Kind));
        Assert.Equal(7, dispatched[0].GetPayload<GiftMessage>()!.GiftId);
        Assert.Equal(new string('x', 200), dispatched[1].GetPayload<ChatMessage>()!.Content);
        // The 200-character chat payload yields a base64 head of 96 characters, while
        // PayloadBase64 holds the whole payload.
        Assert.Equal((2L, 96), (raw[1].MessageId, raw[1].PayloadBase64Head.Length));
        Assert.Equal(Convert.ToBase64String(raw[1].Payload), raw[1].PayloadBase64);
        // A null Response gives an empty list, not an exception.
        Assert.Empty(WebcastMessageDispatcher.DispatchAll(null));
    }

    [Fact]
    public void Dispatch_UnknownOrUndecodable_GivesUnknownWithReason_AndBlankMethodThrows()
    {
        var unknown = WebcastMessageDispatcher.Dispatch(Message("WebcastPollMessage", new LikeMessage()));
        var broken = WebcastMessageDispatcher.Dispatch(Message("WebcastGiftMessage", null));

        // An unknown method yields kind Unknown with reason unsupported-method; an undecodable
        // payload yields Unknown, a reason starting with decode-failed: and no payload.
        Assert.Equal((WebcastMessageKind.Unknown, "unsupported-method"), (unknown.Kind, unknown.Reason));
        Assert.Equal(WebcastMessageKind.Unknown, broken.Kind);
        Assert.StartsWith("decode-failed:", broken.Reason);
        Assert.Null(broken.DecodedPayload);
        // A blank method throws ArgumentException even with an empty payload.
        Assert.Throws<ArgumentException>(() => WebcastMessageDispatcher.Dispatch(" ", 1, 0, []));
    }

    [Fact]
    public void Dispatch_DecodesABarrageBackgroundAndAnAvatarHeight_AsTheWireLaysThemOut()
    {
        // Barrage field 7 is its background image; image field 3 is its height (an int32).
        var barrage = WebcastMessageDispatcher.Dispatch("WebcastBarrageMessage", 1, 0, [0x3A, 0x03, 0x0A, 0x01, 0x78]);
        var chat = WebcastMessageDispatcher.Dispatch("WebcastChatMessage", 2, 0,
            [0x12, 0x08, 0x4A, 0x02, 0x18, 0x64, 0x1A, 0x02, 0x41, 0x6C, 0x1A, 0x02, 0x68, 0x69]);

        Assert.Equal((WebcastMessageKind.Barrage, WebcastMessageKind.Chat), (barrage.Kind, chat.Kind));
        var message = chat.GetPayload<ChatMessage>()!;
        Assert.Equal(("Al", "hi"), (message.User!.NickName, message.Content));
    }
}
