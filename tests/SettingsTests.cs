/*
 * Tests that Settings read from a preferences file are bounded, migrate old defaults once, and
 * apply presets. The Load helper starts the loader in its own folder, optionally writes lines
 * under an [Echolocation] header, and only then builds a Settings, so each test starts from its
 * own file. One test saves and loads the same folder again to show that choices made after the
 * migration are kept.
 */
using GameHost;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace Echolocation.Tests;

/// <summary>Settings read from a preferences file: bounds, one-time migrations and presets.</summary>
public class SettingsTests
{
    /// <summary>
    /// Passing a folder reuses an earlier file; stored lines, when given, overwrite it.
    /// </summary>
    private static Settings Load(string stored = null, string folder = null)
    {
        // A fresh GUID folder keeps each test's preferences apart.
        folder ??= Path.Combine(Path.GetTempPath(), "echolocation-tests", Guid.NewGuid().ToString("N"));
        Loader.Start(folder);
        if (stored != null)
        {
            // The preferences directory may not exist yet in a fresh folder.
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, "[Echolocation]\n" + stored);
        }
        // Settings is built after the file is written, so it reads the stored values.
        return new Settings();
    }

    [Fact]
    public void Stored_values_are_bounded_and_non_finite_ones_fall_back_to_defaults()
    {
        var settings = Load("PulseInterval = nan\nDotSize = 5.0\nRayCount = 99999\nScanMode = 9\n"
            + "PulseShortcut = -3\nRadarDirection = 7\nLidarDotColor = 42\nPerformanceLevel = 7\n");
        // NaN falls back to the default 0.12; 5.0 and 99999 are held to 0.2 and 16384.
        Assert.Equal(.12f, settings.PulseInterval);
        Assert.Equal(.2f, settings.DotSize);
        Assert.Equal(16384, settings.RayCount);
        // Out-of-range enums and the level of 7 land on Radar, DoubleTapX, Inward, Distance and 2.
        Assert.Equal(ScanMode.Radar, settings.Mode);
        Assert.Equal(PulseShortcut.DoubleTapX, settings.Shortcut);
        Assert.Equal(RadarDirection.Inward, settings.RadarDirection);
        Assert.Equal(ScanColor.Distance, settings.LidarColor);
        Assert.Equal(2, settings.PerformanceLevel);
        settings.LidarRange = float.PositiveInfinity;
        // Assigning infinity is bounded too, to 3000.
        Assert.Equal(3000f, settings.LidarRange);
    }

    [Fact]
    public void Old_defaults_migrate_once_and_later_choices_stay()
    {
        var old = Load("CasualVoiceRevealThreshold = 0.025\nLoudVoiceRevealThreshold = 0.08\nMicThreshold = 0.025\n"
            + "RadarDotSpacing = 0.8\nMovementRevealSpeed = 2.8\nContinuousSurroundings = true\nDesktopVoiceMeter = true\n"
            + "PlayerLocatorRange = 3000.0\nRayCount = 640\nRange = 200.0\nWorldRange = 150.0\n");
        // Each old default is replaced by the new value on load.
        Assert.Equal((.012f, .060f, .012f), (old.VoiceRevealThreshold, old.VoiceLoudThreshold, old.MicThreshold));
        Assert.Equal((.4f, 3.2f, 30f), (old.RadarSpacing, old.MovementThreshold, old.PlayerRange));
        Assert.Equal((false, false), (old.ContinuousSurroundings, old.DesktopVoiceMeter));
        Assert.Equal((2048, 3000f, 150f), (old.RayCount, old.Range, old.WorldRange));
        // These re-pick some of the old values by hand, after the migration.
        old.MicThreshold = .025f;
        old.RadarSpacing = .8f;
        old.MovementThreshold = 2.8f;
        old.ContinuousSurroundings = true;
        old.RayCount = 640;
        old.Save();
        // Two GetDirectoryName calls climb from the preferences file back to the folder
        // Loader.Start was given, so the saved file is read.
        var again = Load(folder: Path.GetDirectoryName(Path.GetDirectoryName(MelonPreferences.FilePath)));
        // The hand-set values survive, so the migration does not run a second time.
        Assert.Equal((.025f, .8f, 2.8f, true, 640), (again.MicThreshold, again.RadarSpacing, again.MovementThreshold, again.ContinuousSurroundings, again.RayCount));
    }

    [Fact]
    public void A_quality_preset_sets_its_limits_and_turns_optimisation_back_on()
    {
        var settings = Load();
        settings.OptimizeAutomaticEchoes = false;
        // A level of 5 is held to 2 and turns OptimizeAutomaticEchoes back on; -1 is held to 0.
        settings.ApplyPerformance(5);
        Assert.Equal((2, 8192, 32768, .06f, true), (settings.PerformanceLevel, settings.RayCount, settings.MaxDots, settings.PulseInterval, settings.OptimizeAutomaticEchoes));
        settings.ApplyPerformance(-1);
        Assert.Equal((0, 1024, .2f, 4f), (settings.PerformanceLevel, settings.RayCount, settings.PulseInterval, settings.SurroundingsLifetime));
    }

    [Fact]
    public void Voice_sensitivity_is_a_preset_only_while_all_three_levels_match_it()
    {
        var settings = Load();
        Assert.Equal(VoiceSensitivity.Normal, settings.SpeechSensitivity);
        settings.SpeechSensitivity = VoiceSensitivity.High;
        // High sets all three levels together.
        Assert.Equal((.006f, .006f, .035f), (settings.MicThreshold, settings.VoiceRevealThreshold, settings.VoiceLoudThreshold));
        Assert.Equal(VoiceSensitivity.High, settings.SpeechSensitivity);
        settings.MicThreshold = .007f;
        // Changing one level alone makes the reported sensitivity Custom.
        Assert.Equal(VoiceSensitivity.Custom, settings.SpeechSensitivity);
        settings.SpeechSensitivity = VoiceSensitivity.Custom;
        // Setting Custom leaves the levels as they are.
        Assert.Equal(.007f, settings.MicThreshold);
    }

    [Fact]
    public void Voice_thresholds_keep_loud_above_casual()
    {
        var settings = Load("CasualVoiceRevealThreshold = nan\n");
        // A NaN casual threshold falls back to 0.012.
        Assert.Equal(.012f, settings.VoiceRevealThreshold);
        settings.VoiceRevealThreshold = .5f;
        settings.VoiceLoudThreshold = .1f;
        // A loud level of 0.1 below a casual level of 0.5 is raised to 0.505.
        Assert.Equal(.505f, settings.VoiceLoudThreshold, 5);
        settings.VoiceRevealThreshold = .001f;
        // Casual has a floor of 0.005.
        Assert.Equal(.005f, settings.VoiceRevealThreshold);
    }

    [Fact]
    public void Radar_trail_percent_is_the_lifetime_against_one_point_two_seconds()
    {
        var settings = Load();
        settings.RadarTrailPercent = 50f;
        // 50 percent of 1.2 s is 0.6 s.
        Assert.Equal(.6f, settings.RadarLifetime, 5);
        settings.RadarLifetime = 2f;
        // A 2 s lifetime reads as 100 percent, the cap.
        Assert.Equal(100f, settings.RadarTrailPercent);
        settings.RadarTrailPercent = 10f;
        // 10 percent would be 0.12 s, but the expected lifetime is 0.3 s.
        Assert.Equal(.3f, settings.RadarLifetime, 5);
    }

    [Fact]
    public void The_pulse_shortcut_follows_the_mode()
    {
        var settings = Load();
        settings.Shortcut = PulseShortcut.DoubleClap;
        // DoubleClap counts as active only while DoubleClapEnabled is on.
        Assert.Equal((PulseShortcut.DoubleClap, true), (settings.ActiveShortcut, settings.ShortcutActive));
        settings.DoubleClapEnabled = false;
        Assert.False(settings.ShortcutActive);
        settings.Mode = ScanMode.LiDAR;
        // LiDAR uses DoubleRightGrip, Sonar has no shortcut, and Radar's is both disabled and
        // inactive.
        Assert.Equal((PulseShortcut.DoubleRightGrip, true), (settings.ActiveShortcut, settings.ShortcutActive));
        settings.Mode = ScanMode.Sonar;
        Assert.Equal(PulseShortcut.Disabled, settings.ActiveShortcut);
        settings.Mode = ScanMode.Radar;
        Assert.Equal((PulseShortcut.Disabled, false), (settings.ActiveShortcut, settings.ShortcutActive));
    }

    [Fact]
    public void Desktop_only_options_read_off_on_the_headset()
    {
        var settings = Load("DesktopVoiceMeter = true\nVoiceMeterDefaultsRevision = 1\n");
        Assert.True(settings.DesktopHotkeys && settings.DesktopVoiceMeter);
        // Switching the platform to Android turns off the desktop options that were stored as on.
        Application.platform = RuntimePlatform.Android;
        Assert.False(settings.DesktopHotkeys || settings.DesktopVoiceMeter || settings.AnyVoiceMeter);
    }
}
