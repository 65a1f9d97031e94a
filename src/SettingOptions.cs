/*
 * Enumerations for user-selectable options: pulse shortcuts, scan colors, dot shapes, radar target
 * kinds, radar direction and voice sensitivity presets, each referenced by settings elsewhere.
 */
using MelonLoader;

namespace Echolocation;

internal enum PulseShortcut
{
    DoubleTapX,
    BothTriggersPlusXY,
    DoubleClap,
    Disabled,
    DoubleRightGrip
}

internal enum ScanColor
{
    Distance,
    White,
    Cyan,
    Blue,
    Green,
    Yellow,
    Orange,
    Red,
    Pink,
    Purple
}

internal enum DotShape
{
    Circle,
    Triangle,
    Square
}

internal enum RadarTargetKind
{
    Scenery,
    Player,
    Object,
    Npc
}

internal enum RadarDirection
{
    Inward,
    Outward
}

internal enum VoiceSensitivity
{
    Low,
    Normal,
    High,
    Custom
}
