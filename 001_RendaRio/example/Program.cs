// Follows a LIVE room for a few seconds and prints what arrives.
// usage: RendaRio.Example <uniqueId> <server-url> [legacy] [seconds]
// <server-url> serves both the signing call and TikTok's web pages, as the stand-in in stubs/ does.
using RendaRio.Connection;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: RendaRio.Example <uniqueId> <server-url> [legacy] [seconds]");
    return 2;
}

var legacy = args.Contains("legacy");
var seconds = int.TryParse(args[^1], out var value) ? value : 5;
using var client = new FensavexTikTokLiveClient(new FensavexTikTokLiveClientOptions
{
    UniqueId = args[0],
    CustomSigningServerUrl = args[1],
    TikTokWebUrl = args[1],
});
client.ConnectionStateChanged += (_, state) => Console.WriteLine($"state: {state}");
client.Error += (_, error) => Console.WriteLine($"error: {error.Message}");

if (legacy)
{
    client.BarrageReceived += (_, e) => Console.WriteLine($"barrage: {e.Type} {e.Nickname}: {e.MessageText} (level {e.Level})");
    client.FanLevelUpReceived += (_, e) => Console.WriteLine($"fan level up: {e.Nickname} reached level {e.Level}");
    client.SuperFanJoinReceived += (_, e) => Console.WriteLine($"super fan joined: {e.Nickname}");
    _ = client.StartAsync();
    await Task.Delay(TimeSpan.FromSeconds(seconds));
    Console.WriteLine($"room {client.CompatibilityFacade.RoomId} of @{client.CompatibilityFacade.UniqueId}");
    await client.StopAsync();
}
else
{
    client.NormalizedEventReceived += (_, e) => Console.WriteLine($"event: {e.EventType} {e.Nickname}: {e.Message}");
    await client.ConnectWithFensavexTransportAsync();
    await Task.Delay(TimeSpan.FromSeconds(seconds));
    await client.DisconnectFensavexTransportAsync();
}

return 0;
