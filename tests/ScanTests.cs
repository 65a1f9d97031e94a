/*
 * Unit tests for the mod's standalone scan helpers. They cover the coverage gate that lets players
 * through near live dots, dot directions, colours and shapes, the moving Radar rings with their
 * fades and target policy, and the timed reveal windows for players. Each test builds its own
 * objects and calls static helpers directly, so no state is shared between tests and they can run
 * in any order.
 */
using Xunit;

namespace Echolocation.Tests;

/// <summary>Scan coverage, scan directions and colours, the Radar rings, fades and policy, and reveals.</summary>
public class ScanTests
{
    [Fact]
    public void Coverage_lets_players_through_only_near_live_dots()
    {
        // One coverage object is reused throughout, so later Begin and Gain calls see the cell
        // added here.
        var coverage = new ScanCoverage();
        // Begin returns true at the start and again at the end, when time goes back to -1, but
        // false 0.1 s later with the same listener.
        Assert.True(coverage.Begin(0f, 0f, 1.6f, 0f, 30f));
        Assert.False(coverage.Begin(.1f, 0f, 1.6f, 0f, 30f));
        // Only the finite point at 10 m produces a cell; the NaN point and the one 100 m out add
        // none.
        coverage.Add(10f, 0f, 0f);
        coverage.Add(float.NaN, 0f, 0f);
        coverage.Add(100f, 0f, 0f);
        // A count of one also means the NaN and far points did not share or split the cell.
        Assert.Equal(1, coverage.CellCount);
        // A chest 1.3 m above the dot is inside the 3 m margin; 5 m away is not.
        Assert.Equal(1f, coverage.Gain(.1f, 10f, 1.3f, 0f, 0f, 1.6f, 0f, 30f, 3f));
        // The fourth argument moves the chest 5 m sideways from the dot, well past the 3 m margin.
        Assert.Equal(0f, coverage.Gain(.1f, 10f, 1.3f, 5f, 0f, 1.6f, 0f, 30f, 3f));
        // The last metre of the margin fades: 2.5 m away is half way, smoothed.
        Assert.Equal(.5f, coverage.Gain(.1f, 10f, 2.5f, 0f, 0f, 1.6f, 0f, 30f, 3f), 3);
        // Close to the listener needs no dots; the last metre before the range fades out.
        Assert.Equal(1f, coverage.Gain(.1f, 0f, 1.6f, 1.5f, 0f, 1.6f, 0f, 30f, 3f));
        // The range argument drops to 10.5, so a target at 10 m sits half way through the last
        // metre (9.5 to 10.5) and gets about 0.5.
        Assert.Equal(.5f, coverage.Gain(.1f, 10f, 1.3f, 0f, 0f, 1.6f, 0f, 10.5f, 3f), 2);
        // Coverage older than 0.4 s no longer counts.
        Assert.Equal(0f, coverage.Gain(.5f, 10f, 1.3f, 0f, 0f, 1.6f, 0f, 30f, 3f));
        // Begin with an earlier time than the last call returns true again.
        Assert.True(coverage.Begin(-1f, 0f, 0f, 0f, 30f));
    }

    [Fact]
    public void Scan_directions_cover_their_field()
    {
        // 400 sonar directions are turned into yaw with Atan2; a minimum below -3 rad and a
        // maximum above 3 rad show they reach nearly all of ±π.
        var yaws = Enumerable.Range(0, 400).Select(i => ScanStyle.SonarDirection(i, 400)).Select(d => MathF.Atan2(d.x, d.z)).ToList();
        Assert.True(yaws.Min() < -3f && yaws.Max() > 3f);
        // A level LiDAR sweep turned to face +x stays within 55 degrees of it.
        Assert.All(Enumerable.Range(0, 300).Select(i => ScanStyle.LevelLidarDirection(i, 300, 1f, 0f)),
            d => Assert.True(d.x > MathF.Abs(d.z) / MathF.Tan(56f * MathF.PI / 180f), d.ToString()));
        // A NaN heading falls back to (0, 1), straight ahead; (3, 4) is normalised to (0.6, 0.8).
        Assert.Equal((0f, 1f), ScanStyle.LevelHeading(0f, 0f, float.NaN, 0f));
        Assert.Equal((0.6f, 0.8f), ScanStyle.LevelHeading(0f, 0f, 3f, 4f));
        // Worked counts of 10: a negative time gives 0, 1 of 2 gives 5, and 9 of 2 is capped at
        // 10.
        Assert.Equal((0, 5, 10), (ScanStyle.AvailableSamples(-1f, 2f, 10), ScanStyle.AvailableSamples(1f, 2f, 10), ScanStyle.AvailableSamples(9f, 2f, 10)));
    }

    /// <summary>
    /// Rounds to four places so computed colours compare equal to literals.
    /// </summary>
    private static (float, float, float) Round((float r, float g, float b) c) => (MathF.Round(c.r, 4), MathF.Round(c.g, 4), MathF.Round(c.b, 4));

    [Fact]
    public void Dot_colours_follow_distance_unless_a_solid_colour_or_sonar_contrast_is_chosen()
    {
        // The distance ramp runs white at 0, green at 0.5 and red at 1; NaN takes the far, red
        // end.
        Assert.Equal((1f, 1f, 1f), ScanStyle.DistanceColor(0f));
        Assert.Equal(Round((1f, .12f, .08f)), Round(ScanStyle.DistanceColor(1f)));
        Assert.Equal(Round((1f, .12f, .08f)), Round(ScanStyle.DistanceColor(float.NaN)));
        Assert.Equal(Round((.12f, 1f, .2f)), Round(ScanStyle.DistanceColor(.5f)));
        Assert.Equal((1f, .12f, .08f), ScanStyle.Color(ScanMode.LiDAR, ScanColor.Red, ScanColor.Blue, true, true, 0f));
        // With the same colour choices, the two flags in Sonar pick blue, a deeper red or green.
        Assert.Equal((.12f, .35f, 1f), ScanStyle.Color(ScanMode.Sonar, ScanColor.Red, ScanColor.Blue, false, true, 0f));
        Assert.Equal((1f, .08f, .05f), ScanStyle.Color(ScanMode.Sonar, ScanColor.Red, ScanColor.Blue, true, true, 0f));
        Assert.Equal((.08f, 1f, .18f), ScanStyle.Color(ScanMode.Sonar, ScanColor.Red, ScanColor.Blue, true, false, 0f));
        // EchoLocation ignores both chosen colours and uses the distance ramp of its last
        // argument.
        Assert.Equal(ScanStyle.DistanceColor(.5f), ScanStyle.Color(ScanMode.EchoLocation, ScanColor.Red, ScanColor.Blue, false, false, .5f));
        // An undefined enum value falls back to Distance.
        Assert.Equal(ScanColor.Distance, ScanStyle.ValidColor((ScanColor)12));
    }

    [Fact]
    public void Dot_shapes_have_their_own_outlines()
    {
        // Boundary point 0 is (1, 0) for a circle and the apex (0, 1) for a triangle; square point
        // 3 is the corner (1, -1).
        Assert.Equal((1f, 0f), DotShapes.Boundary(0, DotShape.Circle));
        Assert.Equal((0f, 1f), DotShapes.Boundary(0, DotShape.Triangle));
        Assert.Equal((1f, -1f), DotShapes.Boundary(3, DotShape.Square));
        Assert.Equal(DotShape.Circle, DotShapes.Valid((DotShape)9));
        // Near the corner at (0.95, 0.95) only the square still has alpha; the circle and triangle
        // are transparent there.
        Assert.Equal(1f, DotTexture.Alpha(.5f, .5f, DotShape.Square));
        Assert.Equal(0f, DotTexture.Alpha(.95f, .95f, DotShape.Circle));
        Assert.True(DotTexture.Alpha(.95f, .95f, DotShape.Square) > 0f);
        Assert.Equal(0f, DotTexture.Alpha(.95f, .95f, DotShape.Triangle));
    }

    [Fact]
    public void Radar_rings_move_by_pace_and_wrap_within_a_third_of_the_range()
    {
        var wave = new RadarWave { Direction = RadarDirection.Outward };
        wave.Advance(.05f, 24f, 6f);
        // The outer two rings sit 8 m apart, a third of the 24 m range.
        Assert.Equal(new[] { .5f, 8.2f, 16.2f }, Enumerable.Range(0, 3).Select(r => MathF.Round(wave.Radius(r, 24f), 3)));
        // A long frame moves the rings by at most half a band.
        wave.Advance(5f, 24f, 6f);
        // Despite a 5 s step, ring 1 only moves from 8.2 to 8.55.
        Assert.Equal(8.55f, wave.Radius(1, 24f), 3);
        // 0.2 m is inside the smallest radius, and 10 m lies between rings, so neither counts.
        Assert.True(wave.Contains(8.55f, 0f, 0f, 24f) && !wave.Contains(10f, 0f, 0f, 24f) && !wave.Contains(.2f, 0f, 0f, 24f));
        Assert.True(wave.Intersects(10f, 0f, 0f, 1.2f, 1f, 1f, 24f) && !wave.Intersects(12f, 0f, 0f, 1f, 1f, 1f, 24f));
        // Behind measures back from the ring: 8.55 - 7.1 = 1.45.
        Assert.Equal(1.45f, wave.Behind(7.1f, 24f), 3);
        wave.Direction = RadarDirection.Inward;
        // Inward mirrors the radius against the range: 24 - 0.55 = 23.45, and a point at 24 m is
        // 0.55 behind it.
        Assert.Equal(23.45f, wave.Radius(0, 24f), 3);
        Assert.Equal(.55f, wave.Behind(24f, 24f), 3);
        // Too short a range or pace, or no time, leaves the rings where they are.
        wave.Advance(1f, 3f, 6f);
        wave.Advance(float.NaN, 24f, 6f);
        Assert.Equal(23.45f, wave.Radius(0, 24f), 3);
        Assert.Equal(2f, RadarWave.Interval(24f, 6f));
        // A 500 m range at pace 90 gives about 41.67 s, not the 2 s of the 24 m, pace 6 case
        // scaled up.
        Assert.Equal(100f / 3f * 30f / 24f, RadarWave.Interval(500f, 90f), 3);
    }

    [Fact]
    public void Radar_patterns_fade_and_policy_follow_the_target_kind()
    {
        Assert.Equal(24, RadarPattern.Samples(1f, .4f, 1));
        // Sample counts rise with the last argument: 96, 128 and 192 at 50 m.
        Assert.Equal((96, 128, 192), (RadarPattern.Samples(50f, .4f, 0), RadarPattern.Samples(50f, .4f, 1), RadarPattern.Samples(50f, .4f, 2)));
        // Even at the inner and outer ends, floor radii stay within 0.5 to 30 m.
        Assert.InRange(RadarPattern.FloorRadius(.2f, 1, 0, 30f, RadarDirection.Inward), .5f, 30f);
        Assert.InRange(RadarPattern.FloorRadius(29.9f, 2, 3, 30f, RadarDirection.Outward), .5f, 30f);
        var fade = RadarFade.Begin(10f, 1f);
        // A fade begun at 10 for 1 s is 0 before it starts, full at 10.5 and 0 at 11.
        Assert.Equal((0f, 1f, 0f), (fade.Envelope(9.9f), fade.Envelope(10.5f), fade.Envelope(11f)));
        // At 10.925 the fade is back down to half.
        Assert.Equal(.5f, fade.Envelope(10.925f), 3);
        // The gradient is only nonzero with the last flag set: 0.055 at 8 of 8.
        Assert.Equal(.055f, RadarFade.Gradient(8f, 8f, 1f, true), 3);
        Assert.Equal(0f, RadarFade.Gradient(8f, 8f, 1f, false));
        Assert.Equal(0f, RadarFade.Gradient(2f, 8f, .1f, false));
        // The first flag wins: with all three set the target is a Player; without it, an Npc.
        Assert.Equal(RadarTargetKind.Player, RadarPolicy.Classify(true, true, true));
        Assert.Equal(RadarTargetKind.Npc, RadarPolicy.Classify(false, true, true));
        // Scenery passes with every flag off, while Object fails with the last three on.
        Assert.True(RadarPolicy.AcceptsContact(RadarTargetKind.Scenery, false, false, false, false));
        Assert.False(RadarPolicy.AcceptsContact(RadarTargetKind.Object, false, true, true, true));
        Assert.False(RadarPolicy.AcceptsContact(RadarTargetKind.Npc, true, true, true, false));
        Assert.True(RadarPolicy.AcceptsContact(RadarTargetKind.Player, true, true, false, false));
    }

    [Fact]
    public void Echo_reveals_take_the_brightest_window_and_fade_squared()
    {
        // Windows are (start, length, peak); the NaN start and the zero-length one are ignored.
        var reveal = new EchoReveal();
        reveal.Schedule(0f, 2f, .8f);
        reveal.Schedule(.5f, 1f, .4f);
        reveal.Schedule(float.NaN, 1f, 1f);
        reveal.Schedule(1f, 0f, 1f);
        // At 1 s the 2 s window has half its time left: 0.8 × 0.5² = 0.2, which beats the other
        // window's 0.4 × 0.5² = 0.1.
        Assert.Equal((0f, .8f, .2f, 0f), (reveal.Opacity(-.1f), reveal.Opacity(0f), reveal.Opacity(1f), reveal.Opacity(2f)));
        // A fifth window replaces the oldest of four.
        for (int i = 0; i < 3; i++) reveal.Schedule(5f, 5f, .1f);
        reveal.Schedule(5f, 5f, .1f);
        // With all four slots at 5 s the opacity is still 0.1 at its start, so the fifth window
        // did not add up.
        Assert.Equal(.1f, reveal.Opacity(5f), 3);
        reveal.Clear();
        Assert.Equal(0f, reveal.Opacity(5f));
    }

    [Fact]
    public void Players_are_revealed_by_voice_and_running_in_EchoLocation_and_by_scans_elsewhere()
    {
        var state = new PlayerRevealState();
        // Voice in LiDAR and Scan in EchoLocation both leave opacity at 0 in either mode.
        state.Voice(ScanMode.LiDAR, 0f, .5f, .012f, 1f, .06f);
        state.Scan(ScanMode.EchoLocation, 0f, 1f);
        Assert.Equal((0f, 0f), (state.Opacity(ScanMode.EchoLocation, 0f), state.Opacity(ScanMode.LiDAR, 0f)));
        state.Voice(ScanMode.EchoLocation, 0f, .036f, .012f, 1f, .06f);
        // 0.036 lies half way between the 0.012 and 0.06 thresholds, giving glow 0.5; Radar shows
        // none.
        Assert.Equal((.75f, .5f, 0f), (state.Opacity(ScanMode.EchoLocation, 0f), MathF.Round(state.Glow(ScanMode.EchoLocation, 0f), 4), state.Glow(ScanMode.Radar, 0f)));
        state.Movement(ScanMode.EchoLocation, 1f, true, 1f);
        Assert.Equal(.9f, state.Opacity(ScanMode.EchoLocation, 1f), 3);
        state.Scan(ScanMode.Radar, 2f, 1f);
        state.Scan(ScanMode.Radar, 2.04f, 1f);
        // A second scan 40 ms later leaves LastScan at 2.
        Assert.Equal((2f, 1f), (state.LastScan, state.Opacity(ScanMode.Radar, 2f)));
    }
}
