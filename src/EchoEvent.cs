using UnityEngine;

namespace Echolocation;
/// <summary>
/// Immutable sound event. Strength and VoiceLevel are always in 0..1, and a NaN or infinite input
/// is stored as 0.
/// </summary>
internal readonly struct EchoEvent
{
   public Vector3 Origin { get; }
   public float Strength { get; }
   public float VoiceLevel { get; }
   public EchoKind Kind { get; }
   public float Time { get; }
   public int PlayerId { get; }
   public AudioSource? Source { get; }
   public NpcSoundEmission? NpcEmission { get; }
   public SoundEmitterSurface? SurfaceEmission { get; }

   public EchoEvent(Vector3 origin, float strength, EchoKind kind, float time, int playerId = -1,
      AudioSource? source = null, NpcSoundEmission? npcEmission = null, SoundEmitterSurface? surfaceEmission = null,
      float voiceLevel = 0f)
   {
      Origin = origin;
      Strength = float.IsFinite(strength) ? Mathf.Clamp01(strength) : 0f;
      VoiceLevel = float.IsFinite(voiceLevel) ? Mathf.Clamp01(voiceLevel) : 0f;
      Kind = kind;
      Time = time;
      PlayerId = playerId;
      Source = source;
      NpcEmission = npcEmission;
      // An NPC capture implies its concrete emitter object. Normalizing here
      // lets one renderer path preserve the concrete surface/range while the
      // detector continues to hear without player line-of-sight.
      SurfaceEmission = surfaceEmission ?? npcEmission;
   }

   /// <summary>
   /// Copies every field and replaces only the time, so a queued event keeps its kind, strength and
   /// emitter when it is stamped with the flush frame.
   /// </summary>
   internal EchoEvent WithTime(float time)
   {
      return new EchoEvent(Origin, Strength, Kind, time, PlayerId, Source, NpcEmission, SurfaceEmission,
         VoiceLevel);
   }
}
