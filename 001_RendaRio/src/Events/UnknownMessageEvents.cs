/*
 * Normalized event types for like, member, room-user and unrecognized messages. Each derives from
 * NormalizedWebcastEvent and has init-only properties, and string and list properties default to
 * empty values rather than null.
 */
using System;
using System.Collections.Generic;

namespace RendaRio.Events;

public sealed class NormalizedLikeEvent : NormalizedWebcastEvent
{
    public long Count { get; init; }

    public long Total { get; init; }
}

public sealed class NormalizedMemberEvent : NormalizedWebcastEvent
{
    public long MemberCount { get; init; }

    public long Action { get; init; }

    public string ActionDescription { get; init; } = string.Empty;

    public long EnterType { get; init; }
}

public sealed class NormalizedRoomUserEvent : NormalizedWebcastEvent
{
    public long ViewerCount { get; init; }

    public long TotalUser { get; init; }

    public long Popularity { get; init; }

    public IReadOnlyList<string> TopContributors { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Carries the raw type and payload length of a message without a specific event type; Reason stays
/// empty unless it is set.
/// </summary>
public sealed class NormalizedUnknownMessageEvent : NormalizedWebcastEvent
{
    public int RawMsgType { get; init; }

    public int PayloadLength { get; init; }

    public string Reason { get; init; } = string.Empty;
}
