namespace RendaRio.Connection;

/// <summary>
/// Connection states; a new client starts in Disconnected.
/// </summary>
public enum WebcastConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Stopping,
    Faulted
}
