// Stand-in for the multiplayer mod's types and static members that the mod binds by reflection:
// plain state that the host sets (a server, the local voice, remote voices and remote players).
using System.Collections;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
    }
}

namespace LabFusion.Voice
{
    public static class VoiceInfo
    {
        public static bool IsMuted { get; set; }
        public static bool IsDeafened { get; set; }
        public static bool CanTalk { get; set; }
        public static float VoiceAmplitude { get; set; }
        /// <summary>Non-null while voice chat runs.</summary>
        public static object VoiceManager { get; set; }
    }

    public static class VoiceSourceManager
    {
        public static IList ActiveVoices { get; } = new List<VoiceSource>();
    }

    /// <summary>A remote player's voice, played through its own AudioSource.</summary>
    public sealed class VoiceSource : MonoBehaviour
    {
        public int ID { get; set; }
        public bool Playing { get; set; }
        public AudioSource AudioSource { get; set; }
        public float Amplitude { get; set; }
    }
}

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID { get; set; }
    }

    public sealed class PlayerID
    {
        public byte SmallID { get; set; }
        public bool IsMe { get; set; }
        public bool IsValid { get; set; } = true;
    }
}

namespace LabFusion.Entities
{
    public sealed class RigRefs
    {
        public RigManager RigManager { get; set; }
        public Transform Head { get; set; }
    }

    public sealed class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new();
        public LabFusion.Player.PlayerID PlayerID { get; set; }
        public bool HasRig { get; set; } = true;
        public bool ForceHide { get; set; }
        public RigRefs RigRefs { get; set; }
    }
}
