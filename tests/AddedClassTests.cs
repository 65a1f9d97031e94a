using GameHost;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Xunit;

namespace Echolocation.Tests;

/// <summary>The rules of the classes written for the missing ones.</summary>
public class AddedClassTests
{
    [Fact]
    public void The_startup_gate_waits_for_the_same_rig_to_stay_a_second()
    {
        var gate = new StartupGate();
        // The first call starts the wait at 10 s. At 10.9 s less than a second has passed. At 11
        // s, exactly one second later with the same arguments 1 and 2, the gate is ready.
        Assert.False(gate.Ready(10f, 1, 2));
        Assert.False(gate.Ready(10.9f, 1, 2));
        Assert.True(gate.Ready(11f, 1, 2));
        // A new rig id, a backwards clock or a bad clock restart the wait.
        Assert.False(gate.Ready(11.5f, 1, 3));
        // The id change at 11.5 s restarted the wait, so 12 s is half a second in and 12.5 s is
        // the full second.
        Assert.False(gate.Ready(12f, 1, 3));
        Assert.True(gate.Ready(12.5f, 1, 3));
        // Stepping the clock back to 5 s and then passing NaN both restart the wait, so 5.5 s is
        // not ready either.
        Assert.False(gate.Ready(5f, 1, 3));
        Assert.False(gate.Ready(float.NaN, 1, 3));
        Assert.False(gate.Ready(5.5f, 1, 3));
        gate.Reset();
        // After Reset, the first call is never ready, however late its time.
        Assert.False(gate.Ready(20f, 1, 3));
    }

    [Fact]
    public void Timed_history_gives_the_newest_first_and_forgets_the_oldest()
    {
        var history = new TimedHistory<int>(3);
        history.Add(1, 0f, 1f);
        history.Add(2, 0f, 4f);
        history.Add(3, 1f, 2f);
        // Neither this NaN-time entry nor the zero-span entry below is stored: indices 0 to 2 give
        // 4, 3 and 2, because capacity 3 pushed out value 1.
        history.Add(9, float.NaN, 1f);
        history.Add(9, 1f, 0f);
        history.Add(4, 2f, 2f);
        Assert.Equal(3, history.Count);
        Assert.True(history.TryGetNewest(0, 2.5f, out int newest, out float alpha));
        // Value 4 was added at 2 with a span of 2. At 2.5 a quarter of the span has passed, which
        // leaves an alpha of 0.75.
        Assert.Equal((4, .75f), (newest, alpha));
        Assert.True(history.TryGetNewest(1, 2.5f, out int middle, out _));
        Assert.True(history.TryGetNewest(2, 2.5f, out int oldest, out _));
        Assert.Equal((3, 2), (middle, oldest));
        // Entry 3 (time 1, span 2) ends at 3, so at 3 s it is gone. At 1.9 s the newest entry,
        // stamped 2, is not yet in range. Index 3 is past the three entries kept.
        Assert.False(history.TryGetNewest(1, 3f, out _, out _));
        Assert.False(history.TryGetNewest(0, 1.9f, out _, out _));
        Assert.False(history.TryGetNewest(3, 2.5f, out _, out _));
        history.Clear();
        Assert.False(history.TryGetNewest(0, 2.5f, out _, out _));
    }

    [Fact]
    public void A_tracer_tip_runs_to_the_hit_its_tail_follows_and_the_impact_fades()
    {
        // 40 m at 400 m/s is a 0.1 s trip.
        var halfway = TracerStyle.At(.05f, 40f, .6f);
        // Halfway through the 0.1 s trip the head is at the midpoint, the tail has not left and no
        // impact shows.
        Assert.Equal((.5f, 0f, 0f), (halfway.HeadEnd, halfway.TailStart, halfway.Impact));
        var arrived = TracerStyle.At(.1f, 40f, .6f);
        // On arrival the head is at the hit, the tail is halfway along and the impact is at full
        // strength.
        Assert.Equal((1f, .5f, 1f), (arrived.HeadEnd, arrived.TailStart, arrived.Impact));
        var late = TracerStyle.At(.35f, 40f, .6f);
        // By 0.35 s the tail has reached the hit and the impact has faded to half.
        Assert.Equal((1f, .5f), (late.TailStart, late.Impact));
        // At 0.3 s, half of the 0.6 s lifetime, alpha is 0.5.
        Assert.Equal(.5f, TracerStyle.At(.3f, 40f, .6f).Alpha, 4);
        // Far shots arrive within 40% of the lifetime.
        Assert.Equal(1f, TracerStyle.At(.25f, 3000f, .6f).HeadEnd);
        // At the end of the lifetime, or for a NaN time, every field is zero.
        Assert.Equal(default, TracerStyle.At(.6f, 40f, .6f));
        Assert.Equal(default, TracerStyle.At(float.NaN, 40f, .6f));
    }

    [Fact]
    public void Voice_response_reveals_from_casual_and_brightens_to_loud()
    {
        // A NaN casual setting falls back to 0.012, and settings are held between 0.005 and 0.8.
        Assert.Equal((.012f, .005f, .8f), (VoiceResponse.CasualThreshold(float.NaN), VoiceResponse.CasualThreshold(0f), VoiceResponse.CasualThreshold(2f)));
        // An infinite loud setting falls back to 0.06, and 3 is held at 1. A loud setting of 0.02,
        // which is below a casual one of 0.05, is raised to 0.055, just above it.
        Assert.Equal((.06f, 1f, .055f), (VoiceResponse.LoudThreshold(float.PositiveInfinity, .012f), VoiceResponse.LoudThreshold(3f, .012f), VoiceResponse.LoudThreshold(.02f, .05f)));
        // Strength is 0 below casual, 0.5 at casual and 1 at or above loud. The level 0.036 lies
        // halfway from 0.012 to 0.06, which gives 0.75.
        Assert.Equal((0f, .5f, .75f, 1f), (VoiceResponse.Strength(.011f, .012f, .06f), VoiceResponse.Strength(.012f, .012f, .06f),
            VoiceResponse.Strength(.036f, .012f, .06f), VoiceResponse.Strength(.5f, .012f, .06f)));
        // Loudness covers the same range but runs from 0 at casual to 1 at loud, with 0.5 at the
        // midpoint.
        Assert.Equal((0f, .5f, 1f), (VoiceResponse.Loudness(.012f, .012f, .06f), MathF.Round(VoiceResponse.Loudness(.036f, .012f, .06f), 4), VoiceResponse.Loudness(.07f, .012f, .06f)));
        Assert.Equal(0f, VoiceResponse.Strength(float.NaN, .012f, .06f));
    }

    [Fact]
    public void Voice_signals_are_zero_to_one_levels()
    {
        // A NaN level gives 0 and 4 is clamped to 1.
        Assert.Equal((0f, 1f, .3f), (VoiceSignal.FromFusion(float.NaN), VoiceSignal.FromFusion(4f), VoiceSignal.FromFusion(.3f)));
        Assert.Equal(.5f, VoiceSignal.Rms(new[] { .5f, -.5f, .5f, -.5f }));
        // The NaN and infinite samples count as zero: the root of (1+0+0+0)/4 is 0.5.
        Assert.Equal(.5f, VoiceSignal.Rms(new[] { 1f, float.NaN, float.PositiveInfinity, 0f }));
        Assert.Equal(0f, VoiceSignal.Rms(Span<float>.Empty));
    }

    [Fact]
    public void A_voice_level_holds_between_packets_then_falls()
    {
        var hold = new VoiceLevelHold();
        Assert.Equal(.08f, hold.Sample(1f, .08f));
        // With no new level 0.2 s after the packet, 0.08 is still held. By 1.375 s it has fallen
        // to half.
        Assert.Equal(.08f, hold.Sample(1.2f, 0f));
        Assert.Equal(.04f, hold.Sample(1.375f, 0f), 4);
        Assert.Equal(.05f, hold.Sample(1.4f, .05f));
        Assert.Equal(0f, hold.Sample(2f, 0f));
        hold.Sample(3f, .5f);
        // When the clock steps back from 3 to 2.9, the held 0.5 does not carry over, so the new
        // 0.01 is returned.
        Assert.Equal(.01f, hold.Sample(2.9f, .01f));
    }

    [Fact]
    public void Voice_meter_readings_compare_fresh_levels_on_one_scale()
    {
        Assert.True(VoiceMeterReading.IsFresh(1f, .8f, true, true));
        // A level 0.3 s old is stale, and so is one stamped after now. A level 0.2 s old is fresh,
        // but only when both flags are true.
        Assert.False(VoiceMeterReading.IsFresh(1.3f, 1f, true, true));
        Assert.False(VoiceMeterReading.IsFresh(1f, 1.1f, true, true));
        Assert.False(VoiceMeterReading.IsFresh(1f, 1f, false, true));
        Assert.False(VoiceMeterReading.IsFresh(1f, 1f, true, false));
        var talk = new VoiceMeterReading(.03f, .012f, .06f, true);
        Assert.Equal((true, true, false), (talk.Available, talk.Detected, talk.Loud));
        // All three levels are divided by 0.08, so 0.03, 0.012 and 0.06 become 0.375, 0.15 and
        // 0.75.
        Assert.Equal((.375f, .15f, .75f), (talk.Fill, talk.CasualMarker, talk.LoudMarker));
        Assert.True(new VoiceMeterReading(.5f, .012f, .06f, true) is { Loud: true, Fill: 1f });
        // An unavailable reading zeroes both its level and its fill, even for a loud input.
        Assert.True(new VoiceMeterReading(.5f, .012f, .06f, false) is { Available: false, Detected: false, Level: 0f, Fill: 0f });
    }

    [Fact]
    public void Voice_meter_placement_reads_the_microphone_when_needed_and_finds_the_headset()
    {
        // A mask of all layers gives 5, a mask with only bits 3 and 9 gives 3, and an empty mask
        // gives -1.
        Assert.Equal((5, 3, -1), (VoiceMeterPlacement.Layer(-1), VoiceMeterPlacement.Layer(1 << 3 | 1 << 9), VoiceMeterPlacement.Layer(0)));
        Assert.Equal((true, true, false), (VoiceMeterPlacement.Sample(false, true), VoiceMeterPlacement.Sample(true, false), VoiceMeterPlacement.Sample(false, false)));
        Assert.Equal((true, false, false), (VoiceMeterPlacement.EmitsEcho(true, false), VoiceMeterPlacement.EmitsEcho(true, true), VoiceMeterPlacement.EmitsEcho(false, false)));
        // The headset is found only for this pattern of flags. Each of the other three patterns
        // flips at least one of them.
        Assert.True(VoiceMeterPlacement.Headset(true, true, true, false));
        Assert.False(VoiceMeterPlacement.Headset(true, true, false, true));
        Assert.False(VoiceMeterPlacement.Headset(false, true, true, true));
        Assert.False(VoiceMeterPlacement.Headset(true, false, true, false));
    }

    /// <summary>
    /// Each call makes a fresh budget begun at the given time, so work spent in one assert never
    /// carries into the next.
    /// </summary>
    private static DetectionWorkBudget Budget(float now)
    {
        var work = new DetectionWorkBudget();
        work.BeginFrame(now, 1, 1f / 90f);
        return work;
    }

    [Fact]
    public void A_live_silhouette_is_rebaked_each_pose_interval_and_a_static_one_once()
    {
        var skinned = new SilhouettePoseState();
        var rigid = new SilhouettePoseState();
        Assert.True(skinned.TryBegin(0f, float.NaN, true, false, 1000, Budget(0f)));
        skinned.Complete(0f, float.NaN, true, 1, 1000, 1f / 90f);
        Assert.True(rigid.TryBegin(0f, float.NaN, false, false, 1000, Budget(0f)));
        rigid.Complete(0f, float.NaN, false, 1, 1000, 1f / 90f);
        // Medium quality poses every 1/15 s.
        Assert.False(skinned.TryBegin(.05f, float.NaN, true, false, 1000, Budget(.05f)));
        Assert.True(skinned.TryBegin(.07f, float.NaN, true, false, 1000, Budget(.07f)));
        // A static mesh is not baked again even 5 s later unless the fourth argument is true.
        Assert.False(rigid.TryBegin(5f, float.NaN, false, false, 1000, Budget(5f)));
        Assert.True(rigid.TryBegin(5f, float.NaN, false, true, 1000, Budget(5f)));
        // Baking starts only through the work budget.
        var spent = Budget(9f);
        // After TryStart(10) on the same budget, the bake is refused even though its pose is due.
        spent.TryStart(10);
        Assert.False(skinned.TryBegin(9f, float.NaN, true, false, 1000, spent));
    }

    [Fact]
    public void A_scanned_silhouette_is_baked_once_per_newer_scan_then_committed()
    {
        var pose = new SilhouettePoseState();
        Assert.True(pose.NewScan(2f));
        // Committing is refused until a bake for that scan has completed.
        Assert.False(pose.CanCommitScan(2f, true));
        Assert.True(pose.TryBegin(2f, 2f, true, false, 1000, Budget(2f)));
        pose.Complete(2f, 2f, true, 1, 1000, 1f / 90f);
        Assert.True(pose.CanCommitScan(2f, true));
        pose.CommitScan(2f, true);
        // Once scan 2 is committed, scan 2 is no longer new and is not baked again. An older scan
        // or a NaN scan time never counts as new.
        Assert.False(pose.NewScan(2f));
        Assert.False(pose.TryBegin(3f, 2f, true, false, 1000, Budget(3f)));
        Assert.False(pose.NewScan(1f));
        Assert.False(pose.NewScan(float.NaN));
        // A newer scan needs a new bake before it commits; a static mesh reuses its snapshot.
        Assert.False(pose.CanCommitScan(4f, true));
        Assert.True(pose.CanCommitScan(4f, false));
        Assert.True(pose.TryBegin(4f, 4f, true, false, 1000, Budget(4f)));
    }

    [Fact]
    public void Voice_playback_scope_scales_voices_and_gives_their_volume_back()
    {
        Loader.Start(Path.GetTempPath());
        var near = new GameObject("Near").AddComponent<AudioSource>();
        var far = new GameObject("Far").AddComponent<AudioSource>();
        near.volume = far.volume = .8f;
        var scope = new VoicePlaybackScope();
        scope.Begin();
        // The gain scales the voice's volume: 0.8 times 0.5 is 0.4.
        Assert.Equal(.4f, scope.Apply(near, .5f));
        scope.Apply(far, 0f);
        scope.End();
        // Gains apply to the voice's own volume, not to the scaled one.
        scope.Begin();
        // Gain 1 gives back the own 0.8, not 0.4 from the last scope.
        Assert.Equal(.8f, scope.Apply(near, 1f));
        scope.Keep(far);
        scope.End();
        // Keep carries the previous scaled volume of 0 through this scope unchanged.
        Assert.Equal(0f, far.volume);
        // A volume the game set meanwhile becomes the voice's own.
        near.volume = .6f;
        scope.Begin();
        Assert.Equal(.3f, scope.Apply(near, .5f), 4);
        scope.End();
        // The near voice was applied in this scope and stays at 0.3. The far voice was neither
        // applied nor kept, so End gives back its own 0.8.
        Assert.Equal((.3f, .8f), (MathF.Round(near.volume, 4), far.volume));
        scope.Begin();
        scope.End();
        // A scope that touches no voice gives near its own 0.6 back.
        Assert.Equal(.6f, near.volume, 4);
        scope.Apply(near, 0f);
        UnityEngine.Object.Destroy(far);
        scope.Reset();
        // Reset gives back the own volume even after an Apply outside a scope and with the far
        // voice destroyed.
        Assert.Equal(.6f, near.volume, 4);
    }

    [Fact]
    public void An_emitter_surface_owns_only_its_live_colliders()
    {
        Loader.Start(Path.GetTempPath());
        var own = World.Box("Own", Vector3.zero, Vector3.one).GetComponent<Collider>();
        var other = World.Box("Other", Vector3.one * 3f, Vector3.one).GetComponent<Collider>();
        var surface = new SoundEmitterSurface(new[] { own }, null);
        Assert.True(surface.IsOwnCollider(own) && !surface.IsOwnCollider(other) && !surface.IsOwnCollider(null));
        UnityEngine.Object.Destroy(own.gameObject);
        // Destroying the collider's object makes the surface stop claiming it.
        Assert.False(surface.IsOwnCollider(own));
    }

    [Fact]
    public void Line_of_sight_needs_the_nearest_hit_past_the_own_rig_to_be_the_target()
    {
        Loader.Start(Path.GetTempPath());
        var local = World.SpawnRig("Player", Vector3.zero, true);
        var remote = World.SpawnRig("Remote", new Vector3(0f, 0f, 4f), false);
        var rays = new VisibilityRaycaster();
        var eye = local.Head.position;
        Vector3 head = remote.Head.position, chest = head - Vector3.up * .3f;
        Assert.True(rays.CanSee(eye, local.Manager.transform, remote.Manager.transform, head, chest));
        // A low wall hides the chest but not the head; a full wall hides both.
        var wall = World.Box("Low Wall", new Vector3(0f, .7f, 2f), new Vector3(2f, 1.4f, .2f));
        // The ray to the head still reaches the target, so the rig counts as seen.
        Assert.True(rays.CanSee(eye, local.Manager.transform, remote.Manager.transform, head, chest));
        wall.transform.localScale = new Vector3(1f, 3f, 1f);
        Assert.False(rays.CanSee(eye, local.Manager.transform, remote.Manager.transform, head, chest));
        UnityEngine.Object.Destroy(wall);
        // Sixteen or more hits fill the buffer: not seen.
        for (int i = 0; i < 16; i++) World.Box("Glass", new Vector3(0f, 1.5f, 1f + i * .1f), new Vector3(2f, 2f, .02f)).GetComponent<Collider>().isTrigger = i > 15;
        Assert.False(rays.CanSee(eye, local.Manager.transform, remote.Manager.transform, head, chest));
    }

    [Fact]
    public void Pooled_playbacks_are_handed_on_once_when_they_start()
    {
        Loader.Start(Path.GetTempPath());
        var clip = World.Tone("Hit", 300f, .5f, .5f);
        AudioPool.Create(2);
        AudioPool.Play(clip, Vector3.zero);
        var started = new List<AudioSource>();
        var monitor = new WorldAudioMonitor(started.Add, _ => { });
        // Already playing when first seen: not a start.
        monitor.Tick(0f);
        // The first playback was already running at the first tick, so it is not counted as a
        // start.
        Assert.Empty(started);
        var second = AudioPool.Play(clip, Vector3.one);
        monitor.Tick(.1f);
        monitor.Tick(.2f);
        // The second playback counts once, even though it is still playing at both ticks.
        Assert.Equal(new[] { second._ap.source }, started);
        // The same player reused for a new sound is a new start.
        Time.unscaledTime = 1f;
        // With a pool of two, these two plays reuse both players. Each reuse counts as a start, so
        // the third play is the third start.
        AudioPool.Play(clip, Vector3.one);
        var third = AudioPool.Play(clip, Vector3.one);
        monitor.Tick(1f);
        Assert.Equal(3, started.Count);
        Assert.Same(third._ap.source, started[2]);
        // A player made after the last discovery is found by the next one, a second later.
        var late = new GameObject("Late").AddComponent<AudioPlayer>();
        late.gameObject.AddComponent<AudioSource>();
        // The tick at 1.5 s comes before the next discovery. The tick at 2.1 s is past it, so all
        // three players are watched.
        monitor.Tick(1.5f);
        monitor.Tick(2.1f);
        Assert.Contains("watching 3 pooled players", monitor.Status);
    }
}
