using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using GameHost;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Echolocation.Tests;

/// <summary>
/// One game process: a 12 x 4 x 12 m room with a crate, the local rig at the origin looking
/// north, and the mod loaded through its MelonInfo; by default run until its startup gate passed.
/// </summary>
internal sealed class Session : IDisposable
{
    public readonly string Folder;
    public readonly Loader Loader;
    public readonly PlayerRig Rig;
    public readonly GameObject Crate;
    public readonly MelonMod Mod;

    public Session(bool ready = true, string folder = null, Action beforeLoad = null)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "echolocation-tests", Guid.NewGuid().ToString("N"));
        Loader = Loader.Start(Folder);
        NoFusionSession();
        beforeLoad?.Invoke();
        World.Room(12f, 4f, 12f);
        Crate = World.Prop("Crate", new Vector3(1.5f, .4f, 2f), Vector3.one * .8f);
        AudioPool.Create(8);
        Rig = World.SpawnRig("Player", Vector3.zero, true);
        Mod = Loader.Load(typeof(EcholocationMod).Assembly);
        if (ready) Loader.Run(1.2f);
    }

    private static void NoFusionSession()
    {
        LabFusion.Network.NetworkInfo.HasServer = false;
        LabFusion.Voice.VoiceInfo.VoiceManager = null;
        LabFusion.Voice.VoiceSourceManager.ActiveVoices.Clear();
        LabFusion.Entities.NetworkPlayer.Players.Clear();
    }

    /// <summary>Joins a Fusion server with voice chat, and adds a remote player standing here.</summary>
    public PlayerRig Remote(Vector3 position, byte id)
    {
        LabFusion.Network.NetworkInfo.HasServer = true;
        LabFusion.Voice.VoiceInfo.VoiceManager = new object();
        var rig = World.SpawnRig("Remote " + id, position, false);
        LabFusion.Entities.NetworkPlayer.Players.Add(new LabFusion.Entities.NetworkPlayer
        {
            PlayerID = new LabFusion.Player.PlayerID { SmallID = id },
            RigRefs = new LabFusion.Entities.RigRefs { RigManager = rig.Manager, Head = rig.Head }
        });
        return rig;
    }

    public T Element<T>(string name) where T : Element =>
        Page.Root.Find<T>(name) ?? throw new InvalidOperationException("No menu element " + name);

    public void Press(string name) => Element<FunctionElement>(name).Press();
    public void Set(string name, bool value) => Element<BoolElement>(name).Change(value);
    public void Set(string name, float value) => Element<FloatElement>(name).Change(value);
    public void Set(string name, int value) => Element<IntElement>(name).Change(value);
    public void Set(string name, Enum value) => Element<EnumElement>(name).Change(value);

    /// <summary>Switches mode through the menu and waits for the startup gate to pass again.</summary>
    public void Mode(ScanMode mode)
    {
        Set("Mode", mode);
        Loader.Run(1.2f);
    }

    /// <summary>Runs frames while the player speaks into the microphone at this amplitude.</summary>
    public void Speak(float amplitude, float seconds)
    {
        const int rate = 48000, perFrame = (int)(rate * Loader.FrameSeconds);
        for (int frame = 0; frame < seconds / Loader.FrameSeconds; frame++)
        {
            Microphone.Feed(Enumerable.Range(0, perFrame).Select(i => amplitude * MathF.Sin(i * .3f)).ToArray());
            Loader.Frame();
        }
    }

    /// <summary>Moves the rig root by this offset, evenly over the time.</summary>
    public void Move(Vector3 offset, float seconds)
    {
        int frames = (int)MathF.Ceiling(seconds / Loader.FrameSeconds);
        for (int i = 0; i < frames; i++)
        {
            Rig.Manager.transform.position += offset / frames;
            Loader.Frame();
        }
    }

    public int Count(string kind) => int.Parse(Diagnostic(kind + @"=(\d+)"));

    /// <summary>Runs frames until the condition holds after one, for at most this long.</summary>
    public bool Until(Func<bool> condition, float seconds)
    {
        for (float waited = 0; waited < seconds; waited += Loader.FrameSeconds)
        {
            Loader.Frame();
            if (condition()) return true;
        }
        return false;
    }

    public void Key(KeyCode key)
    {
        Input.Pressed.Add(key);
        Loader.Frame();
    }

    /// <summary>The live dot count from the menu's Print Input Levels.</summary>
    public int Dots() => int.Parse(Diagnostic(@"dots=(\d+)"));

    /// <summary>The first group of the pattern in the lines that Print Input Levels logs.</summary>
    public string Diagnostic(string pattern)
    {
        int from = MelonLogger.Lines.Count;
        Press("Print Input Levels");
        return MelonLogger.Lines.Skip(from).Select(l => Regex.Match(l, pattern)).First(m => m.Success).Groups[1].Value;
    }

    /// <summary>This frame's draws of the surface dot mesh.</summary>
    public IEnumerable<Graphics.Draw> DotDraws => Graphics.Draws.Where(d => d.Mesh.name == "Echolocation.SurfaceReturns");

    /// <summary>Drawn dot centres: each textured dot is four corners.</summary>
    public List<(Vector3 Position, Color Color)> DrawnDots()
    {
        var dots = new List<(Vector3, Color)>();
        foreach (var draw in DotDraws)
            for (int i = 0; i + 3 < draw.Vertices; i += 4)
                dots.Add(((draw.Mesh.vertices[i] + draw.Mesh.vertices[i + 2]) * .5f, draw.Mesh.colors[i]));
        return dots;
    }

    /// <summary>The clips the mod's own feedback voice has played.</summary>
    public IEnumerable<string> Played => UnityEngine.Object.Live.OfType<AudioSource>()
        .Where(s => s.name == "Echolocation.PulseAudio").SelectMany(s => s.OneShots).Select(s => s.Clip.name);

    /// <summary>Holds the button for one frame, then lets go for a few.</summary>
    public void Tap(Action<bool> button)
    {
        button(true);
        Loader.Frame();
        button(false);
        Loader.Run(.05f);
    }

    public string Saved() => File.ReadAllText(MelonPreferences.FilePath);
    public IEnumerable<string> Log => MelonLogger.Lines;

    public void Dispose() => Loader.Quit();
}
