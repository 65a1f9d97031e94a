// Stand-in for Unity rendering: meshes keep what is set, materials and shaders are plain holders
// with the game's built-in shader properties, cameras are listed, and Graphics.DrawMesh records
// each draw of the frame so the host can read what was drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum GraphicsDeviceType { Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Color[] _colors = Array.Empty<Color>();
        private int[] _triangles = Array.Empty<int>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// The count is fixed at one in this stub, unlike Unity, which reports the mesh's actual
        /// number of submeshes.
        /// </summary>
        public int subMeshCount => 1;
        public IReadOnlyList<Vector3> vertices => _vertices;
        public IReadOnlyList<Color> colors => _colors;

        public void Clear() { _vertices = Array.Empty<Vector3>(); _colors = Array.Empty<Color>(); _triangles = Array.Empty<int>(); }
        public void MarkDynamic() { }
        public void SetVertices(Il2CppStructArray<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = default)
        {
            _vertices = inVertices.Skip(start).Take(length).ToArray();
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public void SetColors(Il2CppStructArray<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(Il2CppStructArray<Color> inColors, int start, int length, MeshUpdateFlags flags = default) =>
            _colors = inColors.Skip(start).Take(length).ToArray();
        /// <summary>
        /// UVs are dropped in this stub, unlike Unity, which stores them on the given channel.
        /// </summary>
        public void SetUVs(int channel, Il2CppStructArray<Vector2> uvs, int start, int length, MeshUpdateFlags flags = default) { }
        /// <summary>
        /// The submesh and calculateBounds arguments are ignored in this stub, so bounds stay as
        /// the last vertex update left them. Unity recomputes bounds here when calculateBounds is
        /// true.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int start, int length, int submesh, bool calculateBounds, int baseVertex) =>
            _triangles = triangles.Skip(start).Take(length).Select(i => i + baseVertex).ToArray();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
                max = new(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }

        internal void CopyFrom(Mesh source)
        {
            _vertices = source._vertices.ToArray(); _colors = source._colors.ToArray(); _triangles = source._triangles.ToArray();
            bounds = source.bounds;
        }
        private protected override Object Clone() { var copy = new Mesh { name = name + "(Clone)" }; copy.CopyFrom(this); return copy; }
    }

    public sealed class Shader : Object
    {
        // The game's built-in shaders that the mod asks for, with their properties.
        private static readonly Dictionary<string, string[]> Builtin = new()
        {
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_MainTex", "_TintColor" },
            ["Hidden/Internal-Colored"] = new[] { "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull" },
            ["GUI/Text Shader"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color", "unity_GUIZTestMode" },
        };
        private static readonly Dictionary<string, Shader> Loaded = new();
        private string[] _properties = Array.Empty<string>();
        /// <summary>
        /// Every shader reports as supported in this stub, unlike Unity, where the answer depends
        /// on the device.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (!Builtin.TryGetValue(name, out var properties)) return null;
            if (!Loaded.TryGetValue(name, out var shader) || shader == null)
                Loaded[name] = shader = new Shader { name = name, _properties = properties };
            return shader;
        }
        internal bool Has(string property) => _properties.Contains(property);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source) : this(source.shader) { foreach (var pair in source._values) _values[pair.Key] = pair.Value; }
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) => shader.Has(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
        /// <summary>The host's view of a value the mod set.</summary>
        public object Get(string name) => _values.TryGetValue(name, out var value) ? value : null;
    }

    public sealed class MaterialPropertyBlock
    {
        public Color color { get; private set; }
        public void Clear() => color = default;
        /// <summary>
        /// The property name is ignored in this stub and only one color is kept, unlike Unity,
        /// which stores a value for each property name.
        /// </summary>
        public void SetColor(string name, Color value) => color = value;
    }

    public abstract class Texture : Object { }
    public sealed class RenderTexture : Texture { }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public Color[] Pixels { get; private set; } = Array.Empty<Color>();
        public static Texture2D whiteTexture => s_white == null ? s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) : s_white;
        public void SetPixels(Il2CppStructArray<Color> colors) => Pixels = colors.ToArray();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>Compiled Unity art cannot be read here; no bundle loads.</summary>
        public static AssetBundle LoadFromMemory(Il2CppStructArray<byte> binary) => null;
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public enum CameraType { Game = 1, SceneView = 2 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public sealed class Camera : Behaviour
    {
        private static IEnumerable<Camera> Enabled => Object.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled);
        /// <summary>
        /// This stub picks the first enabled camera whatever its tag, unlike Unity, which requires
        /// the MainCamera tag.
        /// </summary>
        public static Camera main => Enabled.FirstOrDefault();
        public static int allCamerasCount => Enabled.Count();
        public static int GetAllCameras(Il2CppReferenceArray<Camera> cameras)
        {
            int count = 0;
            foreach (var camera in Enabled.Take(cameras.Length)) cameras[count++] = camera;
            return count;
        }
        public bool stereoEnabled { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public float nearClipPlane { get; set; } = .01f;
        public float farClipPlane { get; set; } = 1000f;
        public float stereoSeparation { get; set; } = .022f;
    }

    public abstract class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        private protected abstract Mesh Drawn { get; }
        /// <summary>The world box around the drawn mesh.</summary>
        public Bounds bounds => Drawn == null ? new Bounds(transform.position, Vector3.zero) : transform.WorldBox(Drawn.bounds.center, Drawn.bounds.extents);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        private protected override Mesh Drawn => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        private protected override Mesh Drawn => sharedMesh;
        /// <summary>The stand-in has no bones: the current pose is the shared mesh.</summary>
        public void BakeMesh(Mesh mesh, bool useScale) => mesh.CopyFrom(sharedMesh);
    }

    public enum HumanBodyBones { LeftFoot = 5, RightFoot = 6 }

    public sealed class Animator : Behaviour
    {
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new();
        /// <summary>
        /// Here any animator with a bone entry counts as human, whereas Unity decides from the
        /// avatar.
        /// </summary>
        public bool isHuman => Bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => Bones.TryGetValue(bone, out var t) ? t : null;
    }

    public sealed class LightProbeProxyVolume : Behaviour { }

    public static class Graphics
    {
        public readonly struct Draw
        {
            public Draw(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, MaterialPropertyBlock properties)
            {
                Mesh = mesh; Vertices = mesh.vertexCount; Matrix = matrix; Material = material; Layer = layer; Camera = camera;
                Color = properties?.color;
            }
            public Mesh Mesh { get; }
            /// <summary>The mesh's vertex count when it was drawn.</summary>
            public int Vertices { get; }
            public Matrix4x4 Matrix { get; }
            public Material Material { get; }
            public int Layer { get; }
            public Camera Camera { get; }
            public Color? Color { get; }
        }

        /// <summary>What was drawn this frame; the host clears it when a frame starts.</summary>
        public static readonly List<Draw> Draws = new();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) =>
            Draws.Add(new Draw(mesh, matrix, material, layer, null, null));

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume) =>
            Draws.Add(new Draw(mesh, matrix, material, layer, camera, properties));
    }
}
