/*
 * Wraps a TikTokLiveSharp client and a separate WebSocket transport behind one object, and
 * re-raises both sets of events through a single set of events. There are two paths. StartAsync
 * runs the library client on a background task. CreateTransportClientAsync and
 * ConnectWithFensavexTransportAsync resolve a room, fetch signed WebSocket data over HTTP, and
 * build a WebcastWebSocketClient. Library events are converted into RawMessage, DecodedMessage or
 * normalized barrage events, while transport events are forwarded unchanged. The State property
 * follows only the library path, and options are copied into library settings once, at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TikTokLiveSharp.Client;
using TikTokLiveSharp.Client.Config;
using TikTokLiveSharp.Client.HTTP;
using RendaRio.Compatibility;
using RendaRio.Events;
using RendaRio.Normalizer;
using RendaRio.Protocol;

namespace RendaRio.Connection;

public sealed class FensavexTikTokLiveClient : IDisposable
{
    /// <summary>
    /// Built once in the constructor; its events stay subscribed until Dispose.
    /// </summary>
    private readonly TikTokLiveClient _legacyClient;
    private readonly FensavexTikTokLiveClientOptions _options;
    /// <summary>
    /// Cancellation source for the current StartAsync run, replaced each time a new run begins.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Task of the current run, handed back again while it is still going so that StartAsync never
    /// starts a second run.
    /// </summary>
    private Task? _runTask;
    /// <summary>
    /// Set only by CreateTransportClientAsync and null until it is first called.
    /// </summary>
    private WebcastWebSocketClient? _transportClient;

    /// <summary>
    /// Set once by Dispose; ThrowIfDisposed checks it at the start of each public method, though
    /// properties do not check it.
    /// </summary>
    private bool _disposed;

    public FensavexTikTokLiveClient(FensavexTikTokLiveClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Whitespace-only values count as missing, so a UniqueId of "  " with an empty RoomId
        // throws.
        if (string.IsNullOrWhiteSpace(_options.UniqueId) && string.IsNullOrWhiteSpace(_options.RoomId))
            throw new ArgumentException("UniqueId or RoomId is required.", nameof(options));

        _legacyClient = new TikTokLiveClient(_options.UniqueId, _options.RoomId, BuildLegacySettings(_options), null);
        CompatibilityFacade = new LegacyTikTokLiveSharpFacade(_legacyClient);
        // Events are subscribed here, so state and data from any later run reach this class's
        // handlers.
        WireLegacyEvents();
    }

    public event EventHandler<WebcastConnectionState>? ConnectionStateChanged;

    public event EventHandler<RawMessage>? RawDataReceived;

    public event EventHandler<DecodedMessage>? DecodedDataReceived;

    public event EventHandler<NormalizedWebcastEvent>? NormalizedEventReceived;

    public event EventHandler<NormalizedBarrageEvent>? BarrageReceived;

    public event EventHandler<NormalizedBarrageEvent>? FanLevelUpReceived;

    public event EventHandler<NormalizedBarrageEvent>? SuperFanJoinReceived;

    public event EventHandler<Exception>? Error;

    public string UniqueId => _options.UniqueId;

    /// <summary>
    /// Prefers the id reported by the library client and falls back to the configured one, which
    /// defaults to an empty string rather than null.
    /// </summary>
    public string? RoomId => _legacyClient.RoomID ?? _options.RoomId;

    /// <summary>
    /// Changed only through SetState, which the library path drives; transport state changes are
    /// forwarded without updating this value.
    /// </summary>
    public WebcastConnectionState State { get; private set; }

    /// <summary>
    /// Reports only the library client, not the transport.
    /// </summary>
    public bool Connected => _legacyClient.Connected;

    public LegacyTikTokLiveSharpFacade CompatibilityFacade { get; }

    public WebcastRequestBuilder RequestBuilder { get; } = new();

    /// <summary>
    /// Builds a new resolver from the options on every read, so nothing is cached between
    /// resolutions.
    /// </summary>
    public RoomInfoResolver RoomResolver => new(_options);

    public WebcastWebSocketClient? TransportClient => _transportClient;

    public async Task<ResolvedRoomInfo> ResolveRoomInfoAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return await RoomResolver.ResolveAsync(cancellationToken);
    }

    /// <summary>
    /// Gets a room id, requests signed WebSocket data through a new HTTP client built from the
    /// timeout, compression and language options, then combines that data with default client
    /// parameters into a bootstrap.
    /// </summary>
    public async Task<SignedWebSocketBootstrap> FetchSignedWebSocketBootstrapAsync(string? roomId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        cancellationToken.ThrowIfCancellationRequested();
        // A null or whitespace roomId triggers a full resolution; any other value is wrapped as
        // is, with no lookup and every other field left at its default.
        var resolvedRoom = string.IsNullOrWhiteSpace(roomId)
            ? await ResolveRoomInfoAsync(cancellationToken)
            : new ResolvedRoomInfo { RoomId = roomId };

        var httpClient = new TikTokHttpClient(
            TimeSpan.FromSeconds(_options.TimeoutSeconds),
            _options.EnableCompression,
            null,
            _options.ClientLanguage
        );

        var signed = await httpClient.GetSignedWebsocketData(
            resolvedRoom.RoomId,
            string.IsNullOrWhiteSpace(_options.CustomSigningServerUrl) ? null : _options.CustomSigningServerUrl,
            string.IsNullOrWhiteSpace(_options.SigningServerApiKey) ? null : _options.SigningServerApiKey
        );

        // Uses the static builder methods, not the RequestBuilder instance property.
        var clientParams = WebcastRequestBuilder.CreateDefaultClientParams(_options, resolvedRoom.RoomId);
        return WebcastRequestBuilder.CreateSignedBootstrap(signed, clientParams);
    }

    public async Task<WebcastWebSocketClient> CreateTransportClientAsync(string? roomId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var bootstrap = await FetchSignedWebSocketBootstrapAsync(roomId, cancellationToken);
        // Each call replaces the stored transport; a previous instance is unsubscribed and disposed,
        // which closes its socket.
        if (_transportClient != null)
        {
            _transportClient.ConnectionStateChanged -= TransportClient_ConnectionStateChanged;
            _transportClient.RawMessageReceived -= TransportClient_RawMessageReceived;
            _transportClient.DecodedMessageReceived -= TransportClient_DecodedMessageReceived;
            _transportClient.NormalizedEventReceived -= TransportClient_NormalizedEventReceived;
            _transportClient.TransportFaulted -= TransportClient_TransportFaulted;
            _transportClient.Dispose();
        }

        // The new transport gets the same five handlers, so its events surface through this
        // class's events.
        _transportClient = new WebcastWebSocketClient(bootstrap, _options);
        _transportClient.ConnectionStateChanged += TransportClient_ConnectionStateChanged;
        _transportClient.RawMessageReceived += TransportClient_RawMessageReceived;
        _transportClient.DecodedMessageReceived += TransportClient_DecodedMessageReceived;
        _transportClient.NormalizedEventReceived += TransportClient_NormalizedEventReceived;
        _transportClient.TransportFaulted += TransportClient_TransportFaulted;
        return _transportClient;
    }

    public async Task ConnectWithFensavexTransportAsync(string? roomId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // An existing transport is reused as is, and the roomId argument is then ignored; a new
        // one is created only when none is stored.
        var client = _transportClient ?? await CreateTransportClientAsync(roomId, cancellationToken);
        await client.ConnectAsync(cancellationToken);
    }

    public async Task DisconnectFensavexTransportAsync()
    {
        ThrowIfDisposed();

        // Does nothing when no transport exists, and does not dispose it, so a later connect call
        // can reuse it.
        if (_transportClient != null)
            await _transportClient.DisconnectAsync();
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // A run still in progress is returned unchanged, and the new cancellationToken is ignored.
        if (_runTask is { IsCompleted: false })
            return _runTask;

        // Linked source lets StopAsync and Dispose cancel the run in addition to the caller's
        // token. The source of a finished run is disposed first.
        _runCts?.Dispose();
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Connecting is set before the task starts; Connected comes later, from the library's
        // OnConnected event.
        SetState(WebcastConnectionState.Connecting);
        _runTask = Task.Run(() =>
        {
            try
            {
                // Blocks a pool thread until the library run ends or the token is cancelled.
                _legacyClient.Run(_runCts.Token, null, false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure sets Faulted, raises Error, and is rethrown so the returned
                // task is faulted as well.
                SetState(WebcastConnectionState.Faulted);
                Error?.Invoke(this, ex);
                throw;
            }
        }, _runCts.Token);

        return _runTask;
    }

    public async Task StopAsync()
    {
        ThrowIfDisposed();

        // Stops only the library path: it does not touch the transport and does not await the run
        // task.
        SetState(WebcastConnectionState.Stopping);
        try
        {
            // Exceptions thrown during cancellation are swallowed so that the library stop still
            // runs.
            _runCts?.Cancel();
        }
        catch
        {
        }

        await _legacyClient.Stop();
        // Disconnected is set after Stop returns, even if the library already raised its own
        // disconnect.
        SetState(WebcastConnectionState.Disconnected);
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed)
            return;

        _disposed = true;
        // Cancels and disposes the run source and disposes the transport, but does not call the
        // library's Stop, await the run task, or detach the transport handlers.
        _runCts?.Cancel();
        _runCts?.Dispose();
        _transportClient?.Dispose();
        UnwireLegacyEvents();
    }

    private void WireLegacyEvents()
    {
        _legacyClient.OnConnected += LegacyClient_OnConnected;
        _legacyClient.OnDisconnected += LegacyClient_OnDisconnected;
        _legacyClient.OnRawData += LegacyClient_OnRawData;
        _legacyClient.OnDecodedData += LegacyClient_OnDecodedData;
        _legacyClient.OnBarrageV3 += LegacyClient_OnBarrageV3;
        _legacyClient.OnFanLevelUp += LegacyClient_OnFanLevelUp;
        _legacyClient.OnSuperFanJoin += LegacyClient_OnSuperFanJoin;
        _legacyClient.OnException += LegacyClient_OnException;
    }

    private void UnwireLegacyEvents()
    {
        _legacyClient.OnConnected -= LegacyClient_OnConnected;
        _legacyClient.OnDisconnected -= LegacyClient_OnDisconnected;
        _legacyClient.OnRawData -= LegacyClient_OnRawData;
        _legacyClient.OnDecodedData -= LegacyClient_OnDecodedData;
        _legacyClient.OnBarrageV3 -= LegacyClient_OnBarrageV3;
        _legacyClient.OnFanLevelUp -= LegacyClient_OnFanLevelUp;
        _legacyClient.OnSuperFanJoin -= LegacyClient_OnSuperFanJoin;
        _legacyClient.OnException -= LegacyClient_OnException;
    }

    private void LegacyClient_OnConnected(TikTokLiveClient sender, bool connected)
    {
        // The flag picks the state: true gives Connected and false gives Disconnected.
        SetState(connected ? WebcastConnectionState.Connected : WebcastConnectionState.Disconnected);
    }

    private void LegacyClient_OnDisconnected(TikTokLiveClient sender, bool connected)
    {
        // The flag is ignored; this always sets Disconnected.
        SetState(WebcastConnectionState.Disconnected);
    }

    private void LegacyClient_OnRawData(TikTokLiveClient sender, TikTokLiveSharp.Events.V3.RawDataEventArgs e)
    {
        // Copies each field into RawMessage, so subscribers get the same type whichever path
        // produced the data.
        RawDataReceived?.Invoke(this, new RawMessage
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

    private void LegacyClient_OnDecodedData(TikTokLiveClient sender, TikTokLiveSharp.Events.V3.DecodedDataEventArgs e)
    {
        // Field-by-field copy into DecodedMessage, matching the type the transport path raises.
        DecodedDataReceived?.Invoke(this, new DecodedMessage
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

    private void LegacyClient_OnBarrageV3(TikTokLiveClient sender, TikTokLiveSharp.Events.V3.BarrageV3EventArgs e)
    {
        // All three barrage handlers normalize the same argument type with the same normalizer and
        // differ only in the event they raise.
        BarrageReceived?.Invoke(this, BarrageV3Normalizer.Normalize(e));
    }

    private void LegacyClient_OnFanLevelUp(TikTokLiveClient sender, TikTokLiveSharp.Events.V3.BarrageV3EventArgs e)
    {
        FanLevelUpReceived?.Invoke(this, BarrageV3Normalizer.Normalize(e));
    }

    private void LegacyClient_OnSuperFanJoin(TikTokLiveClient sender, TikTokLiveSharp.Events.V3.BarrageV3EventArgs e)
    {
        SuperFanJoinReceived?.Invoke(this, BarrageV3Normalizer.Normalize(e));
    }

    private void LegacyClient_OnException(object sender, Exception e)
    {
        Error?.Invoke(this, e);
    }

    private void TransportClient_ConnectionStateChanged(object? sender, WebcastConnectionState e)
    {
        // Forwarded directly without calling SetState, so State and this event can disagree while
        // the transport is in use.
        ConnectionStateChanged?.Invoke(this, e);
    }

    private void TransportClient_RawMessageReceived(object? sender, RawMessage e)
    {
        RawDataReceived?.Invoke(this, e);
    }

    private void TransportClient_DecodedMessageReceived(object? sender, DecodedMessage e)
    {
        DecodedDataReceived?.Invoke(this, e);
    }

    private void TransportClient_NormalizedEventReceived(object? sender, NormalizedWebcastEvent e)
    {
        NormalizedEventReceived?.Invoke(this, e);
    }

    private void TransportClient_TransportFaulted(object? sender, Exception e)
    {
        Error?.Invoke(this, e);
    }

    private void SetState(WebcastConnectionState newState)
    {
        // Raises the event only on a real change: OnConnected(false) followed by OnDisconnected
        // produces one Disconnected notification, not two.
        if (State == newState)
            return;

        State = newState;
        ConnectionStateChanged?.Invoke(this, newState);
    }

    private static ClientSettings BuildLegacySettings(FensavexTikTokLiveClientOptions options)
    {
        // Most options map one to one, but some are renamed: ProcessInitialData becomes
        // HandleExistingMessagesOnConnect, EnableExtendedGiftInfo becomes DownloadGiftInfo,
        // LogDebug becomes PrintToConsole, and ReconnectPolicy.Enabled becomes
        // RetryOnConnectionFailure.
        return new ClientSettings
        {
            Timeout = options.TimeoutSeconds,
            ReconnectInterval = options.ReconnectIntervalSeconds,
            PollingInterval = options.PollingIntervalSeconds,
            EnableCompression = options.EnableCompression,
            Proxy = null,
            ClientLanguage = options.ClientLanguage,
            SocketBufferSize = options.SocketBufferSize,
            RetryOnConnectionFailure = options.ReconnectPolicy.Enabled,
            SkipRoomInfo = options.SkipRoomInfo,
            HandleExistingMessagesOnConnect = options.ProcessInitialData,
            DownloadGiftInfo = options.EnableExtendedGiftInfo,
            SigningKey = options.SigningServerApiKey,
            CustomSigningServerUrl = options.CustomSigningServerUrl,
            TikTokWebUrl = options.TikTokWebUrl,
            PrintToConsole = options.LogDebug,
            LogLevel = options.LogLevel,
            PrintMessageData = options.PrintMessageData,
            CheckForUnparsedData = options.CheckForUnparsedData,
        };
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}

/// <summary>
/// Init-only settings read by both connection paths. The defaults are a 10-second timeout, a
/// 2-second reconnect interval, a socket buffer size of 10,000 and "ko-KR" as the client language.
/// </summary>
public sealed class FensavexTikTokLiveClientOptions
{
    public string UniqueId { get; init; } = string.Empty;

    public string RoomId { get; init; } = string.Empty;

    /// <summary>
    /// Seconds as a float, used both for the library settings and, through TimeSpan.FromSeconds,
    /// for the signing HTTP client.
    /// </summary>
    public float TimeoutSeconds { get; init; } = 10.0f;

    public float ReconnectIntervalSeconds { get; init; } = 2.0f;

    public float PollingIntervalSeconds { get; init; }

    public bool ProcessInitialData { get; init; } = true;

    public bool EnableCompression { get; init; }

    public bool EnableExtendedGiftInfo { get; init; } = true;

    public bool SkipRoomInfo { get; init; }

    public string ClientLanguage { get; init; } = "ko-KR";

    public uint SocketBufferSize { get; init; } = 10_000;

    public bool LogDebug { get; init; } = true;

    public TikTokLiveSharp.Client.Config.LogLevel LogLevel { get; init; } =
        TikTokLiveSharp.Client.Config.LogLevel.Error | TikTokLiveSharp.Client.Config.LogLevel.Warning;

    public bool PrintMessageData { get; init; }

    public bool CheckForUnparsedData { get; init; }

    public System.Net.IWebProxy? Proxy { get; init; }

    /// <summary>
    /// Empty or whitespace values reach the signing request as null, while the library settings
    /// receive them unchanged.
    /// </summary>
    public string CustomSigningServerUrl { get; init; } = string.Empty;

    public string SigningServerApiKey { get; init; } = string.Empty;

    /// <summary>
    /// TikTok's web address, where the live page and the room info are fetched.
    /// </summary>
    public string TikTokWebUrl { get; init; } = "https://www.tiktok.com/";

    public IReadOnlyDictionary<string, string> SessionCookies { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> AdditionalSocketHeaders { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, object> AdditionalClientParams { get; init; } = new Dictionary<string, object>();

    public ReconnectPolicy ReconnectPolicy { get; init; } = new();
}

/// <summary>
/// Of this policy, only Enabled is read in this file; MaxAttempts defaults to 0 and Delay to two
/// seconds.
/// </summary>
public sealed class ReconnectPolicy
{
    public bool Enabled { get; init; } = true;

    public int MaxAttempts { get; init; }

    public TimeSpan Delay { get; init; } = TimeSpan.FromSeconds(2);
}

public sealed class ResolvedRoomInfo
{
    public string UniqueId { get; init; } = string.Empty;

    public string RoomId { get; init; } = string.Empty;

    public Newtonsoft.Json.Linq.JObject? RoomInfo { get; init; }

    public string LivePageHtml { get; init; } = string.Empty;

    public int? RoomStatus { get; init; }

    public string ResolutionSource { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the moment the object is constructed unless a value is set.
    /// </summary>
    public DateTimeOffset ResolvedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
