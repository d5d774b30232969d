/*
 * Sends and receives binary messages over one ClientWebSocket. Connect first adds the given
 * cookies to the shared jar under the socket's host. ReceiveMessage gathers frames until a message
 * ends, WriteMessage sends one message at a time, and Disconnect closes the output and disposes
 * the socket. An instance therefore serves one connection only.
 */
using System.Net;
using System.Net.WebSockets;

namespace TikTokLiveSharp.Client.Socket;

/// <summary>
/// Binary web socket over ClientWebSocket. Cancelling the token given at construction aborts any
/// pending receive or send.
/// </summary>
public sealed class TikTokWebSocket : ITikTokWebSocket
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CookieContainer _cookieJar;
    private readonly IReadOnlyDictionary<string, string> _cookies;
    private readonly CancellationToken _cancellationToken;
    private readonly int _bufferSize;

    public TikTokWebSocket(CookieContainer cookieJar, uint bufferSize, IReadOnlyDictionary<string, string> cookies, CancellationToken cancellationToken, IWebProxy? proxy = null)
    {
        _cookieJar = cookieJar;
        // A buffer size of zero becomes one, so the receive buffer is never empty and can still
        // grow by doubling.
        _bufferSize = (int)Math.Max(bufferSize, 1);
        _cookies = cookies;
        _cancellationToken = cancellationToken;
        _socket.Options.Proxy = proxy;
    }

    public bool IsConnected => _socket.State == WebSocketState.Open;

    /// <summary>
    /// The cookies are added to the shared jar for the socket's host before connecting.
    /// </summary>
    public async Task Connect(string url)
    {
        var uri = new Uri(url);
        // The cookie URI keeps the host and path but swaps the scheme: wss becomes https, and any
        // other scheme, such as ws, becomes http.
        var cookieUri = new UriBuilder(uri) { Scheme = uri.Scheme == "wss" ? "https" : "http" }.Uri;
        foreach (var pair in _cookies)
            _cookieJar.Add(cookieUri, new Cookie(pair.Key, pair.Value));

        _socket.Options.Cookies = _cookieJar;
        await _socket.ConnectAsync(uri, _cancellationToken).ConfigureAwait(false);
    }

    public async Task Disconnect()
    {
        try
        {
            // A close frame is sent only from an open socket or one whose close was received. The
            // socket is disposed in every case, even if closing throws.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _socket.Dispose();
        }
    }

    public async Task<TikTokWebSocketResponse?> ReceiveMessage()
    {
        var buffer = new byte[_bufferSize];
        var count = 0;
        while (true)
        {
            // When a message fills the buffer, the buffer doubles. With 10,000 bytes, a
            // 25,000-byte message reads into 10,000, then 20,000, then 40,000 bytes, and the last
            // read holds the final 5,000.
            if (count == buffer.Length)
                Array.Resize(ref buffer, buffer.Length * 2);

            var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), _cancellationToken).ConfigureAwait(false);
            // A close frame ends reading with an exception rather than a null result.
            if (result.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "The server closed the web socket.");

            count += result.Count;
            if (result.EndOfMessage)
                return new TikTokWebSocketResponse(buffer, count);
        }
    }

    /// <summary>
    /// Acks and heartbeats are written from different loops, and a web socket takes one send at a
    /// time, so sends wait their turn.
    /// </summary>
    public async Task WriteMessage(ArraySegment<byte> buffer)
    {
        await _sendGate.WaitAsync(_cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(buffer, WebSocketMessageType.Binary, true, _cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }
}
