/*
 * Test helpers for the loopback StandInServer: Start launches it with the bundled
 * standin-input.json and sends its log lines into a queue. Options points the client at it, and
 * WaitUntil polls the queue or other state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RendaRio.Connection;
using TikTokStandIn;

namespace Backend.Tests;

/// <summary>
/// Starts the stand-in from stubs/ on a loopback port, serving the input file shipped with it.
/// </summary>
internal static class StandIn
{
    public static StandInServer Start(ConcurrentQueue<string> log, int port = 0)
    {
        // Port 0 means pick a free port: bind a probe listener to port 0, read the port the OS
        // assigned, then release it. A test restarting the server passes the old port back in.
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        // The server reports events such as "ack 5" or "socket closed" through log.Enqueue, and
        // tests wait on those lines.
        var server = new StandInServer(port, Path.Combine(AppContext.BaseDirectory, "standin-input.json"), log.Enqueue);
        server.Start();
        return server;
    }

    /// <summary>
    /// The signing server and web URLs both point at the local server, so resolution and signing
    /// stay on loopback.
    /// </summary>
    public static FensavexTikTokLiveClientOptions Options(StandInServer server, string roomId = "", bool reconnect = true) => new()
    {
        UniqueId = server.UniqueId,
        RoomId = roomId,
        CustomSigningServerUrl = server.Url,
        TikTokWebUrl = server.Url,
        LogDebug = false,
        ReconnectPolicy = new ReconnectPolicy { Enabled = reconnect },
    };

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Gives up after 15 seconds, checking every 20 ms.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }
}
