/*
 * Integration tests of FensavexTikTokLiveClient against a local server from StandIn.Start. One run
 * connects, counts raw data and barrage events, then stops. The other makes signing fail and
 * checks the error path.
 */
using System.Collections.Concurrent;
using RendaRio.Connection;
using RendaRio.Events;
using static RendaRio.Connection.WebcastConnectionState;

namespace Backend.Tests;

public sealed class LegacyClientTests
{
    [Fact]
    public async Task StartAsync_RaisesBarrageEvents_AndStopAsyncDisconnects()
    {
        using var server = StandIn.Start(new());
        using var client = new FensavexTikTokLiveClient(StandIn.Options(server));
        var states = new ConcurrentQueue<WebcastConnectionState>();
        var barrages = new ConcurrentQueue<NormalizedBarrageEvent>();
        var fanLevelUps = new ConcurrentQueue<NormalizedBarrageEvent>();
        var superFanJoins = new ConcurrentQueue<NormalizedBarrageEvent>();
        var raw = 0;
        client.ConnectionStateChanged += (_, state) => states.Enqueue(state);
        client.BarrageReceived += (_, e) => barrages.Enqueue(e);
        client.FanLevelUpReceived += (_, e) => fanLevelUps.Enqueue(e);
        client.SuperFanJoinReceived += (_, e) => superFanJoins.Enqueue(e);
        client.RawDataReceived += (_, _) => Interlocked.Increment(ref raw);

        _ = client.StartAsync();
        // Stopping only after both counts are reached keeps the later assertions from racing
        // events still arriving over the socket.
        await StandIn.WaitUntil(() => barrages.Count == 2 && raw == 7);
        Assert.True(client.Connected);
        Assert.Equal((server.RoomId, server.UniqueId), (client.CompatibilityFacade.RoomId, client.CompatibilityFacade.UniqueId));
        await client.StopAsync();

        // The client must pass through exactly these four states, in this order, between start and
        // stop.
        Assert.Equal([Connecting, Connected, Stopping, Disconnected], states);
        var fanLevelUp = Assert.Single(fanLevelUps);
        Assert.Equal((NormalizedWebcastEventType.FanLevelUp, "Mina", 5, 1), (fanLevelUp.EventType, fanLevelUp.Nickname, fanLevelUp.Level, fanLevelUp.DisplayConfig));
        Assert.Equal("Jun joined as a Super Fan", Assert.Single(superFanJoins).MessageText);
    }

    [Fact]
    public async Task StartAsync_WhenSigningFails_RaisesErrorAndEndsFaulted()
    {
        using var server = StandIn.Start(new());
        using var client = new FensavexTikTokLiveClient(StandIn.Options(server, roomId: "404"));
        var errors = new ConcurrentQueue<Exception>();
        client.Error += (_, error) => errors.Enqueue(error);

        // With a room id the server does not serve, StartAsync rethrows the HttpRequestException
        // after raising Error once, and leaves the state Faulted.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.StartAsync());

        Assert.IsType<HttpRequestException>(Assert.Single(errors));
        Assert.Equal(Faulted, client.State);
    }
}
