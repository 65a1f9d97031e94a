using UnityEngine;
using Xunit;

namespace Echolocation.Tests;

/// <summary>The pulse gate, the controller shortcuts and the double clap.</summary>
public class GestureTests
{
    [Fact]
    public void The_pulse_gate_fires_at_its_threshold_and_waits_out_its_cooldown()
    {
        var gate = new PulseGate();
        Assert.False(gate.TryFire(0f, .019f, .02f, .3f));
        Assert.True(gate.TryFire(0f, .02f, .02f, .3f));
        Assert.False(gate.TryFire(.29f, 1f, .02f, .3f));
        Assert.True(gate.TryFire(.3f, 1f, .02f, .3f));
        // The cooldown never drops below 50 ms.
        Assert.False(gate.TryFire(.34f, 1f, .02f, 0f));
        Assert.True(gate.TryFire(.36f, 1f, .02f, 0f));
        // A clock that runs backwards clears the cooldown.
        Assert.True(gate.TryFire(.1f, 1f, .02f, .3f));
        Assert.False(gate.TryFire(float.NaN, 1f, .02f, .3f));
        Assert.False(gate.TryFire(5f, 1f, 0f, .3f));
    }

    private static bool Tap(PulseShortcutInput input, float now, PulseShortcut mode = PulseShortcut.DoubleTapX)
    {
        bool fired = input.Tick(now, mode, true, true, false, false, false, true);
        input.Tick(now + .02f, mode, true, false, false, false, false, false);
        return fired;
    }

    [Fact]
    public void A_double_tap_fires_on_two_presses_inside_its_window()
    {
        var input = new PulseShortcutInput();
        input.Tick(0f, PulseShortcut.DoubleTapX, true, false, false, false, false);
        Assert.False(Tap(input, 1f));
        Assert.True(Tap(input, 1.3f));
        // Too slow: the second press becomes a new first tap.
        Assert.False(Tap(input, 3f));
        Assert.False(Tap(input, 3.5f));
        Assert.True(Tap(input, 3.8f));
        // The right grip counts in the LiDAR binding.
        input.Tick(5f, PulseShortcut.DoubleRightGrip, true, false, false, false, false);
        Assert.False(Tap(input, 5.1f, PulseShortcut.DoubleRightGrip));
        Assert.True(Tap(input, 5.3f, PulseShortcut.DoubleRightGrip));
    }

    [Fact]
    public void A_press_held_through_a_reset_or_mode_change_must_be_released_first()
    {
        var input = new PulseShortcutInput();
        input.Tick(0f, PulseShortcut.DoubleTapX, true, true, false, false, false);
        Assert.False(input.Tick(.1f, PulseShortcut.DoubleTapX, true, false, false, false, false));
        Assert.False(Tap(input, .2f));
        input.Tick(.3f, PulseShortcut.DoubleTapX, false, true, false, false, false);
        Assert.False(Tap(input, .35f));
        Assert.False(Tap(input, .5f));
    }

    [Fact]
    public void The_chord_fires_once_until_every_button_is_released()
    {
        var input = new PulseShortcutInput();
        const PulseShortcut chord = PulseShortcut.BothTriggersPlusXY;
        input.Tick(0f, chord, true, false, false, false, false);
        Assert.False(input.Tick(.1f, chord, true, true, true, true, false));
        Assert.True(input.Tick(.2f, chord, true, true, true, true, true));
        Assert.False(input.Tick(.3f, chord, true, true, true, true, false));
        Assert.False(input.Tick(.4f, chord, true, true, true, true, true));
        input.Tick(.5f, chord, true, false, false, false, false);
        input.Tick(.6f, chord, true, false, false, false, false);
        Assert.True(input.Tick(.7f, chord, true, true, true, true, true));
    }

    private static readonly Vector3 Left = new(-.25f, 1.2f, .3f), Right = new(.25f, 1.2f, .3f), Centre = new(0f, 1.2f, .3f);

    /// <summary>Hands together or apart for a few 50 ms samples; true when a pulse fired.</summary>
    private static bool Hands(DoubleClapGesture clap, ref float now, bool together, int samples = 3)
    {
        bool fired = false;
        for (int i = 0; i < samples; i++, now += .05f)
            fired |= clap.Tick(now, together ? Centre - Vector3.right * .05f : Left, together ? Centre + Vector3.right * .05f : Right, true);
        return fired;
    }

    [Fact]
    public void A_double_clap_needs_two_closing_contacts_spaced_in_time()
    {
        var clap = new DoubleClapGesture();
        float now = 0f;
        Hands(clap, ref now, false);
        Assert.False(clap.Tick(now, Centre, Centre, true));
        Assert.True(clap.ContactDetected);
        now += .05f;
        Hands(clap, ref now, false, 1);
        // Back together after 0.1 s: sooner than 0.12 s, the first clap stays pending.
        Assert.False(Hands(clap, ref now, true, 1));
        Hands(clap, ref now, false, 2);
        Assert.True(Hands(clap, ref now, true, 1));
        // During the 0.6 s cooldown claps are ignored and the hands must part again.
        Hands(clap, ref now, false, 2);
        Assert.False(Hands(clap, ref now, true, 1));
        Hands(clap, ref now, false, 2);
        Assert.False(Hands(clap, ref now, true, 1));
        now += 2f;
        Hands(clap, ref now, false, 1);
        Assert.False(Hands(clap, ref now, true, 1));
        // A first clap older than 1.5 s has expired.
        now += 1.6f;
        Hands(clap, ref now, false, 1);
        Assert.False(Hands(clap, ref now, true, 1));
    }

    [Fact]
    public void Hands_must_part_past_the_contact_range_before_another_clap_counts()
    {
        var clap = new DoubleClapGesture();
        float now = 0f;
        Hands(clap, ref now, false);
        Hands(clap, ref now, true, 1);
        // 0.35 m apart is outside the 0.3 m contact but inside its 0.1 m margin: not re-armed.
        for (int i = 0; i < 3; i++, now += .05f) clap.Tick(now, Centre - Vector3.right * .175f, Centre + Vector3.right * .175f, true);
        Assert.False(Hands(clap, ref now, true, 1));
        Hands(clap, ref now, false, 1);
        Assert.True(Hands(clap, ref now, true, 1));
    }

    [Fact]
    public void A_hand_jump_or_a_sampling_gap_restarts_clap_tracking()
    {
        var clap = new DoubleClapGesture();
        float now = 0f;
        Hands(clap, ref now, false);
        Hands(clap, ref now, true, 1);
        Hands(clap, ref now, false, 1);
        // A 0.4 s gap restarts tracking with the hands together, so they must part first.
        now += .4f;
        Assert.False(Hands(clap, ref now, true, 2));
        Hands(clap, ref now, false, 1);
        Assert.False(Hands(clap, ref now, true, 1));
        Hands(clap, ref now, false, 1);
        // Teleported hands do not count as a clap.
        Assert.False(clap.Tick(now, Centre + Vector3.up * 5f, Centre + Vector3.up * 5f, true));
        Assert.False(clap.ContactDetected);
    }
}
