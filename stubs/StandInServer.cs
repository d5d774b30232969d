// Stand-in for TikTok's servers: the web host (live page, room info), the signing server and the
// web socket push server, on 127.0.0.1. Its answers are computed from the input JSON it is given.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using RendaRio.Protocol;
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Messages.Generic;

namespace TikTokStandIn;

/// <summary>
/// Serves one room, named by the input's uniqueId and roomId. The signing answer carries the
/// input's "initial" messages; each socket is sent the "pushed" messages, one gzipped push frame
/// each, and every ack and heartbeat it sends back is logged.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<WebSocket, bool> _sockets = new();
    private readonly JObject _input;
    private readonly Action<string> _log;

    public StandInServer(int port, string inputPath, Action<string>? log = null)
    {
        Url = $"http://127.0.0.1:{port}/";
        _input = JObject.Parse(File.ReadAllText(inputPath));
        _log = log ?? Console.WriteLine;
    }

    public string Url { get; }

    public string UniqueId => (string)_input["uniqueId"]!;

    public string RoomId => (string)_input["roomId"]!;

    public void Start()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    /// <summary>
    /// Aborts open sockets, as a dropped server would.
    /// </summary>
    public void Dispose()
    {
        foreach (var socket in _sockets.Keys)
            socket.Abort();
        _listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context));
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (request.IsWebSocketRequest)
        {
            await PushAsync(context);
        }
        else if (path == $"/@{UniqueId}/live")
        {
            Answer(context, "text/html", Encoding.UTF8.GetBytes($"<html><script id=\"SIGI_STATE\">{{\"LiveRoom\":{{\"roomId\":\"{RoomId}\"}}}}</script></html>"));
        }
        else if (path == "/api-live/user/room/" && request.QueryString["uniqueId"] == UniqueId)
        {
            var roomInfo = new JObject
            {
                ["statusCode"] = 0,
                ["data"] = new JObject
                {
                    ["user"] = new JObject { ["uniqueId"] = UniqueId, ["roomId"] = RoomId },
                    ["liveRoom"] = new JObject { ["status"] = (int?)_input["status"] ?? 2 },
                },
            };
            Answer(context, "application/json", Encoding.UTF8.GetBytes(roomInfo.ToString()));
        }
        else if (path == "/webcast/fetch" && request.QueryString["room_id"] == RoomId)
        {
            var response = new Response
            {
                MessagesList = Encode(_input["initial"]),
                Cursor = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{RoomId}",
                InternalExt = $"internal_src:standin|room_id:{RoomId}",
                RouteParamsMap = { ["wrss"] = $"standin-{RoomId}" },
                HeartbeatDuration = (int?)_input["heartbeatMs"] ?? 10_000,
                PushServer = $"ws://127.0.0.1:{request.Url.Port}/webcast/im/push/v2/",
                Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            context.Response.Headers["X-Set-TT-Cookie"] = $"ttwid=standin-{RoomId}; tt-target-idc=standin";
            Answer(context, "application/x-protobuf", Serialize(response));
        }
        else
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    private async Task PushAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        _sockets[socket] = true;
        var query = context.Request.QueryString;
        _log($"socket open: room_id={query["room_id"]}, cursor={query["cursor"]}, cookie={context.Request.Headers["Cookie"]}");
        try
        {
            ulong sequenceId = 0;
            foreach (var message in Encode(_input["pushed"]))
            {
                sequenceId++;
                var payload = Serialize(new Response { MessagesList = { message }, NeedsAck = true });
                var frame = new PushFrame { SeqId = sequenceId, LogId = sequenceId, PayloadEncoding = "pb", PayloadType = "msg", Payload = Gzip(payload) };
                await socket.SendAsync(Serialize(frame), WebSocketMessageType.Binary, true, CancellationToken.None);
            }

            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                var received = WebcastFrameProcessor.DecodePushFrame(buffer[..result.Count]);
                _log(received.PayloadType == "ack" ? $"ack {received.LogId}" : received.PayloadType == "hb" ? "heartbeat" : $"frame {received.PayloadType}");
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _sockets.TryRemove(socket, out _);
            socket.Dispose();
            _log("socket closed");
        }
    }

    /// <summary>
    /// Each input item names a method and the fields of its model, the class named by the method
    /// without "Webcast"; a method with no such model is sent with an empty payload.
    /// </summary>
    private static List<Message> Encode(JToken? items)
    {
        return (items ?? new JArray()).Select((item, index) =>
        {
            var method = (string)item["method"]!;
            var type = typeof(Response).Assembly.GetType($"{typeof(Response).Namespace}.{method.Replace("Webcast", string.Empty)}");
            return new Message
            {
                Method = method,
                MsgId = (long?)item["msgId"] ?? index + 1,
                Payload = type == null ? [] : Serialize((item["fields"] ?? new JObject()).ToObject(type)!),
            };
        }).ToList();
    }

    private static byte[] Serialize(object model)
    {
        using var stream = new MemoryStream();
        Serializer.NonGeneric.Serialize(stream, model);
        return stream.ToArray();
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            gzip.Write(data);
        return output.ToArray();
    }

    private static void Answer(HttpListenerContext context, string contentType, byte[] body)
    {
        context.Response.ContentType = contentType;
        context.Response.Close(body, false);
    }
}
