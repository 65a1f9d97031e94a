/*
 * Keeps the Echolocation mod's user settings in one MelonPreferences category and exposes them as
 * typed properties that clamp or validate on both read and write, so a hand-edited or corrupt
 * preferences file can never push an out-of-range value into the rest of the mod. The constructor
 * creates every entry. It also runs several one-shot migrations, each guarded by its own integer
 * revision entry, that rewrite a stored value only when it still equals an old default. A
 * performance level from 0 to 2 drives several derived limits and lifetimes. ApplyPerformance
 * writes a matching preset into the stored tuning entries. Save persists the category to the
 * preferences file.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace Echolocation;

/// <summary>
/// One instance owns every entry it creates. Each float property passes through Bound and each int
/// property through Math.Clamp, so callers may rely on the stated ranges even when the file holds
/// garbage.
/// </summary>
internal sealed class Settings {
    private readonly MelonPreferences_Category _category;
    private readonly MelonPreferences_Entry<int> _performance;
    private readonly MelonPreferences_Entry<float> _pulseInterval;
    private readonly MelonPreferences_Entry<bool> _enabled, _mic, _steps, _world, _voice, _loops, _keys, _blackout, _players, _doubleClap, _pulseSound,
        _optimizeAutomatic,
        _proximity;
    private readonly MelonPreferences_Entry<float> _range, _life, _size, _micThreshold, _micCooldown, _worldRange, _soundThreshold, _soundCooldown, _stepDistance, _clapDistance,
        _pulseVolume, _proximityRange, _brightness, _dotColorRange;
    private readonly MelonPreferences_Entry<int> _scanMode;
    private readonly MelonPreferences_Entry<float> _lidarLifetime, _lidarSweepDuration, _lidarRange, _sonarRange, _sonarLifetime, _sonarSweepDuration;
    private readonly MelonPreferences_Entry<bool> _sonarContrast;
    private readonly MelonPreferences_Entry<int> _lidarColor, _sonarColor, _rays, _budget, _dots, _device, _sources;
    /// <summary>
    /// These fields are not readonly because InitializeTracking assigns them, and C# allows
    /// readonly fields to be assigned only in a constructor or an initializer.
    /// </summary>
    MelonPreferences_Entry<bool> _impactGlow;
    MelonPreferences_Entry<float> _impactGlowRadius, _impactGlowLifetime;
    MelonPreferences_Entry<int> _shortcut;
    MelonPreferences_Entry<bool> _persistentPlayers, _playerFootprints, _bulletTrails;
    MelonPreferences_Entry<float> _playerRange, _footprintLife, _tracerLife, _tracerRange, _movementThreshold, _playerRevealLife, _voiceRevealThreshold, _voiceLoudThreshold, _scanPlayerLife, _surroundingsInterval;
    MelonPreferences_Entry<bool> _continuousSurroundings;
    MelonPreferences_Entry<bool> _desktopVoiceMeter, _vrVoiceMeter;
    MelonPreferences_Entry<bool> _runningReveal;
    MelonPreferences_Entry<float> _detectionMargin;
    MelonPreferences_Entry<float> _radarRange, _radarDuration;
    MelonPreferences_Entry<int> _radarColor, _dotShape, _radarDirection;
    MelonPreferences_Entry<bool> _radarPlayers, _radarObjects, _radarNpcs;
    MelonPreferences_Entry<float> _radarLifetime, _radarSpacing;

    /// <summary>
    /// The stored level is clamped at each read, so a file value such as 7 behaves as level 2 while
    /// the file itself keeps 7 until something writes the entry.
    /// </summary>
    public int PerformanceLevel => Math.Clamp(_performance.Value, 0, 2);
    public float PulseInterval {
        get => Bound(_pulseInterval.Value, 0.12f, 0.05f, 2f);
        set => _pulseInterval.Value = Bound(value, 0.12f, 0.05f, 2f);
    }
    /// <summary>
    /// The Automatic* values are never stored; each one is recomputed from PerformanceLevel on
    /// every read. For example, level 0 gives 256 rays, a 128 frame budget, a 0.7 s lifetime and
    /// 0.12 spacing.
    /// </summary>
    public int AutomaticRayLimit => PerformanceLevel == 0 ? 256 : PerformanceLevel == 2 ? 2048 : 768;
    public int AutomaticFrameBudget => PerformanceLevel == 0 ? 128 : PerformanceLevel == 2 ? 768 : 384;
    public float AutomaticLifetime => PerformanceLevel == 0 ? 0.7f : PerformanceLevel == 2 ? 2.0f : 1.2f;
    public float AutomaticSpacing => PerformanceLevel == 0 ? 0.12f : PerformanceLevel == 2 ? 0.055f : 0.09f;
    /// <summary>
    /// Writes a whole preset through the public setters, so each value is also clamped to its own
    /// range. The level is stored first and then read back through PerformanceLevel, so a call with
    /// 5 is stored as 2 and selects the level-2 column: 8192 rays, 1536 per frame, 32768 dots, 2.8
    /// s lifetime, 0.06 s pulse interval.
    /// </summary>
    public void ApplyPerformance(int level) {
        _performance.Value = Math.Clamp(level, 0, 2);
        RayCount = PerformanceLevel == 0 ? 1024 : PerformanceLevel == 2 ? 8192 : 3072;
        RaysPerFrame = PerformanceLevel == 0 ? 256 : PerformanceLevel == 2 ? 1536 : 768;
        MaxDots = PerformanceLevel == 0 ? 8192 : PerformanceLevel == 2 ? 32768 : 16384;
        DotLifetime = PerformanceLevel == 0 ? 1.2f : PerformanceLevel == 2 ? 2.8f : 1.8f;
        PulseInterval = PerformanceLevel == 0 ? 0.20f : PerformanceLevel == 2 ? 0.06f : 0.12f;
        MicCooldown = PerformanceLevel == 0 ? 0.45f : PerformanceLevel == 2 ? 0.15f : 0.30f;
        SoundCooldown = PerformanceLevel == 0 ? 0.6f : PerformanceLevel == 2 ? 0.2f : 0.4f;
        OptimizeAutomaticEchoes = true;
    }

    /// <summary>
    /// The colour is validated by ScanStyle.ValidColor when written and again when read, so an
    /// arbitrary integer in the file is mapped to whatever that method accepts.
    /// </summary>
    public ScanColor LidarColor {
        get => ScanStyle.ValidColor((ScanColor)_lidarColor.Value);
        set => _lidarColor.Value = (int)ScanStyle.ValidColor(value);
    }

    public ScanColor SonarColor {
        get => ScanStyle.ValidColor((ScanColor)_sonarColor.Value);
        set => _sonarColor.Value = (int)ScanStyle.ValidColor(value);
    }

    public float LidarRange {
        // The fallback and the upper bound are both 3000, so a non-finite stored value reads as
        // full range rather than as the minimum of 2.
        get => Bound(_lidarRange.Value, 3000f, 2f, 3000f);
        set => _lidarRange.Value = Bound(value, 3000f, 2f, 3000f);
    }

    public float SonarRange {
        get => Bound(_sonarRange.Value, 50f, 2f, 3000f);
        set => _sonarRange.Value = Bound(value, 50f, 2f, 3000f);
    }

    public float SonarLifetime {
        get => Bound(_sonarLifetime.Value, 6f, 1f, 30f);
        set => _sonarLifetime.Value = Bound(value, 6f, 1f, 30f);
    }

    public float SonarSweepDuration {
        get => Bound(_sonarSweepDuration.Value, 4f, 0.5f, 10f);
        set => _sonarSweepDuration.Value = Bound(value, 4f, 0.5f, 10f);
    }

    public bool SonarContrast { get => _sonarContrast.Value; set => _sonarContrast.Value = value; }

    /// <summary>
    /// The int is clamped to 0..3 before the cast, so only the first four ScanMode values can ever
    /// be returned or stored.
    /// </summary>
    public ScanMode Mode { get => (ScanMode)Math.Clamp(_scanMode.Value, 0, 3); set => _scanMode.Value = Math.Clamp((int)value, 0, 3); }

    /// <summary>
    /// In LiDAR mode the shortcut is fixed to a double right grip. Sonar and Radar disable it. Only
    /// the remaining mode uses the user's Shortcut choice.
    /// </summary>
    public PulseShortcut ActiveShortcut => Mode switch { ScanMode.LiDAR => PulseShortcut.DoubleRightGrip, ScanMode.Sonar or ScanMode.Radar => PulseShortcut.Disabled, _ => Shortcut };

    /// <summary>
    /// This is true in LiDAR mode, or in EchoLocation mode when double clap is on. It therefore
    /// does not follow ActiveShortcut alone; callers that need both must check both.
    /// </summary>
    public bool ShortcutActive => Mode == ScanMode.LiDAR || (Mode == ScanMode.EchoLocation && DoubleClapEnabled);

    public float LidarLifetime {
        get => Bound(_lidarLifetime.Value, 10f, 2f, 30f);
        set => _lidarLifetime.Value = Bound(value, 10f, 2f, 30f);
    }
    public float LidarSweepDuration {
        get => Bound(_lidarSweepDuration.Value, 1.5f, 0.3f, 4f);
        set => _lidarSweepDuration.Value = Bound(value, 1.5f, 0.3f, 4f);
    }
    public float DotColorRange {
        get => Bound(_dotColorRange.Value, 30f, 2f, 3000f);
        set => _dotColorRange.Value = Bound(value, 30f, 2f, 3000f);
    }
    public bool Enabled {
        get => _enabled.Value;
        set => _enabled.Value = value;
    }
    public bool Blackout {
        get => _blackout.Value;
        set => _blackout.Value = value;
    }
    public bool PlayerHighlights {
        get => _players.Value;
        set => _players.Value = value;
    }
    public bool ProximitySilhouettes {
        get => _proximity.Value;
        set => _proximity.Value = value;
    }
    public float ProximityRange {
        get => Bound(_proximityRange.Value, 2f, 0.5f, 4f);
        set => _proximityRange.Value = Bound(value, 2f, 0.5f, 4f);
    }
    public float DotBrightness {
        get => Bound(_brightness.Value, 1.8f, 0.25f, 3f);
        set => _brightness.Value = Bound(value, 1.8f, 0.25f, 3f);
    }
    public bool OptimizeAutomaticEchoes { get => _optimizeAutomatic.Value; set => _optimizeAutomatic.Value = value; }
    public bool DoubleClapEnabled {
        get => _doubleClap.Value;
        set => _doubleClap.Value = value;
    }
    public bool PulseSoundEnabled {
        get => _pulseSound.Value;
        set => _pulseSound.Value = value;
    }
    public float ClapContactDistance {
        get => Bound(_clapDistance.Value, 0.3f, 0.15f, 0.45f);
        set => _clapDistance.Value = Bound(value, 0.3f, 0.15f, 0.45f);
    }
    public float PulseSoundVolume {
        get => Bound(_pulseVolume.Value, 0.65f, 0f, 1f);
        set => _pulseVolume.Value = Bound(value, 0.65f, 0f, 1f);
    }
    public bool MicrophoneEnabled {
        get => _mic.Value;
        set => _mic.Value = value;
    }
    public bool FootstepsEnabled {
        get => _steps.Value;
        set => _steps.Value = value;
    }
    public bool WorldSoundEnabled {
        get => _world.Value;
        set => _world.Value = value;
    }
    public bool FusionVoiceEnabled {
        get => _voice.Value;
        set => _voice.Value = value;
    }
    public bool IncludeLoopingAudio {
        get => _loops.Value;
        set => _loops.Value = value;
    }
    public bool DesktopHotkeys {
        // When RuntimePlatformInfo.Standalone is true, the getter reports false but the setter
        // still stores the choice, so the stored preference survives and applies again whenever
        // that flag is false.
        get => !RuntimePlatformInfo.Standalone && _keys.Value;
        set => _keys.Value = value;
    }
    public float Range {
        get => Bound(_range.Value, 3000f, 4f, 3000f);
        set => _range.Value = Bound(value, 3000f, 4f, 3000f);
    }
    public float DotLifetime {
        get => Bound(_life.Value, 1.8f, 0.3f, 5f);
        set => _life.Value = Bound(value, 1.8f, 0.3f, 5f);
    }
    public float DotSize {
        get => Bound(_size.Value, 0.045f, 0.002f, 0.2f);
        set => _size.Value = Bound(value, 0.045f, 0.002f, 0.2f);
    }
    public float MicThreshold {
        get => Bound(_micThreshold.Value, 0.012f, 0.001f, 0.8f);
        set => _micThreshold.Value = Bound(value, 0.012f, 0.001f, 0.8f);
    }
    public float MicCooldown {
        get => Bound(_micCooldown.Value, 0.3f, 0.15f, 2f);
        set => _micCooldown.Value = Bound(value, 0.3f, 0.15f, 2f);
    }
    public float WorldRange {
        get => Bound(_worldRange.Value, 3000f, 3f, 3000f);
        set => _worldRange.Value = Bound(value, 3000f, 3f, 3000f);
    }
    public float SoundThreshold {
        get => Bound(_soundThreshold.Value, 0.025f, 0.001f, 0.8f);
        set => _soundThreshold.Value = Bound(value, 0.025f, 0.001f, 0.8f);
    }
    public float SoundCooldown {
        get => Bound(_soundCooldown.Value, 0.45f, 0.2f, 3f);
        set => _soundCooldown.Value = Bound(value, 0.45f, 0.2f, 3f);
    }
    public float StepDistance {
        get => Bound(_stepDistance.Value, 0.7f, 0.25f, 2f);
        set => _stepDistance.Value = Bound(value, 0.7f, 0.25f, 2f);
    }
    /// <summary>
    /// The integer settings clamp without any fallback. For example, a stored RayCount of 50 reads
    /// as 128 and 99999 reads as 16384, and the setter stores the clamped number.
    /// </summary>
    public int RayCount {
        get => Math.Clamp(_rays.Value, 128, 16384);
        set => _rays.Value = Math.Clamp(value, 128, 16384);
    }
    public int RaysPerFrame {
        get => Math.Clamp(_budget.Value, 32, 4096);
        set => _budget.Value = Math.Clamp(value, 32, 4096);
    }
    public int MaxDots {
        get => Math.Clamp(_dots.Value, 512, 65536);
        set => _dots.Value = Math.Clamp(value, 512, 65536);
    }
    /// <summary>
    /// The range starts at -1, which is also the default, so -1 is a valid stored value and is not
    /// an error.
    /// </summary>
    public int MicrophoneDeviceIndex {
        get => Math.Clamp(_device.Value, -1, 64);
        set => _device.Value = Math.Clamp(value, -1, 64);
    }
    public int SourcesPerTick {
        get => Math.Clamp(_sources.Value, 4, 64);
        set => _sources.Value = Math.Clamp(value, 4, 64);
    }

    public Settings() {
        // CreateCategory and CreateEntry return entries carrying any value already loaded from the
        // file, and the default argument applies only when the file lacks that key. This is why
        // the migrations below can inspect old stored values.
        _category = MelonPreferences.CreateCategory("Echolocation");
        // This must run before the entries below. UpgradeVoiceSensitivity reads
        // _voiceRevealThreshold and _voiceLoudThreshold, which only InitializeTracking creates;
        // calling it earlier would dereference null fields.
        InitializeTracking();
        _performance = _category.CreateEntry("PerformanceLevel", 1); _pulseInterval = _category.CreateEntry("PulseInterval", .12f);
        _enabled = _category.CreateEntry("Enabled", true);
        _blackout = _category.CreateEntry("Blackout", true);
        _players = _category.CreateEntry("PlayerHighlights", true);
        _proximity = _category.CreateEntry("ProximitySilhouettes", true);
        _proximityRange = _category.CreateEntry("ProximityRange", 2f);
        _brightness = _category.CreateEntry("DotBrightness", 1.8f);
        _dotColorRange = _category.CreateEntry("DotColorRange", 30f);
        _scanMode = _category.CreateEntry("ScanMode", 0);
        _lidarLifetime = _category.CreateEntry("LidarLifetime", 10f);
        _lidarSweepDuration = _category.CreateEntry("LidarSweepDuration", 1.5f);
        _sonarRange = _category.CreateEntry("SonarRange", 50f);
        _sonarLifetime = _category.CreateEntry("SonarLifetime", 6f);
        _sonarSweepDuration = _category.CreateEntry("SonarSweepDuration", 4f);
        _sonarContrast = _category.CreateEntry("SonarGreenSceneryRedObjects", false);
        _lidarColor = _category.CreateEntry("LidarDotColor", 0);
        _sonarColor = _category.CreateEntry("SonarDotColor", 0);
        _optimizeAutomatic = _category.CreateEntry("OptimizeAutomaticEchoes", true);
        _doubleClap = _category.CreateEntry("DoubleClapEnabled", true);
        _pulseSound = _category.CreateEntry("PulseSoundEnabled", true);
        _clapDistance = _category.CreateEntry("ClapContactDistance", .30f);
        _pulseVolume = _category.CreateEntry("PulseSoundVolume", .65f);
        _mic = _category.CreateEntry("MicrophoneEnabled", true);
        _steps = _category.CreateEntry("FootstepsEnabled", true);
        _world = _category.CreateEntry("WorldSoundEnabled", true);
        _voice = _category.CreateEntry("FusionVoiceEnabled", true);
        _loops = _category.CreateEntry("IncludeLoopingAudio", false);
        _keys = _category.CreateEntry("DesktopHotkeys", true);
        _range = _category.CreateEntry("Range", 3000f);
        // The default comes from the Range property, which has just been loaded and bounded. When
        // the file has no LidarRange key, a stored Range of 500 seeds LidarRange with 500 rather
        // than 3000.
        _lidarRange = _category.CreateEntry("LidarRange", Range);
        _life = _category.CreateEntry("DotLifetime", 1.8f);
        _size = _category.CreateEntry("DotSize", .045f);
        _micThreshold = _category.CreateEntry("MicThreshold", .012f);
        // This runs only after _micThreshold exists, because the upgrade also inspects that entry.
        UpgradeVoiceSensitivity();
        _micCooldown = _category.CreateEntry("MicCooldown", .3f);
        _worldRange = _category.CreateEntry("WorldRange", 3000f);
        _soundThreshold = _category.CreateEntry("SoundThreshold", .025f);
        _soundCooldown = _category.CreateEntry("SoundCooldown", .45f);
        _stepDistance = _category.CreateEntry("StepDistance", .7f);
        _rays = _category.CreateEntry("RayCount", 2048);
        _budget = _category.CreateEntry("RaysPerFrame", 512);
        _dots = _category.CreateEntry("MaxDots", 16000);
        _device = _category.CreateEntry("MicrophoneDeviceIndex", -1);
        _sources = _category.CreateEntry("SourcesPerTick", 24);
        // Only replace the original conservative defaults; values that were
        // changed are left untouched.
        var visualDefaults = _category.CreateEntry("VisualDefaultsRevision", 0);
        // The revision entry makes this block run once per preferences file. Comparisons are exact
        // integer equality, so a user value of 641 rays stays as it is. The marker is set even
        // when nothing matched, so the block never runs again.
        if (visualDefaults.Value < 1) {
            if (_rays.Value == 640) _rays.Value = 2048;
            if (_budget.Value == 128) _budget.Value = 512;
            if (_dots.Value == 6000) _dots.Value = 16000;
            visualDefaults.Value = 1;
        }
        var longRange = _category.CreateEntry("LongRangeDefaultsRevision", 0);
        // This is an exact float comparison against 200; any other stored range, including 199.9,
        // is kept. Both entries are checked independently before the marker is set.
        if (longRange.Value < 1) {
            if (_range.Value == 200) _range.Value = 3000;
            if (_worldRange.Value == 200) _worldRange.Value = 3000;
            longRange.Value = 1;
        }
    }

    public void Save() => _category.SaveToFile(false);
    /// <summary>
    /// Non-finite input (NaN or ±infinity) is replaced by the fallback before clamping. For
    /// example, Bound(NaN, 0.12, 0.05, 2) gives 0.12, and Bound(5, 0.12, 0.05, 2) gives 2.
    /// </summary>
    static float Bound(float value, float fallback, float min, float max) {
        return Math.Clamp(float.IsFinite(value) ? value : fallback, min, max);
    }

    public bool ImpactGlow { get => _impactGlow.Value; set => _impactGlow.Value = value; }
    /// <summary>
    /// The upper bound equals the fallback, so the radius can only shrink from 1 down to 0.25.
    /// </summary>
    public float ImpactGlowRadius { get => Bound(_impactGlowRadius.Value, 1f, .25f, 1f); set => _impactGlowRadius.Value = Bound(value, 1f, .25f, 1f); }
    public float ImpactGlowLifetime { get => Bound(_impactGlowLifetime.Value, 2.5f, .5f, 6f); set => _impactGlowLifetime.Value = Bound(value, 2.5f, .5f, 6f); }

    public bool RunningReveal { get => _runningReveal.Value; set => _runningReveal.Value = value; }
    public float DetectionMargin { get => Bound(_detectionMargin.Value, 3f, 1f, 6f); set => _detectionMargin.Value = Bound(value, 3f, 1f, 6f); }
    public bool DesktopVoiceMeter {
        // This gets the same platform gating as DesktopHotkeys: the stored flag is kept but reads
        // false while RuntimePlatformInfo.Standalone is true. AnyVoiceMeter inherits that gating.
        get => !RuntimePlatformInfo.Standalone && _desktopVoiceMeter.Value;
        set => _desktopVoiceMeter.Value = value;
    }

    public bool VrVoiceMeter {
        get => _vrVoiceMeter.Value;
        set => _vrVoiceMeter.Value = value;
    }

    public bool AnyVoiceMeter => DesktopVoiceMeter || VrVoiceMeter;
    public float MovementThreshold { get => Bound(_movementThreshold.Value, 3.2f, 2.5f, 8f); set => _movementThreshold.Value = Bound(value, 3.2f, 2.5f, 8f); }
    /// <summary>
    /// Both directions pass through VoiceResponse. The loud threshold is normalised against the
    /// current casual threshold, so changing the casual value can change what the loud getter
    /// returns even though the loud entry itself is untouched.
    /// </summary>
    public float VoiceRevealThreshold { get => VoiceResponse.CasualThreshold(_voiceRevealThreshold.Value); set => _voiceRevealThreshold.Value = VoiceResponse.CasualThreshold(value); }
    public float VoiceLoudThreshold { get => VoiceResponse.LoudThreshold(_voiceLoudThreshold.Value, VoiceRevealThreshold); set => _voiceLoudThreshold.Value = VoiceResponse.LoudThreshold(value, VoiceRevealThreshold); }
    /// <summary>Current speech-meter level when it exactly matches one named preset.</summary>
    public VoiceSensitivity SpeechSensitivity {
        get {
            // The loop tries the first three enum values as presets, each with a 1e-5 tolerance on
            // all three thresholds. For example, MicThreshold .012, casual .012 and loud .060
            // match the preset that falls to the default arm of VoiceLevels; if any of the three
            // differs, the result is Custom.
            for (int i = 0; i < 3; i++) {
                var candidate = (VoiceSensitivity)i;
                var levels = VoiceLevels(candidate);
                if (Math.Abs(MicThreshold - levels.Low) < 1e-5f &&
                    Math.Abs(VoiceRevealThreshold - levels.Low) < 1e-5f &&
                    Math.Abs(VoiceLoudThreshold - levels.High) < 1e-5f) return candidate;
            }
            return VoiceSensitivity.Custom;
        }
        set {
            // Custom and any integer outside 0..2 are ignored, so writing Custom never changes
            // stored thresholds.
            if (value == VoiceSensitivity.Custom || (int)value < 0 || (int)value > 2) return;
            var levels = VoiceLevels(value);
            // Sound and real-time speech activation deliberately share one level.
            MicThreshold = VoiceRevealThreshold = levels.Low;
            VoiceLoudThreshold = levels.High;
        }
    }
    /// <summary>
    /// Any value other than Low or High, including Custom, falls through to the middle pair (.012,
    /// .060).
    /// </summary>
    static (float Low, float High) VoiceLevels(VoiceSensitivity preset) => preset switch {
        VoiceSensitivity.Low => (.025f, .080f),
        VoiceSensitivity.High => (.006f, .035f),
        _ => (.012f, .060f)
    };

    // Earlier builds used less sensitive presets. Upgrade the local copy once if a
    // value is still exactly one of those old presets; later custom values are never rewritten.
    void UpgradeVoiceSensitivity() {
        // The revision marker is read first and set last, so each of the three thresholds is
        // checked at most once. Each check is a tolerance match against the old value, so nearby
        // custom values are not rewritten.
        var revision = _category.CreateEntry("VoiceSensitivityRevision", 0);
        if (revision.Value >= 1) return;
        if (Math.Abs(_voiceRevealThreshold.Value - .025f) < 1e-5f) _voiceRevealThreshold.Value = .012f;
        if (Math.Abs(_voiceLoudThreshold.Value - .080f) < 1e-5f) _voiceLoudThreshold.Value = .060f;
        if (Math.Abs(_micThreshold.Value - .025f) < 1e-5f) _micThreshold.Value = .012f;
        revision.Value = 1;
    }
    public float ScanPlayerLifetime { get => Bound(_scanPlayerLife.Value, .8f, .2f, 2f); set => _scanPlayerLife.Value = Bound(value, .4f, .2f, 2f); }
    public bool ContinuousSurroundings { get => _continuousSurroundings.Value; set => _continuousSurroundings.Value = value; }
    public float SurroundingsInterval { get => Bound(_surroundingsInterval.Value, .4f, .2f, 2f); set => _surroundingsInterval.Value = Bound(value, .4f, .2f, 2f); }
    /// <summary>
    /// This lifetime is derived only from the performance level (4, 6 or 8 seconds) and has no
    /// stored entry.
    /// </summary>
    public float SurroundingsLifetime => PerformanceLevel == 0 ? 4f : PerformanceLevel == 2 ? 8f : 6f;
    public float PlayerRevealLifetime { get => Bound(_playerRevealLife.Value, 1.5f, .3f, 5f); set => _playerRevealLife.Value = Bound(value, 1.5f, .3f, 5f); }
    /// <summary>
    /// The int is clamped to 0..4, so only the first five PulseShortcut values can be stored or
    /// returned.
    /// </summary>
    public PulseShortcut Shortcut { get => (PulseShortcut)Math.Clamp(_shortcut.Value, 0, 4); set => _shortcut.Value = Math.Clamp((int)value, 0, 4); }
    public bool PersistentPlayers { get => _persistentPlayers.Value; set => _persistentPlayers.Value = value; }
    public bool PlayerFootprints { get => _playerFootprints.Value; set => _playerFootprints.Value = value; }
    public bool BulletTrails { get => _bulletTrails.Value; set => _bulletTrails.Value = value; }
    public float PlayerRange { get => Bound(_playerRange.Value, 30f, 5f, 3000f); set => _playerRange.Value = Bound(value, 30f, 5f, 3000f); }
    public float FootprintLifetime { get => Bound(_footprintLife.Value, 4f, .5f, 10f); set => _footprintLife.Value = Bound(value, 4f, .5f, 10f); }
    public float TracerLifetime { get => Bound(_tracerLife.Value, .6f, .1f, 3f); set => _tracerLife.Value = Bound(value, .6f, .1f, 3f); }
    public float TracerRange { get => Bound(_tracerRange.Value, 500f, 10f, 3000f); set => _tracerRange.Value = Bound(value, 500f, 10f, 3000f); }
    /// <summary>
    /// These limits are derived from the performance level and have no stored entries; for example,
    /// level 1 gives 64 footprints, 64 tracers and 4 player rays.
    /// </summary>
    public int FootprintLimit => PerformanceLevel == 0 ? 32 : PerformanceLevel == 2 ? 128 : 64;
    public int TracerLimit => PerformanceLevel == 0 ? 32 : PerformanceLevel == 2 ? 128 : 64;
    public int PlayerRayBudget => PerformanceLevel == 0 ? 2 : PerformanceLevel == 2 ? 6 : 4;
    public float RadarRange { get => Bound(_radarRange.Value, 24f, 4f, 100f); set => _radarRange.Value = Bound(value, 24f, 4f, 100f); }
    public float RadarDuration { get => Bound(_radarDuration.Value, 6f, 2f, 30f); set => _radarDuration.Value = Bound(value, 6f, 2f, 30f); }
    public ScanColor RadarColor { get => ScanStyle.ValidColor((ScanColor)_radarColor.Value); set => _radarColor.Value = (int)ScanStyle.ValidColor(value); }
    public float RadarSpacing { get => Bound(_radarSpacing.Value, .4f, .2f, 2f); set => _radarSpacing.Value = Bound(value, .4f, .2f, 2f); }
    /// <summary>
    /// The shape is validated by DotShapes.Valid on both read and write.
    /// </summary>
    public DotShape Shape { get => DotShapes.Valid((DotShape)_dotShape.Value); set => _dotShape.Value = (int)DotShapes.Valid(value); }
    /// <summary>
    /// Only a stored 1 means Outward; every other integer, including garbage, reads as Inward, and
    /// the setter stores only 0 or 1.
    /// </summary>
    public RadarDirection RadarDirection { get => _radarDirection.Value == 1 ? RadarDirection.Outward : RadarDirection.Inward; set => _radarDirection.Value = value == RadarDirection.Outward ? 1 : 0; }
    public bool RadarPlayers { get => _radarPlayers.Value; set => _radarPlayers.Value = value; }
    public bool RadarObjects { get => _radarObjects.Value; set => _radarObjects.Value = value; }
    public bool RadarNpcs { get => _radarNpcs.Value; set => _radarNpcs.Value = value; }
    public float RadarLifetime { get => Bound(_radarLifetime.Value, 1.2f, .2f, 5f); set => _radarLifetime.Value = Bound(value, 1.2f, .2f, 5f); }
    /// <summary>
    /// The percent is defined relative to 1.2 s of RadarLifetime. The getter maps lifetime 0.6 to
    /// 50% and lifetime 5 (about 417%) to 100%. The setter multiplies by 0.012, so 50% stores 0.6 s
    /// and 10% is first raised to 25%, which stores 0.3 s.
    /// </summary>
    public float RadarTrailPercent { get => Bound(RadarLifetime / 1.2f * 100f, 100f, 25f, 100f); set => RadarLifetime = Bound(value, 100f, 25f, 100f) * .012f; }

    void InitializeTracking() {
        _dotShape = _category.CreateEntry("DotShape", 0);
        _radarDirection = _category.CreateEntry("RadarDirection", 0);
        _radarPlayers = _category.CreateEntry("RadarDetectPlayers", true);
        _radarObjects = _category.CreateEntry("RadarDetectObjects", true);
        _radarNpcs = _category.CreateEntry("RadarDetectNpcs", true);
        _radarSpacing = _category.CreateEntry("RadarDotSpacing", 0.4f);
        // 0.4 m was the former default; 0.8 m was short-lived and felt too sparse. Only replace
        // that exact legacy value, so a deliberately configured density is preserved.
        var density = _category.CreateEntry("RadarDensityRevision", 0);
        // The comparison uses a 0.0001 tolerance, so only a stored spacing of 0.8 is reset to 0.4.
        // The marker then stops the check from repeating.
        if (density.Value < 1) {
            if (Math.Abs(_radarSpacing.Value - 0.8f) < 0.0001f) _radarSpacing.Value = 0.4f;
            density.Value = 1;
        }
        _radarLifetime = _category.CreateEntry("RadarDotLifetime", 1.2f);
        // These radar settings are stored under "Continuous…" keys. Renaming the keys would make
        // existing files fall back to the defaults.
        _radarRange = _category.CreateEntry("ContinuousRange", 24f);
        _radarDuration = _category.CreateEntry("ContinuousDuration", 6f);
        _radarColor = _category.CreateEntry("ContinuousColor", 0);
        _impactGlow = _category.CreateEntry("ImpactSurfaceGlow", false);
        _impactGlowRadius = _category.CreateEntry("ImpactGlowRadius", 1f);
        _impactGlowLifetime = _category.CreateEntry("ImpactGlowLifetime", 2.5f);
        _shortcut = _category.CreateEntry("PulseShortcut", 0);
        _movementThreshold = _category.CreateEntry("MovementRevealSpeed", 3.2f);
        var playerDetection = _category.CreateEntry("PlayerDetectionRevision", 0);
        // This reads MovementThreshold, which is already bounded to 2.5..8, and raises it to at
        // least 3.2 exactly once. For example, a stored 2.6 becomes 3.2, while a stored 5 stays 5.
        if (playerDetection.Value < 1) { _movementThreshold.Value = Math.Max(3.2f, MovementThreshold); playerDetection.Value = 1; }
        _voiceRevealThreshold = _category.CreateEntry("CasualVoiceRevealThreshold", .012f);
        _voiceLoudThreshold = _category.CreateEntry("LoudVoiceRevealThreshold", .060f);
        _scanPlayerLife = _category.CreateEntry("ScanPlayerLifetime", .8f);
        _continuousSurroundings = _category.CreateEntry("ContinuousSurroundings", false);
        var surroundings = _category.CreateEntry("SurroundingsDefaultsRevision", 0);            // off for existing installations too
        // Unlike the other migrations, this one forces the flag off unconditionally on its first
        // run, whatever value the file held.
        if (surroundings.Value < 1) { _continuousSurroundings.Value = false; surroundings.Value = 1; }
        _desktopVoiceMeter = _category.CreateEntry("DesktopVoiceMeter", false);
        _vrVoiceMeter = _category.CreateEntry("VrVoiceMeter", false);
        var voiceMeters = _category.CreateEntry("VoiceMeterDefaultsRevision", 0);                           // optional for desktop and VR
        // Both meters are forced off once, regardless of the stored values. Later user choices
        // survive because the marker is then 1.
        if (voiceMeters.Value < 1) { _desktopVoiceMeter.Value = _vrVoiceMeter.Value = false; voiceMeters.Value = 1; }
        _surroundingsInterval = _category.CreateEntry("SurroundingsRefreshInterval", .4f);
        _playerRevealLife = _category.CreateEntry("PlayerRevealLifetime", 1.5f);
        _persistentPlayers = _category.CreateEntry("PersistentPlayerMarkers", true);
        _playerFootprints = _category.CreateEntry("RemotePlayerFootprints", true);
        _bulletTrails = _category.CreateEntry("BulletTrails", true);
        _playerRange = _category.CreateEntry("PlayerLocatorRange", 30f);
        // The former default made player locators extremely distant. Migrate exactly
        // that accidental default once; a shorter range chosen by the player is preserved.
        var locatorDefaults = _category.CreateEntry("LocalDetectionRangeRevision", 0);
        if (locatorDefaults.Value < 1) {
            // Any stored range of 3000 or more, and any non-finite value, is reset to 30, so a
            // shorter user-chosen range is untouched.
            if (_playerRange.Value >= 3000f || !float.IsFinite(_playerRange.Value))
                _playerRange.Value = 30f;
            locatorDefaults.Value = 1;
        }
        _runningReveal = _category.CreateEntry("RevealRunningPlayers", false);
        _detectionMargin = _category.CreateEntry("DetectionBeyondDots", 3f);
        _footprintLife = _category.CreateEntry("FootprintLifetime", 4f);
        _tracerLife = _category.CreateEntry("TracerLifetime", .6f);
        _tracerRange = _category.CreateEntry("TracerRange", 500f);
    }
}
