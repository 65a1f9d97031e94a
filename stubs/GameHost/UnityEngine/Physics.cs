// Stand-in for Unity physics: box and sphere colliders with world bounds, triggers, layers and
// attached rigidbodies, and ray and sphere queries that really intersect them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        // Held by instance id, as a plain value, so hits fit the interop struct arrays.
        private int _collider;
        public Collider collider { get => Object.Find(_collider) as Collider; set => _collider = value is null ? 0 : value.GetInstanceID(); }
        public Vector3 point, normal;
        public float distance;
    }

    /// <summary>
    /// This has no members here; Unity's Rigidbody carries mass, velocity and simulation, while
    /// this stub only marks that a body is present for attachedRigidbody.
    /// </summary>
    public sealed class Rigidbody : Component { }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        protected Collider() => All.Add(this);
        private protected override void OnDestroy() => All.Remove(this);
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }
        /// <summary>Entry distance along a unit ray; a ray starting inside does not hit.</summary>
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
        internal abstract Vector3 ClosestPoint(Vector3 point);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => transform.WorldBox(center, size * .5f);

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            // Slab test in the box's own space; the ray parameter is the same in both spaces.
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction);
            Vector3 half = size * .5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 local = default;
            bool Slab(float po, float pd, float ph, Vector3 face)
            {
                if (MathF.Abs(pd) < 1e-9f) return MathF.Abs(po) <= ph;
                float t1 = (-ph - po) / pd, t2 = (ph - po) / pd;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; local = face * -MathF.Sign(pd); }
                far = MathF.Min(far, t2);
                return true;
            }
            bool hit = Slab(o.x, d.x, half.x, Vector3.right) & Slab(o.y, d.y, half.y, Vector3.up) & Slab(o.z, d.z, half.z, Vector3.forward)
                && near >= 0 && near <= far;
            distance = near;
            normal = hit ? transform.TransformDirection(local).normalized : default;
            return hit;
        }

        internal override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 p = transform.InverseTransformPoint(point) - center, half = size * .5f;
            return transform.TransformPoint(center + new Vector3(Math.Clamp(p.x, -half.x, half.x),
                Math.Clamp(p.y, -half.y, half.y), Math.Clamp(p.z, -half.z, half.z)));
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        private float WorldRadius
        {
            get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); }
        }
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), m = origin - c;
            float r = WorldRadius, b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r, disc = b * b - q;
            distance = -b - MathF.Sqrt(MathF.Max(0, disc));
            normal = (origin + direction * distance - c).normalized;
            return q > 0 && disc >= 0 && distance >= 0;
        }

        internal override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 c = transform.TransformPoint(center), offset = point - c;
            return offset.magnitude <= WorldRadius ? point : c + offset.normalized * WorldRadius;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal counts triggers just as Collide does; Unity reads
            // Physics.queriesHitTriggers for it, which is true by default.
            foreach (var c in Collider.All)
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        /// <summary>Fills the buffer with the hits along the ray, unsorted, and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var unit = direction.normalized;
            if (unit.sqrMagnitude == 0) return 0;
            int count = 0;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (c.Raycast(origin, unit, out float distance, out Vector3 normal) && distance <= maxDistance)
                    results[count++] = new RaycastHit { collider = c, distance = distance, point = origin + unit * distance, normal = normal };
            }
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius) results[count++] = c;
            }
            return count;
        }
    }

    public struct ContactPoint
    {
        public Collider thisCollider, otherCollider;
        public Vector3 point, normal;
    }

    /// <summary>A collision as the game reports it to the components of both bodies.</summary>
    public sealed class Collision
    {
        private readonly ContactPoint[] _contacts;
        public Collision(Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts;
        }
        public Vector3 relativeVelocity { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }
}
