namespace TikTokLiveSharp.Client.Socket;

public interface ITikTokWebSocket
{
    bool IsConnected { get; }

    Task Connect(string url);

    Task Disconnect();

    /// <summary>
    /// Returns one whole binary message; throws once the socket is closed or broken.
    /// </summary>
    Task<TikTokWebSocketResponse?> ReceiveMessage();

    Task WriteMessage(ArraySegment<byte> buffer);
}

/// <summary>
/// A received message: the first Count bytes of Array.
/// </summary>
public sealed record TikTokWebSocketResponse(byte[] Array, int Count);
