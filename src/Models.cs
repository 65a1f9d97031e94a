/*
 * Enumerations naming echo event sources and scan display modes.
 */
using UnityEngine;

namespace Echolocation;

internal enum EchoKind
{
    Manual,
    Microphone,
    Footstep,
    World,
    Voice,
    Ambient,
    Monster
}

internal enum ScanMode
{
    EchoLocation,
    LiDAR,
    Sonar,
    Radar
}
