using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Echolocation;

/// Static scene geometry has no Rigidbody and no Interactable. Everything
/// else is either an animated NPC or a dynamic/interactable small object.
internal static class RadarTargetClassifier
{
    internal static RadarTargetKind Classify(Collider collider, bool player)
    {
        if (player) return RadarTargetKind.Player;
        // A collider counts as an NPC if it has a PuppetMaster or AIBrain parent, even when it
        // also has a Rigidbody.
        bool npc = collider.GetComponentInParent<PuppetMaster>() != null ||
            collider.GetComponentInParent<AIBrain>() != null;
        if (npc) return RadarTargetKind.Npc;
        bool dynamic = collider.attachedRigidbody != null ||
            collider.GetComponentInParent<InteractableHost>() != null;
        return dynamic ? RadarTargetKind.Object : RadarTargetKind.Scenery;
    }
}
