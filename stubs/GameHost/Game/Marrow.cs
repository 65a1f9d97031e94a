// Stand-in for the game's own classes (Il2CppSLZ.*) with the fields the mod reads, plus the
// game's behaviour that the host drives: pooled sound playback, gun fire and collision reports.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : MonoBehaviour
    {
        public Avatar avatar;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public UIRig uiRig;
    }

    public sealed class Avatar : MonoBehaviour { }

    public class ControllerRig : MonoBehaviour
    {
        public bool IsPaused;
        public Il2CppReferenceArray<Camera> cameras;
        public Transform head;
        public BaseController leftController, rightController;
    }

    public sealed class BaseController : MonoBehaviour { }

    public sealed class PhysicsRig : MonoBehaviour
    {
        public GameObject feet;
        public float footballRadius = .1f;
        public float footSupported = 1f;
        public bool ungroundedThisFrame;
        public int onLadder;
        public Vector3 groundVelocity;
        public Transform m_pelvis;
        public Il2CppReferenceArray<CollisionCollector> _collisionCollectors;
        public Hand leftHand, rightHand;
    }

    public sealed class Hand : MonoBehaviour
    {
        public bool _indexButton;
        public GameObject m_CurrentAttachedGO;
        public bool HasAttachedObject() => m_CurrentAttachedGO != null;
    }

    public sealed class UIRig : MonoBehaviour
    {
        public PopUpMenuView popUpMenu;
    }

    public sealed class PopUpMenuView : MonoBehaviour
    {
        public bool isActive;
    }

    public sealed class InteractableHost : MonoBehaviour
    {
        public Hand AttachedHand;
        public Rigidbody Rb => GetComponent<Rigidbody>();
        public bool IsAttached => AttachedHand != null;
        public Hand GetHand(int index) => index == 0 ? AttachedHand : null;
    }

    public sealed class FootstepSFX : MonoBehaviour
    {
        public AudioSource source;
    }

    public sealed class GunSFX : MonoBehaviour
    {
        public ManagedAudioPlayer _gunshotMap;
        public InteractableHost _host;
        public AudioClip gunshot;
    }

    public sealed class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
        public GunSFX gunSFX;
        public InteractableHost host;

        /// <summary>The game's shot: the gunshot plays from the pool, then the post-fire hook runs.</summary>
        public void Fire()
        {
            if (gunSFX != null && gunSFX.gunshot != null)
                gunSFX._gunshotMap = Pool.AudioPool.Play(gunSFX.gunshot, firePointTransform.position);
            BoneLib.Hooking.PostFireGun(this);
        }
    }

    public sealed class ImpactSFX : MonoBehaviour
    {
        public ManagedAudioPlayer _mapImpact;
        public Rigidbody _rb;
        public AudioClip impact;

        /// <summary>Plays the impact sound at the first contact.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            if (impact != null && collision.contactCount > 0)
                _mapImpact = Pool.AudioPool.Play(impact, collision.GetContact(0).point);
        }
    }

    public sealed class CollisionSFX : MonoBehaviour
    {
        public ManagedAudioPlayer _mapImpact, _mapSlide;
        public Rigidbody _body;
    }

    public sealed class CollisionCollector : MonoBehaviour
    {
        public sealed class RelevantCollision
        {
            public Collider colliderSelf, collider;
            public Vector3 point, normal, relativeVelocity;
        }

        public Il2CppSystem.Action<RelevantCollision> OnSignificantCollisionEnter { get; set; }
        public Il2CppSystem.Action<RelevantCollision> OnSignificantCollisionStay { get; set; }

        /// <summary>Raises each contact of an entering collision to the subscribers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            for (int i = 0; i < collision.contactCount; i++)
            {
                var contact = collision.GetContact(i);
                OnSignificantCollisionEnter?.Invoke(new RelevantCollision
                {
                    colliderSelf = contact.thisCollider, collider = contact.otherCollider, point = contact.point,
                    normal = contact.normal, relativeVelocity = collision.relativeVelocity
                });
            }
        }
    }

    public sealed class PhysHand : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollisionRelay(Collision collision) { }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    /// <summary>A pooled sound player; every playback it takes gets a new ID.</summary>
    public sealed class AudioPlayer : MonoBehaviour
    {
        private static int s_lastId;
        public int ID { get; private set; }
        public bool IsDespawned { get; private set; } = true;
        public AudioSource source => GetComponent<AudioSource>();

        internal ManagedAudioPlayer Play(AudioClip clip, Vector3 position)
        {
            ID = ++s_lastId;
            IsDespawned = false;
            transform.position = position;
            source.clip = clip;
            source.Play();
            return new ManagedAudioPlayer { _ap = this, _Id = ID };
        }
    }

    public sealed class ManagedAudioPlayer
    {
        public AudioPlayer _ap;
        public int _Id;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>The game's pool of 3D sound players, reused in turn.</summary>
    public static class AudioPool
    {
        private static readonly List<AudioPlayer> Players = new();
        private static int s_next;

        public static void Create(int size)
        {
            Players.Clear();
            for (int i = 0; i < size; i++)
            {
                var player = new GameObject("AudioPlayer " + i).AddComponent<AudioPlayer>();
                var source = player.gameObject.AddComponent<AudioSource>();
                source.spatialBlend = 1f;
                source.playOnAwake = false;
                Players.Add(player);
            }
        }

        public static ManagedAudioPlayer Play(AudioClip clip, Vector3 position)
        {
            if (Players.Count == 0) return null;
            return Players[s_next++ % Players.Count].Play(clip, position);
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public sealed class AIBrain : MonoBehaviour
    {
        public PuppetMasta.PuppetMaster puppetMaster;
        public BehaviourBaseNav behaviour;
    }

    public class BehaviourBase : MonoBehaviour
    {
        public PuppetMasta.PuppetMaster puppetMaster;
    }

    public sealed class BehaviourBaseNav : BehaviourBase
    {
        public SubBehaviourSfx sfx;
    }

    public sealed class SubBehaviourSfx
    {
        public AudioSource _mouthSource, impactSource, _loopSource;
        public ManagedAudioPlayer _mapMovement, _mapDotLoop;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public sealed class PuppetMaster : MonoBehaviour
    {
        public Il2CppReferenceArray<Muscle> muscles;
        public Transform targetRoot;
    }

    public sealed class Muscle
    {
        public Il2CppReferenceArray<Collider> colliders;
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public static class MarrowGame
    {
        public static XRApi xr;
    }

    public sealed class XRApi
    {
        public XRController LeftController = new(), RightController = new();
    }

    public sealed class XRController
    {
        public bool AButton, BButton, TriggerButton, GripButton;
    }
}

namespace Il2CppSLZ.Rig
{
    public sealed class PancakeControllerRig : Marrow.ControllerRig
    {
        public WasdCamera wasdCam;
    }

    public sealed class WasdCamera
    {
        public Camera Camera;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public sealed class RigScreenOptions : MonoBehaviour
    {
        public Camera OverlayCam, cam;
    }
}

// The mod imports these game namespaces without using a type from them; each holds one empty
// marker so the imports resolve.
namespace Il2CppSLZ.Marrow.Combat { public static class Marker { } }
namespace Il2CppSLZ.Marrow.Data { public static class Marker { } }
namespace Il2CppSLZ.Marrow.Health { public static class Marker { } }
namespace Il2CppSLZ.Marrow.Warehouse { public static class Marker { } }
