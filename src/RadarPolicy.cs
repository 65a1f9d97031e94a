/*
 * Classifies radar hits with the priority player, NPC, physics object, scenery. Scenery always
 * passes; other kinds need both their toggle and a contact.
 */
using UnityEngine;

namespace Echolocation;

internal static class RadarPolicy
{
    internal static RadarTargetKind Classify(bool player, bool npc, bool physicsObject) =>
        player ? RadarTargetKind.Player : npc ? RadarTargetKind.Npc : physicsObject ? RadarTargetKind.Object : RadarTargetKind.Scenery;

    internal static bool AcceptsContact(RadarTargetKind kind, bool contact, bool players, bool objects, bool npcs) =>
        Allows(kind, players, objects, npcs) && (kind == RadarTargetKind.Scenery || contact);

    internal static bool Allows(RadarTargetKind kind, bool players, bool objects, bool npcs) =>
        kind switch { RadarTargetKind.Player => players,
            RadarTargetKind.Object => objects,
            RadarTargetKind.Npc => npcs,
            _ => true };
}
