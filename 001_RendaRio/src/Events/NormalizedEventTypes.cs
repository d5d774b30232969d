/*
 * Two enums: the kinds a normalized event can have, and the finer kinds that a barrage event is
 * split into.
 */
namespace RendaRio.Events;

public enum NormalizedWebcastEventType
{
    Unknown,
    Gift,
    Chat,
    Member,
    Like,
    RoomUser,
    Barrage,
    FanLevelUp,
    SuperFanJoin,
    UserGradeEntrance,
    UserGradeUpgrade
}

public enum NormalizedBarrageEventType
{
    Barrage,
    FanLevelUp,
    SuperFanJoin,
    UserGradeEntrance,
    UserGradeUpgrade,
    UserEnter,
    UserEnterTipScope
}
