/*
 * Base type shared by every normalized event. The normalizers fill these init-only properties
 * once, and the initializers default strings to empty and numbers to 0, so readers never see null
 * text.
 */
namespace RendaRio.Events;

public abstract class NormalizedWebcastEvent
{
    public NormalizedWebcastEventType EventType { get; init; }

    public string Method { get; init; } = string.Empty;

    public long MessageId { get; init; }

    public long Timestamp { get; init; }

    public long RoomId { get; init; }

    public string UserId { get; init; } = string.Empty;

    public string UserUniqueId { get; init; } = string.Empty;

    public string Nickname { get; init; } = string.Empty;

    public string ProfilePictureUrl { get; init; } = string.Empty;

    public string SecUid { get; init; } = string.Empty;

    public string ContentKey { get; init; } = string.Empty;

    public string Pattern { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to -1 rather than 0, so an unset level stays distinguishable from a real level of
    /// 0.
    /// </summary>
    public int Level { get; init; } = -1;

    public string DisplayType { get; init; } = string.Empty;

    /// <summary>
    /// Also defaults to -1 so that "not set" differs from 0.
    /// </summary>
    public int DisplayConfig { get; init; } = -1;

    public string SourcePath { get; init; } = string.Empty;
}
