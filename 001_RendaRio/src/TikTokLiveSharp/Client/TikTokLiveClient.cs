/*
 * Drives the older client's lifecycle on the project's transport. Run resolves the room id unless
 * it is known or room lookup is skipped, signs through TikTokHttpClient, builds the socket
 * bootstrap, opens a WebcastWebSocketClient, then waits until the token is cancelled. Stop takes
 * the transport out and disconnects it. Transport callbacks become this class's own events: raw
 * and decoded data are copied field by field, barrage events become BarrageV3EventArgs, and faults
 * raise OnException then OnDisconnected.
 */
using System.Net;
using RendaRio.Connection;
using RendaRio.Events;
using TikTokLiveSharp.Client.Config;
using TikTokLiveSharp.Client.HTTP;
using TikTokLiveSharp.Events.V3;

namespace TikTokLiveSharp.Client;

/// <summary>
/// Handlers receive the client itself as sender, rather than an object.
/// </summary>
public delegate void TikTokEventHandler<in T>(TikTokLiveClient sender, T e);

/// <summary>
/// The older client. It runs on the project's own parts: RoomInfoResolver finds the room,
/// TikTokHttpClient signs, and WebcastWebSocketClient opens the socket, acks, sends heartbeats,
/// decodes and normalizes; this class raises its own events from their results.
/// </summary>
public sealed class TikTokLiveClient
{
    private readonly ClientSettings _settings;
    private readonly IWebProxy? _proxy;
    /// <summary>
    /// Set when ConnectAsync builds a transport and cleared by Stop, so Connected reads false after
    /// stopping.
    /// </summary>
    private WebcastWebSocketClient? _transport;

    public TikTokLiveClient(string uniqueId, string? roomId, ClientSettings settings, IWebProxy? proxy = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // An explicit proxy wins over the one in the settings.
        _proxy = proxy ?? settings.Proxy;
        HostName = uniqueId;
        // A blank or whitespace room id is stored as null, which makes ConnectAsync look the room
        // up.
        RoomID = string.IsNullOrWhiteSpace(roomId) ? null : roomId;
    }

    public event TikTokEventHandler<bool>? OnConnected;
    public event TikTokEventHandler<bool>? OnDisconnected;
    public event TikTokEventHandler<RawDataEventArgs>? OnRawData;
    public event TikTokEventHandler<DecodedDataEventArgs>? OnDecodedData;
    public event TikTokEventHandler<BarrageV3EventArgs>? OnBarrageV3;
    public event TikTokEventHandler<BarrageV3EventArgs>? OnFanLevelUp;
    public event TikTokEventHandler<BarrageV3EventArgs>? OnSuperFanJoin;
    public event TikTokEventHandler<Exception>? OnException;

    public string? HostName { get; }

    /// <summary>
    /// Null until a room id is given or found.
    /// </summary>
    public string? RoomID { get; private set; }

    public bool Connected => _transport?.Connected == true;

    /// <summary>
    /// Connects, then blocks until the token is cancelled and stops. A failure to connect is
    /// thrown, unless onConnectException is given: then it is handed there, and retried after
    /// ReconnectInterval when retryConnection is set.
    /// </summary>
    public void Run(CancellationToken cancellationToken, Action<Exception>? onConnectException = null, bool retryConnection = false)
    {
        RunAsync(cancellationToken, onConnectException, retryConnection).GetAwaiter().GetResult();
    }

    public async Task Stop()
    {
        // Exchanging with null means only one caller disconnects a given transport. A second or
        // concurrent Stop finds null and returns without raising OnDisconnected.
        var transport = Interlocked.Exchange(ref _transport, null);
        if (transport == null)
            return;

        await transport.DisconnectAsync().ConfigureAwait(false);
        transport.Dispose();
        // OnDisconnected is raised only after the transport is disconnected and disposed.
        OnDisconnected?.Invoke(this, false);
    }

    private async Task RunAsync(CancellationToken cancellationToken, Action<Exception>? onConnectException, bool retryConnection)
    {
        // Loops only while connecting fails and retries are wanted; a successful connect breaks
        // out.
        while (true)
        {
            try
            {
                await ConnectAsync(cancellationToken).ConfigureAwait(false);
                break;
            }
            catch (Exception ex) when (onConnectException != null && ex is not OperationCanceledException)
            {
                // Errors reach the handler only when one is given, and cancellation is never
                // handed there. With no handler, any failure propagates out of Run.
                onConnectException(ex);
                if (!retryConnection)
                    return;

                // ReconnectInterval defaults to 0, so retries follow each other at once unless it
                // is set. Cancelling the token during this delay ends Run with an
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(_settings.ReconnectInterval), cancellationToken).ConfigureAwait(false);
            }
        }

        try
        {
            // Cancellation is the normal way out of this wait, so it is swallowed and the client
            // then stops.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        await Stop().ConfigureAwait(false);
    }

    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Options are rebuilt from the settings on each attempt; the room id, signing key and
        // signing URL are not copied into them.
        var options = new FensavexTikTokLiveClientOptions
        {
            UniqueId = HostName ?? string.Empty,
            TimeoutSeconds = _settings.Timeout,
            EnableCompression = _settings.EnableCompression,
            ClientLanguage = _settings.ClientLanguage,
            SocketBufferSize = _settings.SocketBufferSize,
            Proxy = _proxy,
            TikTokWebUrl = _settings.TikTokWebUrl,
            ReconnectPolicy = new ReconnectPolicy { Enabled = _settings.RetryOnConnectionFailure },
        };
        // A found room id is kept in RoomID, so a retry after a later failure does not look it up
        // again. With SkipRoomInfo set and no id given, signing goes ahead with an empty room id.
        if (RoomID == null && !_settings.SkipRoomInfo)
            RoomID = (await new RoomInfoResolver(options).ResolveAsync(cancellationToken).ConfigureAwait(false)).RoomId;

        var roomId = RoomID ?? string.Empty;
        // A blank signing URL or key is passed as null, so the public signing server is used and
        // no key is sent.
        var signed = await new TikTokHttpClient(TimeSpan.FromSeconds(_settings.Timeout), _settings.EnableCompression, _proxy, _settings.ClientLanguage)
            .GetSignedWebsocketData(
                roomId,
                string.IsNullOrWhiteSpace(_settings.CustomSigningServerUrl) ? null : _settings.CustomSigningServerUrl,
                string.IsNullOrWhiteSpace(_settings.SigningKey) ? null : _settings.SigningKey)
            .ConfigureAwait(false);
        // The client params give the socket URL its query and the bootstrap its room id.
        var bootstrap = WebcastRequestBuilder.CreateSignedBootstrap(signed, WebcastRequestBuilder.CreateDefaultClientParams(options, roomId));
        // When HandleExistingMessagesOnConnect is false, the first Response is cleared from the
        // bootstrap, so the transport is given none of the messages that came with signing.
        if (!_settings.HandleExistingMessagesOnConnect)
            bootstrap = bootstrap with { InitialResponse = null };

        var transport = new WebcastWebSocketClient(bootstrap, options);
        // Handlers are attached before the transport connects, so they are in place for anything
        // it raises while connecting.
        transport.ConnectionStateChanged += Transport_ConnectionStateChanged;
        transport.RawMessageReceived += Transport_RawMessageReceived;
        transport.DecodedMessageReceived += Transport_DecodedMessageReceived;
        transport.NormalizedEventReceived += Transport_NormalizedEventReceived;
        transport.TransportFaulted += Transport_TransportFaulted;
        // The transport is stored before it connects, so Stop can reach it while ConnectAsync is
        // still awaiting.
        _transport = transport;
        await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the Connected state is passed on; other states raise nothing here.
    /// </summary>
    private void Transport_ConnectionStateChanged(object? sender, WebcastConnectionState state)
    {
        // Connected is reached before the first messages are raised.
        if (state == WebcastConnectionState.Connected)
            OnConnected?.Invoke(this, true);
    }

    private void Transport_RawMessageReceived(object? sender, RendaRio.Protocol.RawMessage e)
    {
        OnRawData?.Invoke(this, new RawDataEventArgs
        {
            Method = e.Method,
            MessageId = e.MessageId,
            RawMsgType = e.RawMsgType,
            PayloadLength = e.PayloadLength,
            Payload = e.Payload,
            PayloadBase64 = e.PayloadBase64,
            PayloadBase64Head = e.PayloadBase64Head,
        });
    }

    private void Transport_DecodedMessageReceived(object? sender, RendaRio.Protocol.DecodedMessage e)
    {
        OnDecodedData?.Invoke(this, new DecodedDataEventArgs
        {
            Method = e.Method,
            MessageId = e.MessageId,
            RawMsgType = e.RawMsgType,
            DecodedType = e.DecodedType,
            BarrageMsgType = e.BarrageMsgType,
            ContentKey = e.ContentKey,
            Pattern = e.Pattern,
            MessageText = e.MessageText,
            FansLevel = e.FansLevel,
            FansDisplayConfig = e.FansDisplayConfig,
            UserGradeLevel = e.UserGradeLevel,
            UserGradeDisplayConfig = e.UserGradeDisplayConfig,
            UserGradeUserId = e.UserGradeUserId,
            TextPiecesSummary = e.TextPiecesSummary,
            EventParamsSummary = e.EventParamsSummary,
            CandidateSummary = e.CandidateSummary,
            HasExtensionBuffer = e.HasExtensionBuffer,
            ExtensionBufferBase64Head = e.ExtensionBufferBase64Head,
        });
    }

    private void Transport_NormalizedEventReceived(object? sender, NormalizedWebcastEvent e)
    {
        // Normalized events that are not barrage events raise nothing on this client.
        if (e is not NormalizedBarrageEvent barrage)
            return;

        var args = new BarrageV3EventArgs
        {
            Method = barrage.Method,
            MessageId = barrage.MessageId,
            RawMsgType = barrage.RawMsgType,
            BarrageMsgType = barrage.BarrageMsgType,
            ContentKey = barrage.ContentKey,
            Pattern = barrage.Pattern,
            MessageText = barrage.MessageText,
            UserUniqueId = barrage.UserUniqueId,
            UserId = barrage.UserId,
            Nickname = barrage.Nickname,
            ProfilePictureUrl = barrage.ProfilePictureUrl,
            SecUid = barrage.SecUid,
            Level = barrage.Level,
            DisplayType = barrage.DisplayType,
            DisplayConfig = barrage.DisplayConfig,
            SourcePathSummary = barrage.SourcePathSummary,
            EventParamsSummary = barrage.EventParamsSummary,
        };
        // Every barrage raises OnBarrageV3 with the same args object, and fan level ups and super
        // fan joins also raise their own event with it.
        OnBarrageV3?.Invoke(this, args);
        if (barrage.Type == NormalizedBarrageEventType.FanLevelUp)
            OnFanLevelUp?.Invoke(this, args);
        else if (barrage.Type == NormalizedBarrageEventType.SuperFanJoin)
            OnSuperFanJoin?.Invoke(this, args);
    }

    /// <summary>
    /// A transport fault is reported as an exception followed by a disconnect. _transport is left
    /// in place, so Connected then follows the transport's own state.
    /// </summary>
    private void Transport_TransportFaulted(object? sender, Exception e)
    {
        OnException?.Invoke(this, e);
        OnDisconnected?.Invoke(this, false);
    }
}
