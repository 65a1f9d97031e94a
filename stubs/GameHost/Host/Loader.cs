// The host's side of the loader: starts a fresh game process state, loads a mod assembly by its
// MelonInfo, and runs the mod's hooks frame by frame over host time.
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameHost
{
    public sealed class Loader
    {
        public const string GameDeveloper = "Stress Level Zero", GameName = "BONELAB";
        public const float FrameSeconds = 1f / 90f;
        private readonly List<MelonMod> _mods = new();

        private Loader() { }

        /// <summary>A new game process: empty scene, clock at zero, preferences under the game folder.</summary>
        public static Loader Start(string gameDirectory)
        {
            UnityEngine.Object.ResetAll();
            Time.unscaledTime = 0f; Time.unscaledDeltaTime = FrameSeconds; Time.frameCount = 0;
            Input.Pressed.Clear(); Graphics.Draws.Clear(); MelonLogger.Lines.Clear();
            Application.platform = RuntimePlatform.WindowsPlayer;
            UnityEngine.XR.XRSettings.enabled = false;
            UnityEngine.Android.Permission.Granted.Clear(); UnityEngine.Android.Permission.Requested.Clear();
            Microphone.Reset(); AudioListener.pause = false; AudioListener.volume = 1f;
            BoneLib.Player.RigManager = null; BoneLib.Hooking.Reset(); BoneLib.BoneMenu.UI.GUIMenu.Instance = null;
            Page.Reset(); Menu.Reset(); SceneManager.Reset();
            Il2CppSLZ.Marrow.Utilities.MarrowGame.xr = null;
            Il2CppSLZ.Marrow.Pool.AudioPool.Create(0);
            MelonPreferences.Reset(gameDirectory);
            return new Loader();
        }

        /// <summary>Creates the mod named by the assembly's MelonInfo and initializes it; BoneMenu comes up after.</summary>
        public MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo.");
            var games = assembly.GetCustomAttributes<MelonGameAttribute>().ToArray();
            if (games.Length > 0 && !games.Any(g => (g.Developer ?? GameDeveloper) == GameDeveloper && (g.Name ?? GameName) == GameName))
                throw new InvalidOperationException(info.Name + " is not made for " + GameName + ".");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            _mods.Add(mod);
            SceneManager.sceneLoaded += mod.OnSceneWasLoaded;
            mod.OnInitializeMelon();
            if (Page.Root is null) Page.CreateRoot();
            return mod;
        }

        /// <summary>One frame: the clock advances, then every mod's OnUpdate and OnLateUpdate run.</summary>
        public void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Graphics.Draws.Clear();
            foreach (var mod in _mods) mod.OnUpdate();
            foreach (var mod in _mods) mod.OnLateUpdate();
            Input.Pressed.Clear();
        }

        public void Run(float seconds)
        {
            for (int i = 0; i < (int)MathF.Ceiling(seconds / FrameSeconds); i++) Frame();
        }

        public void Quit()
        {
            foreach (var mod in _mods) mod.OnDeinitializeMelon();
            _mods.Clear();
        }
    }
}
