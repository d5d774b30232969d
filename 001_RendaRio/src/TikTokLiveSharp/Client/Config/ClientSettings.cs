using System.Net;

namespace TikTokLiveSharp.Client.Config;

/// <summary>
/// Settings of the older client. Run honours the room, signing, socket and language settings;
/// the others are kept as given.
/// </summary>
public sealed class ClientSettings
{
    /// <summary>
    /// Seconds.
    /// </summary>
    public float Timeout { get; set; } = 10;
    public float ReconnectInterval { get; set; }
    public float PollingInterval { get; set; }
    public bool EnableCompression { get; set; }
    public IWebProxy? Proxy { get; set; }
    public string ClientLanguage { get; set; } = "en-US";
    public uint SocketBufferSize { get; set; } = 10_000;
    public bool RetryOnConnectionFailure { get; set; }
    public bool SkipRoomInfo { get; set; }
    public bool HandleExistingMessagesOnConnect { get; set; } = true;
    public bool DownloadGiftInfo { get; set; }
    public string SigningKey { get; set; } = string.Empty;
    public string CustomSigningServerUrl { get; set; } = string.Empty;
    public string TikTokWebUrl { get; set; } = "https://www.tiktok.com/";
    public bool PrintToConsole { get; set; }
    public LogLevel LogLevel { get; set; }
    public bool PrintMessageData { get; set; }
    public bool CheckForUnparsedData { get; set; }
}

[Flags]
public enum LogLevel
{
    Error = 1,
    Warning = 2
}
