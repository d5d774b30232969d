/*
 * Keeps one websocket open to the signed URL held by a bootstrap, and runs a receive loop and a
 * heartbeat loop on one linked cancellation token per connection. Every decoded response is fanned
 * out through a chain of events: raw messages, dispatched messages, and then either an
 * unknown-message event or a decoded summary followed by a normalized event. Connect, disconnect,
 * reconnect and transport-failure handling all take the same one-permit gate. Each connect or
 * reconnect cancels the previous token, which retires the old loops. A failure raises
 * TransportFaulted and, unless a disconnect was requested, closes the socket without reopening it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TikTokLiveSharp.Models.Protobuf.Messages;
using RendaRio.Events;
using RendaRio.Normalizer;
using RendaRio.Protocol;

namespace RendaRio.Connection;

public sealed class WebcastWebSocketClient : IDisposable
{
    private readonly FensavexTikTokLiveClientOptions _options;
    /// <summary>
    /// One permit, so lifecycle changes and failure handling never overlap; the gate is not
    /// reentrant.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Linked to the caller's token, so cancelling either one stops both loops of the current
    /// connection.
    /// </summary>
    private CancellationTokenSource? _lifetimeCts;
    /// <summary>
    /// Null whenever no connection is open, because DisconnectSocketCoreAsync always clears it; the
    /// loops read it without taking the gate.
    /// </summary>
    private TikTokLiveSharp.Client.Socket.ITikTokWebSocket? _socket;
    private Task? _receiveLoopTask;
    private Task? _heartbeatLoopTask;
    private bool _disposed;
    /// <summary>
    /// Set by DisconnectAsync and Dispose and cleared by connect or reconnect; while set, a failing
    /// loop only marks the state Faulted.
    /// </summary>
    private bool _disconnectRequested;

    [SuppressMessage("Style", "IDE0290:Use primary constructor")]
    public WebcastWebSocketClient(SignedWebSocketBootstrap bootstrap, FensavexTikTokLiveClientOptions? options = null)
    {
        Bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _options = options ?? new FensavexTikTokLiveClientOptions();
    }

    public event EventHandler<WebcastConnectionState>? ConnectionStateChanged;
    public event EventHandler<DecodedWebcastFrame>? FrameDecoded;
    /// <summary>
    /// For each response, ResponseReceived fires first, then RawMessageReceived once per raw
    /// message, then each dispatched message in turn. All handlers run synchronously, on the
    /// receive loop or, for the bootstrap response, on the connecting caller.
    /// </summary>
    public event EventHandler<TikTokLiveSharp.Models.Protobuf.Messages.Response>? ResponseReceived;
    public event EventHandler<RawMessage>? RawMessageReceived;
    public event EventHandler<DecodedWebcastMessage>? MessageDispatched;
    public event EventHandler<DecodedMessage>? DecodedMessageReceived;
    public event EventHandler<NormalizedWebcastEvent>? NormalizedEventReceived;
    public event EventHandler<UnknownMessage>? UnknownMessageReceived;
    public event EventHandler<Exception>? TransportFaulted;

    public SignedWebSocketBootstrap Bootstrap { get; }

    /// <summary>
    /// Changed only through SetState, which ignores repeated values.
    /// </summary>
    public WebcastConnectionState State { get; private set; }

    public string RoomId => Bootstrap.RoomId;

    public string WebSocketUrl => Bootstrap.WebSocketUrl;

    public bool Connected => _socket?.IsConnected == true;

    /// <summary>
    /// Bootstrap value is in milliseconds; 0 or a negative value falls back to 10 s, and 15000
    /// gives 15 s.
    /// </summary>
    public TimeSpan HeartbeatInterval =>
        Bootstrap.HeartbeatDuration > 0
            ? TimeSpan.FromMilliseconds(Bootstrap.HeartbeatDuration)
            : TimeSpan.FromSeconds(10);

    public string Status => $"State={State}, Connected={Connected}, RoomId={RoomId}, HeartbeatMs={HeartbeatInterval.TotalMilliseconds:0}";

    /// <summary>
    /// Returns early if a socket is already connected, without starting new loops. Loops start
    /// before the bootstrap response is emitted, so live frames may be raised while that response
    /// is still going out.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (Connected)
                return;

            _disconnectRequested = false;
            // Cancelling first stops any loops still tied to an earlier connection before the new
            // token replaces it.
            _lifetimeCts?.Cancel();
            _lifetimeCts?.Dispose();
            _lifetimeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            await ConnectSocketCoreAsync(_lifetimeCts.Token).ConfigureAwait(false);
            StartBackgroundLoops(_lifetimeCts.Token);
            EmitInitialResponse();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Cancels the loops before closing the socket, so a loop that fails during the close sees the
    /// disconnect flag and does not try to close it again. The token source is disposed only on the
    /// next connect or on Dispose.
    /// </summary>
    public async Task DisconnectAsync()
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);

        try
        {
            _disconnectRequested = true;
            SetState(WebcastConnectionState.Stopping);
            _lifetimeCts?.Cancel();
            await DisconnectSocketCoreAsync().ConfigureAwait(false);
            SetState(WebcastConnectionState.Disconnected);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Unlike ConnectAsync, this never checks Connected and always tears down before reopening.
    /// Failure handlers of the old loops wait on the gate, then find their token cancelled and
    /// leave the new socket alone.
    /// </summary>
    public async Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            _disconnectRequested = false;
            SetState(WebcastConnectionState.Reconnecting);
            _lifetimeCts?.Cancel();
            _lifetimeCts?.Dispose();
            _lifetimeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            await DisconnectSocketCoreAsync().ConfigureAwait(false);
            await ConnectSocketCoreAsync(_lifetimeCts.Token).ConfigureAwait(false);
            StartBackgroundLoops(_lifetimeCts.Token);
            EmitInitialResponse();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Builds the acknowledgement frame for the given sequence ID; it is silently dropped when no
    /// socket is connected.
    /// </summary>
    public async Task SendAcknowledgementAsync(ulong sequenceId)
    {
        var ackFrame = CreateAckFrame(sequenceId);
        await SendBinaryAsync(ackFrame).ConfigureAwait(false);
    }

    public async Task SendHeartbeatAsync()
    {
        var heartbeatFrame = CreateLegacyHeartbeatFrame();
        await SendBinaryAsync(heartbeatFrame).ConfigureAwait(false);
    }

    public byte[] CreateAckFrame(ulong sequenceId)
    {
        return WebcastFrameProcessor.CreateAcknowledgementFrame(sequenceId);
    }

    public byte[] CreateLegacyHeartbeatFrame()
    {
        return WebcastFrameProcessor.CreateLegacyHeartbeatFrame();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Cancels the lifetime token, closes the socket and disposes the token source and the gate.
        _disposed = true;
        // Setting this makes any failing loop return before touching the gate, which is disposed
        // below.
        _disconnectRequested = true;
        _lifetimeCts?.Cancel();
        // Blocks the caller until the socket close finishes; errors from the close are swallowed.
        DisconnectSocketCoreAsync().GetAwaiter().GetResult();
        _lifetimeCts?.Dispose();
        _lifecycleGate.Dispose();
    }

    private async Task ConnectSocketCoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SetState(WebcastConnectionState.Connecting);

        // Bootstrap cookies come first, and session cookies from the options override them by
        // name, ignoring case. For example, "sessionid"=a followed by "SessionId"=b leaves a
        // single entry under "sessionid" with the value b.
        var mergedCookies = new Dictionary<string, string>(Bootstrap.CookieHeaders, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in _options.SessionCookies)
        {
            mergedCookies[pair.Key] = pair.Value;
        }

        // The request object is discarded; it is built only when the shared static CookieJar is
        // null, and the socket below reads that jar through a null-forgiving operator.
        if (TikTokLiveSharp.Client.HTTP.TikTokHttpRequest.CookieJar == null)
        {
            _ = new TikTokLiveSharp.Client.HTTP.TikTokHttpRequest(
                "https://www.tiktok.com/",
                enableCompression: _options.EnableCompression,
                skipCertValidation: false);
        }

        _socket = new TikTokLiveSharp.Client.Socket.TikTokWebSocket(
            TikTokLiveSharp.Client.HTTP.TikTokHttpRequest.CookieJar!,
            _options.SocketBufferSize,
            mergedCookies,
            cancellationToken,
            _options.Proxy);
        try
        {
            await _socket.Connect(WebSocketUrl).ConfigureAwait(false);
        }
        catch
        {
            // A socket that failed to connect is closed, so a retry does not leave it behind.
            await DisconnectSocketCoreAsync().ConfigureAwait(false);
            // Faulted is set after the cleanup, and the original exception is rethrown to the
            // caller of ConnectAsync or ReconnectAsync.
            SetState(WebcastConnectionState.Faulted);
            throw;
        }

        SetState(WebcastConnectionState.Connected);
    }

    /// <summary>
    /// Does nothing when no socket exists. Errors from Disconnect are swallowed and the field is
    /// always cleared, so teardown never blocks a later connect.
    /// </summary>
    private async Task DisconnectSocketCoreAsync()
    {
        if (_socket == null)
            return;

        try
        {
            await _socket.Disconnect().ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            _socket = null;
        }
    }

    /// <summary>
    /// Both loops share the connection's token, so a single Cancel ends them together.
    /// </summary>
    private void StartBackgroundLoops(CancellationToken cancellationToken)
    {
        _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(cancellationToken), cancellationToken);
        _heartbeatLoopTask = Task.Run(() => HeartbeatLoopAsync(cancellationToken), cancellationToken);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A socket cleared by a disconnect or a failure handler ends this loop even if its
                // token is still live.
                if (_socket == null)
                    break;

                var response = await _socket.ReceiveMessage().ConfigureAwait(false);
                // An empty or null receive is skipped, and the loop keeps reading.
                if (response?.Array == null || response.Count <= 0)
                    continue;

                // Copies only the received bytes when the buffer is larger. For example, a
                // 4096-byte array with Count 120 yields a new 120-byte array.
                var buffer = response.Array.Length == response.Count
                    ? response.Array
                    : response.Array[..response.Count];

                var frame = WebcastFrameProcessor.DecodeFrame(buffer);
                FrameDecoded?.Invoke(this, frame);

                // Frames without a decoded Response raise only FrameDecoded.
                if (frame.Response == null)
                    continue;

                // The acknowledgement, keyed by the push frame's SeqId, goes out before any
                // response events are raised.
                if (frame.Response.NeedsAck)
                    await SendAcknowledgementAsync(frame.PushFrame.SeqId).ConfigureAwait(false);

                EmitResponse(frame.Response);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception, including one thrown by an event handler, ends the loop and
            // goes to failure handling.
            await HandleTransportFailureAsync(ex, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The wait comes first, so the first heartbeat is sent one interval after the
                // loops start. The interval is reread on every pass.
                await Task.Delay(HeartbeatInterval, cancellationToken).ConfigureAwait(false);
                // While the socket is down the loop keeps waiting rather than ending, so it
                // resumes only until its token is cancelled.
                if (_socket?.IsConnected != true)
                    continue;

                await SendHeartbeatAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await HandleTransportFailureAsync(ex, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Raised on every connect and every reconnect, so a reconnect emits the same bootstrap
    /// response again.
    /// </summary>
    private void EmitInitialResponse()
    {
        if (Bootstrap.InitialResponse == null)
            return;

        EmitResponse(Bootstrap.InitialResponse);
    }

    private void EmitResponse(TikTokLiveSharp.Models.Protobuf.Messages.Response response)
    {
        ResponseReceived?.Invoke(this, response);

        foreach (var raw in WebcastMessageDispatcher.EnumerateRaw(response))
        {
            RawMessageReceived?.Invoke(this, raw);
        }

        foreach (var dispatched in WebcastMessageDispatcher.DispatchAll(response))
        {
            MessageDispatched?.Invoke(this, dispatched);

            // Unknown kinds get a default reason of "unsupported-method" when theirs is blank, and
            // skip the decoded and normalized events.
            if (dispatched.Kind == WebcastMessageKind.Unknown)
            {
                UnknownMessageReceived?.Invoke(this, new UnknownMessage
                {
                    Method = dispatched.Method,
                    MessageId = dispatched.MessageId,
                    RawMsgType = dispatched.RawMsgType,
                    Reason = string.IsNullOrWhiteSpace(dispatched.Reason) ? "unsupported-method" : dispatched.Reason,
                });
                continue;
            }

            var decoded = CreateDecodedSummary(dispatched);
            DecodedMessageReceived?.Invoke(this, decoded);
            NormalizedEventReceived?.Invoke(this, WebcastEventNormalizer.Normalize(dispatched));
        }
    }

    /// <summary>
    /// A barrage payload fills every summary field. Level fields are -1 unless the normalized type
    /// matches: for example, UserEnter at level 12 gives UserGradeLevel 12 and FansLevel -1. Any
    /// other payload records only its type name, or "Unknown" when the payload is null.
    /// </summary>
    private DecodedMessage CreateDecodedSummary(DecodedWebcastMessage dispatched)
    {
        var barrage = dispatched.GetPayload<BarrageMessage>();
        if (barrage != null)
        {
            var normalized = BarrageMessageNormalizer.Normalize(dispatched.Method, dispatched.MessageId, dispatched.RawMsgType, barrage);
            return new DecodedMessage
            {
                Method = dispatched.Method,
                MessageId = dispatched.MessageId,
                RawMsgType = dispatched.RawMsgType,
                DecodedType = "BarrageMessage",
                BarrageMsgType = normalized.BarrageMsgType,
                ContentKey = normalized.ContentKey,
                Pattern = normalized.Pattern,
                MessageText = normalized.MessageText,
                FansLevel = normalized.Type == NormalizedBarrageEventType.FanLevelUp ? normalized.Level : -1,
                FansDisplayConfig = normalized.Type == NormalizedBarrageEventType.FanLevelUp ? normalized.DisplayConfig : -1,
                UserGradeLevel = normalized.Type is NormalizedBarrageEventType.UserEnter or NormalizedBarrageEventType.UserEnterTipScope ? normalized.Level : -1,
                UserGradeDisplayConfig = normalized.Type is NormalizedBarrageEventType.UserEnter or NormalizedBarrageEventType.UserEnterTipScope ? normalized.DisplayConfig : -1,
                UserGradeUserId = normalized.UserId,
                CandidateSummary = normalized.SourcePathSummary,
            };
        }

        return new DecodedMessage
        {
            Method = dispatched.Method,
            MessageId = dispatched.MessageId,
            RawMsgType = dispatched.RawMsgType,
            DecodedType = dispatched.DecodedPayload?.GetType().Name ?? "Unknown",
        };
    }

    /// <summary>
    /// Sending while disconnected is a silent no-op, so acks and heartbeats during a reconnect are
    /// lost. After Dispose the call throws, which a background loop then treats as a transport
    /// failure.
    /// </summary>
    private async Task SendBinaryAsync(byte[] payload)
    {
        ThrowIfDisposed();
        if (_socket == null || !_socket.IsConnected)
            return;

        await _socket.WriteMessage(new ArraySegment<byte>(payload)).ConfigureAwait(false);
    }

    private async Task HandleTransportFailureAsync(Exception exception, CancellationToken cancellationToken)
    {
        TransportFaulted?.Invoke(this, exception);

        // An intended shutdown only records Faulted and does not take the gate, which Dispose may
        // already have released for good.
        if (_disconnectRequested)
        {
            SetState(WebcastConnectionState.Faulted);
            return;
        }

        // Taken inside the gate: a cancelled token means a reconnect has already replaced this
        // loop's socket, and the new one is left alone.
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // The reconnect policy chooses only the state reported here; the socket is closed
            // either way.
            SetState(_options.ReconnectPolicy.Enabled ? WebcastConnectionState.Reconnecting : WebcastConnectionState.Faulted);
            await DisconnectSocketCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, often while the gate is held. A handler
    /// that waits on ConnectAsync, DisconnectAsync or ReconnectAsync would therefore wait forever.
    /// </summary>
    private void SetState(WebcastConnectionState state)
    {
        if (State == state)
            return;

        State = state;
        ConnectionStateChanged?.Invoke(this, state);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
