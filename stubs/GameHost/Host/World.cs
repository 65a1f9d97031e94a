// The host's side of the game: builds scenes of box colliders, spawns player rigs, makes sounds,
// and reports collisions to the game's components on both bodies.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace GameHost
{
    /// <summary>The parts of a spawned player rig that the host moves and presses.</summary>
    public sealed class PlayerRig
    {
        public RigManager Manager;
        public Transform Head, LeftController, RightController, Feet;
        public Camera Camera;
        public PhysicsRig Physics;
        public Collider Body;
    }

    public static class World
    {
        public static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
        {
            var box = new GameObject(name);
            if (parent != null) box.transform.SetParent(parent, false);
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        /// <summary>A closed room of the given inner size, its floor top at y = 0, centred on the origin.</summary>
        public static GameObject Room(float width, float height, float depth)
        {
            var room = new GameObject("Room");
            Box("Floor", new Vector3(0, -.1f, 0), new Vector3(width, .2f, depth), room.transform);
            Box("Ceiling", new Vector3(0, height + .1f, 0), new Vector3(width, .2f, depth), room.transform);
            Box("Wall North", new Vector3(0, height / 2, depth / 2 + .1f), new Vector3(width, height, .2f), room.transform);
            Box("Wall South", new Vector3(0, height / 2, -depth / 2 - .1f), new Vector3(width, height, .2f), room.transform);
            Box("Wall East", new Vector3(width / 2 + .1f, height / 2, 0), new Vector3(.2f, height, depth), room.transform);
            Box("Wall West", new Vector3(-width / 2 - .1f, height / 2, 0), new Vector3(.2f, height, depth), room.transform);
            return room;
        }

        /// <summary>A physics prop that plays an impact sound when it is hit.</summary>
        public static GameObject Prop(string name, Vector3 position, Vector3 size)
        {
            var prop = Box(name, position, size);
            var impact = prop.AddComponent<ImpactSFX>();
            impact._rb = prop.AddComponent<Rigidbody>();
            impact.impact = Tone("Impact", 220f, .4f, .8f);
            return prop;
        }

        /// <summary>An NPC standing at the position: brain, ragdoll muscles, model and a mouth that can speak.</summary>
        public static AIBrain SpawnNpc(string name, Vector3 position)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            var puppet = root.AddComponent<PuppetMaster>();
            var torso = Box("Torso", position + new Vector3(0, 1.25f, 0), new Vector3(.45f, .7f, .3f), root.transform);
            var legs = Box("Legs", position + new Vector3(0, .45f, 0), new Vector3(.35f, .9f, .25f), root.transform);
            puppet.muscles = new Il2CppReferenceArray<Muscle>(new[] { torso, legs }.Select(part =>
                new Muscle { colliders = new Il2CppReferenceArray<Collider>(new[] { part.GetComponent<Collider>() }) }).ToArray());
            var model = Child(root, "Model", Vector3.zero);
            Child(model, "Body Mesh", new Vector3(0, .9f, 0)).AddComponent<SkinnedMeshRenderer>().sharedMesh = BoxMesh(new Vector3(.45f, 1.8f, .3f));
            puppet.targetRoot = model.transform;
            var brain = root.AddComponent<AIBrain>();
            var navigation = brain.behaviour = root.AddComponent<BehaviourBaseNav>();
            brain.puppetMaster = navigation.puppetMaster = puppet;
            var mouth = Child(root, "Mouth", new Vector3(0, 1.6f, 0)).AddComponent<AudioSource>();
            mouth.spatialBlend = 1f;
            navigation.sfx = new SubBehaviourSfx { _mouthSource = mouth };
            return brain;
        }

        /// <summary>A gun lying at the position, its barrel along the direction.</summary>
        public static Gun SpawnGun(Vector3 position, Vector3 direction)
        {
            var body = Box("Gun", position, new Vector3(.05f, .12f, .25f));
            body.transform.rotation = Quaternion.LookRotation(direction);
            body.AddComponent<Rigidbody>();
            var gun = body.AddComponent<Gun>();
            gun.host = body.AddComponent<InteractableHost>();
            gun.firePointTransform = Child(body, "FirePoint", new Vector3(0, .03f, .15f)).transform;
            gun.gunSFX = body.AddComponent<GunSFX>();
            gun.gunSFX._host = gun.host;
            gun.gunSFX.gunshot = Tone("Gunshot", 150f, .3f, .9f);
            return gun;
        }

        /// <summary>A mono clip of a sine tone at the given amplitude.</summary>
        public static AudioClip Tone(string name, float frequency, float seconds, float amplitude)
        {
            const int rate = 44100;
            var clip = AudioClip.Create(name, (int)(seconds * rate), 1, rate, false);
            var data = new float[clip.samples];
            for (int i = 0; i < data.Length; i++) data[i] = amplitude * MathF.Sin(2 * MathF.PI * frequency * i / rate);
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            return clip;
        }

        /// <summary>Spawns a rig standing at the position; the local one becomes BoneLib's Player.</summary>
        public static PlayerRig SpawnRig(string name, Vector3 position, bool local)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            var manager = root.AddComponent<RigManager>();
            var rig = new PlayerRig { Manager = manager };

            var controllers = Child(root, "ControllerRig", Vector3.zero);
            var controllerRig = manager.controllerRig = controllers.AddComponent<ControllerRig>();
            rig.Head = controllerRig.head = Child(controllers, "Head", new Vector3(0, 1.6f, 0)).transform;
            rig.Camera = rig.Head.gameObject.AddComponent<Camera>();
            rig.Camera.enabled = local;
            controllerRig.cameras = new Il2CppReferenceArray<Camera>(new[] { rig.Camera });
            controllerRig.leftController = Child(controllers, "LeftController", new Vector3(-.25f, 1.2f, .3f)).AddComponent<BaseController>();
            controllerRig.rightController = Child(controllers, "RightController", new Vector3(.25f, 1.2f, .3f)).AddComponent<BaseController>();
            rig.LeftController = controllerRig.leftController.transform;
            rig.RightController = controllerRig.rightController.transform;

            var physics = Child(root, "PhysicsRig", Vector3.zero);
            var physicsRig = rig.Physics = manager.physicsRig = physics.AddComponent<PhysicsRig>();
            var pelvis = Child(physics, "Pelvis", new Vector3(0, 1f, 0));
            physicsRig.m_pelvis = pelvis.transform;
            var body = Box("Body", new Vector3(position.x, position.y + 1.3f, position.z), new Vector3(.5f, 1f, .4f), physics.transform);
            rig.Body = body.GetComponent<BoxCollider>();
            physicsRig._collisionCollectors = new Il2CppReferenceArray<CollisionCollector>(new[] { body.AddComponent<CollisionCollector>() });
            physicsRig.feet = Child(physics, "Feet", new Vector3(0, physicsRig.footballRadius, 0));
            physicsRig.feet.AddComponent<SphereCollider>().radius = physicsRig.footballRadius;
            rig.Feet = physicsRig.feet.transform;
            physicsRig.leftHand = Hand(physics, "LeftHand", rig.LeftController.position);
            physicsRig.rightHand = Hand(physics, "RightHand", rig.RightController.position);

            var avatar = Child(root, "Avatar", Vector3.zero);
            manager.avatar = avatar.AddComponent<Avatar>();
            var skin = Child(avatar, "Body Mesh", new Vector3(0, .9f, 0)).AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = BoxMesh(new Vector3(.45f, 1.8f, .3f));
            var animator = avatar.AddComponent<Animator>();
            animator.Bones[HumanBodyBones.LeftFoot] = Child(avatar, "LeftFoot", new Vector3(-.1f, .08f, 0)).transform;
            animator.Bones[HumanBodyBones.RightFoot] = Child(avatar, "RightFoot", new Vector3(.1f, .08f, 0)).transform;

            manager.uiRig = Child(root, "UIRig", Vector3.zero).AddComponent<UIRig>();
            manager.uiRig.popUpMenu = Child(manager.uiRig.gameObject, "PopUpMenu", Vector3.zero).AddComponent<PopUpMenuView>();

            if (local)
            {
                BoneLib.Player.RigManager = manager;
                MarrowGame.xr = new XRApi();
            }
            return rig;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        private static Hand Hand(GameObject physics, string name, Vector3 position)
        {
            var hand = Box(name, position, new Vector3(.08f, .08f, .12f), physics.transform);
            hand.AddComponent<PhysHand>();
            return hand.AddComponent<Hand>();
        }

        /// <summary>An eight-corner mesh of the given size, centred on its object.</summary>
        public static Mesh BoxMesh(Vector3 size)
        {
            var h = size * .5f;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { name = "Box" };
            mesh.SetVertices(new Il2CppStructArray<Vector3>(corners), 0, 8);
            return mesh;
        }

        /// <summary>The game's collision report: both bodies' sound, collector and hand components hear it.</summary>
        public static void Collide(Collider a, Collider b, Vector3 point, Vector3 normal, Vector3 relativeVelocity)
        {
            // Collisions are delivered here by direct calls, with no physics step, so both
            // colliders hear of a contact even when neither body has a Rigidbody. Unity sends
            // collision messages only when at least one of the two bodies has a non-kinematic
            // Rigidbody.
            Report(a, new Collision(relativeVelocity, new ContactPoint { thisCollider = a, otherCollider = b, point = point, normal = normal }));
            Report(b, new Collision(-relativeVelocity, new ContactPoint { thisCollider = b, otherCollider = a, point = point, normal = -normal }));
        }

        private static void Report(Collider collider, Collision collision)
        {
            // Each handler is found with GetComponentInParent, so only the nearest component of
            // each type on the collider or its ancestors runs. Unity instead sends
            // OnCollisionEnter to every script on the collider's object and on its Rigidbody's
            // object.
            collider.GetComponentInParent<ImpactSFX>()?.OnCollisionEnter(collision);
            collider.GetComponentInParent<CollisionCollector>()?.OnCollisionEnter(collision);
            collider.GetComponentInParent<PhysHand>()?.CollisionRelay(collision);
        }
    }
}
