// Stand-in for TikTok's servers, started by hand: dotnet run --project stubs -- <port> <input.json>
using TikTokStandIn;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: TikTokStandIn <port> <input.json>");
    return 2;
}

using var server = new StandInServer(port, args[1]);
server.Start();
Console.WriteLine($"stand-in for @{server.UniqueId} (room {server.RoomId}) at {server.Url}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
