using System.Reflection;
using GameHost;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace Echolocation.Tests;

/// <summary>Footsteps and landings, movement reveal, world sound firing, and the shared pulse queue.</summary>
public class SoundInputTests
{
    private static Settings Start(out PlayerRig rig)
    {
        Loader.Start(Path.Combine(Path.GetTempPath(), "echolocation-tests", Guid.NewGuid().ToString("N")));
        World.Room(12f, 4f, 12f);
        rig = World.SpawnRig("Player", Vector3.zero, true);
        return new Settings();
    }

    [Fact]
    public void Footsteps_count_walking_but_not_teleports_platforms_or_short_hops()
    {
        var settings = Start(out var rig);
        var steps = new List<EchoEvent>();
        var input = new LocomotionInput(settings);
        var root = rig.Manager.transform;
        float now = 0f;
        void Run(Vector3 velocity, float seconds, Transform platform = null)
        {
            for (float t = 0; t < seconds; t += .05f, now += .05f)
            {
                (platform ?? root).position += velocity * .05f;
                input.Tick(now, rig.Head, root, steps.Add);
            }
        }
        Run(Vector3.forward * 1.5f, 1f);
        Assert.Equal(2, steps.Count);
        Assert.All(steps, s => Assert.Equal((EchoKind.Footstep, 0f), (s.Kind, MathF.Round(s.Origin.y, 1))));
        // A 5 m jump is a teleport; standing still loses the partial stride.
        Run(Vector3.forward * 100f, .05f);
        Run(Vector3.zero, 2f);
        Run(Vector3.forward * 1.5f, .4f);
        Assert.Equal(2, steps.Count);
        // Riding a moving floor is not walking.
        var lift = World.Box("Lift", new Vector3(0f, .05f, 4f), new Vector3(2f, .1f, 2f));
        root.position = new Vector3(0f, .1f, 4f);
        root.SetParent(lift.transform, true);
        Run(Vector3.right * 1.5f, 2f, lift.transform);
        Assert.Equal(2, steps.Count);
        root.SetParent(null, true);
        // A short hop is no landing.
        rig.Physics.footSupported = 0f;
        Run(Vector3.up * 2f, .1f);
        rig.Physics.footSupported = 1f;
        Run(Vector3.down * 2f, .1f);
        Assert.Equal(2, steps.Count);
        rig.Physics.footSupported = 0f;
        Run(Vector3.up * 2f, .3f);
        Run(Vector3.down * 3f, .2f);
        rig.Physics.footSupported = 1f;
        Run(Vector3.zero, .1f);
        Assert.Equal(3, steps.Count);
        Assert.True(steps[2].Strength > .4f);
    }

    [Fact]
    public void Movement_reveal_needs_a_sustained_fast_pace()
    {
        var motion = new MovementReveal();
        var steps = new MovementStepGate();
        int fired = 0, stepped = 0;
        for (int i = 0; i <= 5; i++)
        {
            fired += motion.Tick(i * .05f, i * .2f, 1f, 0f, 3.2f) ? 1 : 0;
            stepped += steps.Tick(i * .05f, i * .2f, 1f, 0f) ? 1 : 0;
        }
        // 4 m/s must hold for 0.25 s, five samples; a step needs 0.55 m and 0.18 s.
        Assert.Equal(1, fired);
        Assert.Equal(1, stepped);
        // A 4 m jump is a teleport: the dwell starts again.
        Assert.False(motion.Tick(.3f, 5f, 1f, 0f, 3.2f));
        Assert.False(motion.Tick(.35f, 5.2f, 1f, 0f, 3.2f));
        Assert.False(steps.Tick(.4f, 10f, 1f, 0f));
        // Walking at 1.4 m/s sampled at 240 Hz moves under 15 mm a sample, yet steps still fire.
        steps = new MovementStepGate();
        for (int i = 0; i <= 240; i++) stepped += steps.Tick(i / 240f, i * 1.4f / 240f, 1f, 0f) ? 1 : 0;
        Assert.Equal(3, stepped);
    }

    private static (WorldSoundInput Input, AudioSource Source, List<EchoEvent> Heard) WorldSound(Settings settings)
    {
        var source = new GameObject("Radio").AddComponent<AudioSource>();
        source.transform.position = new Vector3(0f, 1.6f, 4f);
        source.spatialBlend = 1f;
        source.clip = World.Tone("Music", 440f, 30f, .8f);
        source.Play();
        return (new WorldSoundInput(settings, _ => { }), source, new List<EchoEvent>());
    }

    [Fact]
    public void World_sounds_fire_once_and_re_arm_only_after_falling_quiet()
    {
        var settings = Start(out var rig);
        var (input, source, heard) = WorldSound(settings);
        var head = rig.Head.position;
        float now = 0f;
        void Listen(float seconds) { for (float t = 0; t < seconds; t += .05f, now += .05f) { Time.unscaledTime = now; input.Tick(now, head, heard.Add); } }
        Listen(.1f);
        Assert.Single(heard);
        Assert.Equal(EchoKind.World, heard[0].Kind);
        // A steady loud sound does not fire again, even after its cooldown.
        Listen(2f);
        Assert.Single(heard);
        // Quieter than 55% of the threshold re-arms it.
        source.volume = .02f;
        Listen(.2f);
        source.volume = 1f;
        Listen(.1f);
        Assert.Equal(2, heard.Count);
        // Out of hearing range, looping without the option, or flat 2D: not heard.
        foreach (Action change in new Action[] { () => settings.WorldRange = 3f, () => source.loop = true, () => source.spatialBlend = 0f })
        {
            source.volume = .02f; Listen(.2f); source.volume = 1f;
            settings.WorldRange = 3000f; source.loop = false; source.spatialBlend = 1f;
            change();
            Listen(1f);
        }
        Assert.Equal(2, heard.Count);
    }

    [Fact]
    public void A_started_playback_is_heard_at_once_from_where_it_was_registered()
    {
        var settings = Start(out var rig);
        var (input, source, heard) = WorldSound(settings);
        input.Tick(0f, rig.Head.position, heard.Add);
        heard.Clear();
        source.volume = .02f;
        input.Tick(.05f, rig.Head.position, heard.Add);
        source.volume = 1f;
        var surface = new SoundEmitterSurface(new[] { World.Box("Speaker", new Vector3(0, 1, 3), Vector3.one * .3f).GetComponent<Collider>() }, new Vector3(0f, 1f, 3f));
        Time.unscaledTime = .06f;
        input.RegisterPlayingSource(source, surface);
        // The first read of a started source comes 15 ms after it started.
        input.Tick(.08f, rig.Head.position, heard.Add);
        var echo = Assert.Single(heard);
        Assert.Equal((new Vector3(0f, 1f, 3f), surface), (echo.Origin, echo.SurfaceEmission));
    }

    private static void Emit(MelonMod mod, EchoEvent echo) =>
        typeof(EcholocationMod).GetMethod("Emit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mod, new object[] { echo });

    [Fact]
    public void The_pulse_queue_keeps_one_event_a_source_and_takes_them_in_turn()
    {
        using var game = new Session();
        var mod = game.Mod;
        float Now() => Time.unscaledTime;
        var at = new Vector3(0f, 1.6f, 0f);
        // A louder footstep replaces the held one; microphone and footstep pulses then alternate.
        Emit(mod, new EchoEvent(at, .3f, EchoKind.Footstep, Now()));
        Emit(mod, new EchoEvent(at, .9f, EchoKind.Footstep, Now()));
        Emit(mod, new EchoEvent(at, .5f, EchoKind.Microphone, Now()));
        game.Loader.Frame();
        int first = game.Count("footsteps") + game.Count("microphone");
        game.Loader.Run(.2f);
        Assert.Equal((1, 1, 1), (first, game.Count("footsteps"), game.Count("microphone")));
        // A held event older than its deadline is dropped; bad events are never held.
        Emit(mod, new EchoEvent(at, 1f, EchoKind.World, Now() - 1f));
        Emit(mod, new EchoEvent(at, 1f, EchoKind.Voice, float.NaN));
        Emit(mod, new EchoEvent(new Vector3(float.NaN, 0f, 0f), 1f, EchoKind.Voice, Now()));
        Emit(mod, new EchoEvent(at, 1f, EchoKind.Ambient, Now()));
        game.Loader.Run(.3f);
        Assert.Equal((0, 0), (game.Count("world"), game.Count("voice")));
        // A manual pulse inside the shared pulse gap is dropped, not queued.
        Emit(mod, new EchoEvent(at, 1f, EchoKind.Manual, Now()));
        Emit(mod, new EchoEvent(at, 1f, EchoKind.Manual, Now() + .05f));
        game.Loader.Run(.3f);
        Assert.Equal(1, game.Count("manual"));
    }
}
