/*
 * Runs the live client and its transport against a local StandInServer, checking the connection
 * state sequence, how many raw and decoded frames arrive, the normalized events, heartbeats and
 * acknowledgements, and room info resolution. It also covers socket drops with and without a
 * reconnect policy, and a reconnect started from inside a frame handler. Tests synchronize by
 * polling the server log or client state with StandIn.WaitUntil, since events arrive on background
 * receive work.
 */
using System.Collections.Concurrent;
using RendaRio.Connection;
using RendaRio.Events;
using static RendaRio.Connection.WebcastConnectionState;

namespace Backend.Tests;

public sealed class TransportTests
{
    [Fact]
    public async Task Connect_RaisesFirstAndPushedMessages_AcksHeartbeats_AndDisconnects()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StandIn.Start(log);
        using var client = new FensavexTikTokLiveClient(StandIn.Options(server));
        var states = new ConcurrentQueue<WebcastConnectionState>();
        var events = new ConcurrentQueue<NormalizedWebcastEvent>();
        // Plain ints are updated with Interlocked because the handlers can run on receive threads.
        var raw = 0;
        var decoded = 0;
        client.ConnectionStateChanged += (_, state) => states.Enqueue(state);
        client.NormalizedEventReceived += (_, e) => events.Enqueue(e);
        client.RawDataReceived += (_, _) => Interlocked.Increment(ref raw);
        client.DecodedDataReceived += (_, _) => Interlocked.Increment(ref decoded);

        await client.ConnectWithFensavexTransportAsync();
        // Disconnecting only after six events, "ack 5" and a heartbeat ensures the transport both
        // acknowledged pushes and sent keep-alives.
        await StandIn.WaitUntil(() => events.Count == 6 && log.Contains("ack 5") && log.Contains("heartbeat"));
        await client.DisconnectFensavexTransportAsync();

        Assert.Equal([Connecting, Connected, Stopping, Disconnected], states);
        // Seven raw payloads are expected against six decoded ones.
        Assert.Equal(7, raw);
        Assert.Equal(6, decoded);
        // The first messages and the pushed frames may interleave, so events are found by type.
        var chat = Assert.Single(events.OfType<NormalizedChatEvent>());
        Assert.Equal(("Mina", "hello from the stand-in", true, 7300000000000000001), (chat.Nickname, chat.Content, chat.IsFollower, chat.RoomId));
        var gift = Assert.Single(events.OfType<NormalizedGiftEvent>());
        Assert.Equal(("Rose", 3L, true), (gift.GiftName, gift.GiftCount, gift.StreakFinished));
        // Ordering by MessageId fixes which barrage is the fan level-up and which is the super fan
        // join, whatever their arrival order.
        var barrages = events.OfType<NormalizedBarrageEvent>().OrderBy(e => e.MessageId).ToArray();
        Assert.Equal((NormalizedBarrageEventType.FanLevelUp, 5, "mina_01"), (barrages[0].Type, barrages[0].Level, barrages[0].UserUniqueId));
        Assert.Equal(NormalizedWebcastEventType.SuperFanJoin, barrages[1].EventType);
    }

    [Fact]
    public async Task CreateTransportClient_Again_ReleasesThePreviousSocket()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StandIn.Start(log);
        using var client = new FensavexTikTokLiveClient(StandIn.Options(server));
        await client.ConnectWithFensavexTransportAsync();
        await StandIn.WaitUntil(() => log.Contains("ack 5"));

        // Creating a transport again while one is connected must close the earlier socket, which
        // the server logs as "socket closed".
        await client.CreateTransportClientAsync();
        await StandIn.WaitUntil(() => log.Contains("socket closed"));
    }

    [Fact]
    public async Task ResolveRoomInfo_ByUniqueId_OrConfiguredRoomId()
    {
        using var server = StandIn.Start(new());

        var resolved = await new FensavexTikTokLiveClient(StandIn.Options(server)).ResolveRoomInfoAsync();
        Assert.Equal((server.RoomId, 2, "room-info"), (resolved.RoomId, resolved.RoomStatus, resolved.ResolutionSource));
        Assert.Contains(server.RoomId, resolved.LivePageHtml);
        Assert.Equal(server.UniqueId, (string?)resolved.RoomInfo!.SelectToken("data.user.uniqueId"));

        // With the server disposed, a configured RoomId must resolve without any request,
        // reporting "options" as its source.
        server.Dispose();
        var configured = await new RoomInfoResolver(StandIn.Options(server, roomId: "123")).ResolveAsync();
        Assert.Equal(("123", "options"), (configured.RoomId, configured.ResolutionSource));
    }

    [Fact]
    public async Task ResolveRoomInfo_UnknownUniqueId_Throws()
    {
        using var server = StandIn.Start(new());
        var options = new FensavexTikTokLiveClientOptions { UniqueId = "someone_else", TikTokWebUrl = server.Url };

        // A uniqueId the server does not know makes resolution fail with an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new RoomInfoResolver(options).ResolveAsync());
    }

    /// <summary>
    /// With reconnect enabled a drop leads to Reconnecting, otherwise to Faulted. Both cases raise
    /// TransportFaulted exactly once.
    /// </summary>
    [Theory]
    [InlineData(true, Reconnecting)]
    [InlineData(false, Faulted)]
    public async Task DroppedSocket_RaisesTransportFaulted_ThenReconnects(bool reconnect, WebcastConnectionState afterDrop)
    {
        var log = new ConcurrentQueue<string>();
        var server = StandIn.Start(log);
        // The port is kept so the restarted server can listen on the same URL the options already
        // hold.
        var port = new Uri(server.Url).Port;
        using var client = new FensavexTikTokLiveClient(StandIn.Options(server, reconnect: reconnect));
        var transport = await client.CreateTransportClientAsync();
        var faults = 0;
        transport.TransportFaulted += (_, _) => Interlocked.Increment(ref faults);
        await transport.ConnectAsync();
        await StandIn.WaitUntil(() => log.Contains("ack 5"));

        server.Dispose();
        await StandIn.WaitUntil(() => transport.State == afterDrop);
        Assert.Equal(1, faults);
        if (!reconnect)
            return;

        // The reconnect case restarts the server on the old port before reconnecting by hand.
        using var restarted = StandIn.Start(log, port);
        var states = new ConcurrentQueue<WebcastConnectionState>();
        transport.ConnectionStateChanged += (_, state) => states.Enqueue(state);
        await transport.ReconnectAsync();
        Assert.Equal([Connecting, Connected], states);
        // A second "ack 5" shows the new connection processed pushes just as the first did.
        await StandIn.WaitUntil(() => log.Count(line => line == "ack 5") == 2);
        await transport.DisconnectAsync();
    }

    [Fact]
    public async Task Reconnect_ThenTheOldLoopFails_KeepsTheNewSocket()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StandIn.Start(log);
        using var client = new FensavexTikTokLiveClient(StandIn.Options(server));
        var transport = await client.CreateTransportClientAsync();
        var faults = 0;
        transport.TransportFaulted += (_, _) => Interlocked.Increment(ref faults);
        // The first frame's subscriber reconnects and then fails, so the old receive loop fails after its lifetime ended.
        var reconnected = 0;
        // Interlocked.Exchange lets only the first frame reconnect and throw. That failure then
        // hits the old receive loop after the new socket has replaced it.
        transport.FrameDecoded += (_, _) =>
        {
            if (Interlocked.Exchange(ref reconnected, 1) == 1)
                return;
            transport.ReconnectAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException("a subscriber failed");
        };
        await transport.ConnectAsync();
        // One fault is counted, yet the transport must stay Connected on the new socket rather
        // than being torn down by the old loop.
        await StandIn.WaitUntil(() => faults == 1 && log.Contains("ack 5"));

        Assert.Equal((Connected, true), (transport.State, transport.Connected));
        await transport.DisconnectAsync();
    }
}
