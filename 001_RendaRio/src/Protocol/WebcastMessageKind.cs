namespace RendaRio.Protocol;

/// <summary>
/// The kind a message is dispatched as, chosen by its method name.
/// </summary>
public enum WebcastMessageKind
{
    Unknown,
    Gift,
    Chat,
    Member,
    Like,
    RoomUser,
    Barrage,
    StarComment
}
