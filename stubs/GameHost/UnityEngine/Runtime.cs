// Stand-in for Unity's runtime services that the host sets: time, keys, platform, device facts,
// screen, XR, the Android permission API, scene loading and built-in resources.
namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static int frameCount { get; set; }
    }

    public enum KeyCode { None, F5, F6 }

    public static class Input
    {
        /// <summary>Keys that went down in the current frame; the host clears them after it.</summary>
        public static readonly HashSet<KeyCode> Pressed = new();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public enum RuntimePlatform { WindowsPlayer, Android }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static string unityVersion { get; set; } = "stand-in";
    }

    public static class SystemInfo
    {
        public static string deviceModel { get; set; } = "stand-in PC";
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
        public static int graphicsShaderLevel { get; set; } = 50;
        public static bool supports32bitsIndexBuffer { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new() { name = path };
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static bool showDeviceView { get; set; } = true;
    }
}

namespace UnityEngine.Android
{
    public static class Permission
    {
        /// <summary>Permissions the user granted; requests are recorded for the host to answer.</summary>
        public static readonly HashSet<string> Granted = new();
        public static readonly List<string> Requested = new();
        public static bool HasUserAuthorizedPermission(string permission) => Granted.Contains(permission);
        public static void RequestUserPermission(string permission) => Requested.Add(permission);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Raised after a scene loads, with its build index and name (the loader listens).</summary>
        public static event Action<int, string> sceneLoaded;

        /// <summary>Unloads the current scene (all but DontDestroyOnLoad objects), then builds the new one.</summary>
        public static void LoadScene(int buildIndex, string name, Action build)
        {
            Object.UnloadScene();
            build?.Invoke();
            sceneLoaded?.Invoke(buildIndex, name);
        }

        internal static void Reset() => sceneLoaded = null;
    }
}
