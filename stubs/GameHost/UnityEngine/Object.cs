// Stand-in for Unity's object model: instance ids, destroyed objects that compare equal to null,
// the live-object search, and the GameObject/Component/Transform hierarchy.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSaveInEditor = 4, HideInInspector = 2, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        private static int s_lastId;
        private static readonly List<Object> s_live = new();
        private static readonly Dictionary<int, Object> s_byId = new();
        private readonly int _id = --s_lastId;
        internal bool Destroyed;
        internal bool Persistent;

        public Object() { s_live.Add(this); s_byId[_id] = this; }
        internal static Object Find(int id) => s_byId.TryGetValue(id, out var found) ? found : null;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>Every object that is not destroyed, in creation order (the host's view).</summary>
        public static IReadOnlyList<Object> Live => s_live;

        /// <summary>
        /// This destroys the object at once, running its teardown and removing it from Live before
        /// it returns. Unity only marks the object and destroys it after the current Update loop,
        /// so code that inspects the object right after Destroy sees a different state here.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.Destroyed) return;
            target.Destroyed = true;
            s_live.Remove(target);
            s_byId.Remove(target._id);
            target.OnDestroy();
        }

        private protected virtual void OnDestroy() { }
        /// <summary>
        /// Any class that does not override this throws from Instantiate, whereas Unity copies
        /// objects of any type.
        /// </summary>
        private protected virtual Object Clone() => throw new NotSupportedException("Instantiate of " + GetType().Name);
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        public static void DontDestroyOnLoad(Object target)
        {
            // For a GameObject this marks its root, but for a component it marks only the
            // component. UnloadScene checks only GameObjects, so passing a component does not keep
            // its object; Unity applies the call to the component's GameObject.
            if (target is GameObject go) go.transform.root.gameObject.Persistent = true;
            else target.Persistent = true;
        }

        /// <summary>Objects on active GameObjects; the mod's own DontSave objects are not found.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in s_live)
                if (o is T t && (o.hideFlags & HideFlags.DontSave) == 0 && (o is not Component c || c.gameObject.activeInHierarchy))
                    found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        /// <summary>The host's scene unload: destroys every object not kept by DontDestroyOnLoad.</summary>
        internal static void UnloadScene()
        {
            foreach (var o in s_live.ToArray())
                if (o is GameObject go && go.transform.parent is null && !go.Persistent) Destroy(go);
        }

        internal static void ResetAll()
        {
            foreach (var o in s_live) o.Destroyed = true;
            s_live.Clear();
            s_byId.Clear();
            Collider.All.Clear();
        }

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;

        public GameObject(string name = "GameObject") : this(name, null) { }
        public GameObject(string name, Il2CppSystem.Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => t.Managed == typeof(RectTransform));
            transform = (Transform)Attach(rect ? new RectTransform() : new Transform());
            if (components != null)
                foreach (var type in components)
                    if (!typeof(Transform).IsAssignableFrom(type.Managed)) Attach((Component)Activator.CreateInstance(type.Managed));
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag; Unity also sends OnEnable or OnDisable to the object's scripts,
        /// which this stub never does.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        private Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }
        internal IReadOnlyList<Component> Components => _components;

        public T GetComponent<T>() where T : class => transform.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => transform.GetComponentsInChildren<T>(includeInactive);

        private protected override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in _components) Destroy(component);
            transform.parent?.Children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in gameObject.Components) if (c is T t && !c.Destroyed) return t;
            return null;
        }

        /// <summary>This object, then its parents; only active objects are searched.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is T found) return found;
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            var all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.Components) if (c is T match && !c.Destroyed) found.Add(match);
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        // Any change to any transform bumps the version; world matrices are cached against it.
        private static int s_version;
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        private Vector3 _localPosition, _localScale = Vector3.one;
        private Quaternion _localRotation = Quaternion.identity;
        private int _cached = -1;
        private Matrix4x4 _toWorld, _toLocal;
        private Quaternion _rotation;

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; s_version++; } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value; s_version++; } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; s_version++; } }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent is null ? this : _parent.root;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            s_version++;
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            var p = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
        }

        private void Refresh()
        {
            if (_cached == s_version) return;
            var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
            _toWorld = _parent is null ? local : _parent.localToWorldMatrix * local;
            _toLocal = _toWorld.AffineInverse();
            _rotation = _parent is null ? _localRotation : _parent.rotation * _localRotation;
            _cached = s_version;
        }

        public Matrix4x4 localToWorldMatrix { get { Refresh(); return _toWorld; } }
        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get { Refresh(); return _rotation; }
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformPoint(Vector3 point) { Refresh(); return _toLocal.MultiplyPoint3x4(point); }
        public Vector3 InverseTransformVector(Vector3 vector) { Refresh(); return _toLocal.MultiplyVector(vector); }

        /// <summary>The world-aligned box around a box of this object's space.</summary>
        internal Bounds WorldBox(Vector3 center, Vector3 extents)
        {
            Vector3 x = TransformVector(new Vector3(extents.x, 0, 0)), y = TransformVector(new Vector3(0, extents.y, 0)),
                z = TransformVector(new Vector3(0, 0, extents.z));
            return new Bounds(TransformPoint(center), new Vector3(MathF.Abs(x.x) + MathF.Abs(y.x) + MathF.Abs(z.x),
                MathF.Abs(x.y) + MathF.Abs(y.y) + MathF.Abs(z.y), MathF.Abs(x.z) + MathF.Abs(y.z) + MathF.Abs(z.z)) * 2f);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent) if (t == parent) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}
