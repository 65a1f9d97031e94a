/*
 * Schedules and fades echo reveals, draws the footprints of allowed players, reads LabFusion voice
 * data through reflection, and shapes impact glows. EchoReveal keeps up to four overlapping fade
 * windows and reports the strongest one at a given time. FootprintRenderer keeps a timed history
 * of prints and redraws them each frame between Begin and End, showing only the owners passed to
 * Allow since the latest Begin. FusionBridge finds the LabFusion assembly, binds its voice
 * properties by name, and turns remote voice sources into echo events, gated by ScanCoverage.
 * ImpactGlowStyle is a set of pure functions that reject non-finite input.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
namespace Echolocation;
/// <summary>
/// Ring of four fade windows. Once all four slots are full, a new Schedule overwrites the oldest
/// window.
/// </summary>
internal sealed class EchoReveal {
	private readonly Window[] _windows = new Window[4];
	private int _next;
	internal void Schedule(float arrival, float lifetime, float strength) {
		// Non-finite input and a lifetime of zero or less are ignored. Otherwise lifetime is
		// clamped to 0.1–5 and strength to 0–1.
		if (float.IsFinite(arrival) && float.IsFinite(lifetime) && lifetime > 0 && float.IsFinite(strength)) {
			_windows[_next] = new() { Start = arrival, Duration = Math.Clamp(lifetime, .1f, 5), Strength = Math.Clamp(strength, 0, 1) };
			// The index wraps around, so the fifth call replaces the window written by the first.
			_next = (_next + 1) % _windows.Length;
		}
	}
	internal float Opacity(float now) {
		if (!float.IsFinite(now)) return 0;
		float alpha = 0;
		foreach (Window w in _windows) {
			float age = now - w.Start;
			// Slots that were never written or were cleared have Duration 0 and are skipped. The
			// fade is quadratic: with Duration 2, Strength 1 and age 1, f is 0.5 and alpha is
			// 0.25. Overlapping windows take the maximum, not the sum.
			if (w.Duration > 0 && age >= 0 && age < w.Duration) { float f = 1 - age / w.Duration; alpha = Math.Max(alpha, w.Strength * f * f); }
		}
		return alpha;
	}
	internal void Clear() {
		// Zeroing the array gives every slot Duration 0, so Opacity returns 0 until the next
		// Schedule.
		Array.Clear(_windows, 0, _windows.Length);
		_next = 0;
	}
	private struct Window { internal float Start, Duration, Strength; }
}
/// <summary>
/// Call order each frame is Begin, then Allow for each visible target, then Add for new steps, then
/// End, which builds and flushes the batch.
/// </summary>
internal sealed class FootprintRenderer : IDisposable {
	private readonly TimedHistory<Footprint> _prints = new(128);
	private readonly MarkerBatch _batch;
	private readonly Settings _settings;
	private readonly HashSet<int> _eligible = new();
	private Vector3 _eye;
	public FootprintRenderer(Settings settings, Action<string> warning) { _settings = settings; _batch = new(warning, false); }
	/// <summary>
	/// The eligible set is rebuilt every frame. Turning off PlayerFootprints also drops the stored
	/// history, so old prints do not come back when the option is turned on again.
	/// </summary>
	public void Begin(float now, Transform head) { _eye = head.position; _eligible.Clear(); _batch.Begin(now); if (!_settings.PlayerFootprints) _prints.Clear(); }
	public void Allow(PlayerTarget target) => _eligible.Add(target.Root.GetInstanceID());
	public void Add(float now, PlayerTarget target, Vector3 position, Vector3 normal, Vector3 forward, bool left)
		=> _prints.Add(new() { Position = position + normal * .018f, Normal = normal, Forward = forward, Owner = target.Root.GetInstanceID(), Left = left }, now, _settings.FootprintLifetime);
	public void End(float now) {
		if (!_settings.PlayerFootprints) return;
		// At most FootprintLimit prints are drawn. Index i counts from the newest, so the oldest
		// prints are the ones dropped. TryGetNewest also supplies the fade alpha.
		for (int i = 0; i < Math.Min(_prints.Count, _settings.FootprintLimit); i++)
			if (_prints.TryGetNewest(i, now, out Footprint f, out float alpha) && _eligible.Contains(f.Owner)) {
				Vector3 fd = Vector3.ProjectOnPlane(f.Forward, f.Normal).normalized;
				// If forward is almost parallel to the normal, the projection collapses. A
				// direction is then derived from the normal and the world right axis.
				if (fd.sqrMagnitude < .01f) fd = Vector3.Cross(f.Normal, Vector3.right).normalized;
				// The lateral axis is flipped for left feet, so the same outline mirrors into a
				// left or right sole.
				Vector3 lat = Vector3.Cross(f.Normal, fd).normalized * (f.Left ? -1 : 1);
				// Squaring alpha makes prints fade faster near the end of their life than a linear
				// fade would.
				Color line = new(.3f, .95f, 1, alpha * alpha * .85f), fill = new(.12f, .7f, 1, alpha * alpha * .22f);
				// The sole is filled as a triangle fan from the print centre and outlined edge by
				// edge. The modulo closes the loop from the last point back to the first.
				for (int v = 0; v < FootprintShape.Sole.Length; v++) {
					var a = FootprintShape.Sole[v]; var b = FootprintShape.Sole[(v + 1) % FootprintShape.Sole.Length];
					Vector3 pa = f.Position + lat * a.Lateral + fd * a.Forward, pb = f.Position + lat * b.Lateral + fd * b.Forward;
					_batch.Triangle(f.Position, pa, pb, fill); _batch.Line(pa, pb, .012f, line, _eye);
				}
				for (int t = 0; t < 4; t++) {
					// Four crossbars are drawn: one at the heel (-0.095) and three toward the toe,
					// at 0.06, 0.085 and 0.11 along the forward axis.
					float d = t == 0 ? -.095f : .035f + t * .025f; Vector3 center = f.Position + fd * d;
					_batch.Line(center - lat * .029f, center + lat * .029f, .009f, line, _eye);
				}
			}
		_batch.Flush();
	}
	public void Reset() { _prints.Clear(); _eligible.Clear(); _batch.Reset(); }
	public void Dispose() { Reset(); _batch.Dispose(); }
	private struct Footprint { public Vector3 Position, Forward, Normal; public int Owner; public bool Left; }
}
/// <summary>
/// Twelve outline points of a sole, given as lateral and forward offsets from the print centre.
/// Forward runs from -0.15 at the heel to 0.175 at the toe.
/// </summary>
internal static class FootprintShape {
	public static readonly (float Lateral, float Forward)[] Sole = [(-.035f, -.150f),
		(.040f, -.150f), (.050f, -.085f), (.033f, -.010f), (.064f, .075f),
		(.052f, .140f), (.016f, .175f), (-.032f, .160f), (-.060f, .100f),
		(-.040f, .035f), (-.030f, -.025f), (-.045f, -.090f)];
}
// Version-tolerant LabFusion bridge. Fusion voice packets provide remote
// occupancy/amplitude; the shared head-scan occlusion gate controls revelation.
internal sealed class FusionBridge {
	/// <summary>
	/// Everything from LabFusion is reached through reflection and delegates held in these fields.
	/// A field stays null whenever its binding failed.
	/// </summary>
	private readonly Settings _settings; private readonly ScanCoverage _coverage; private PropertyInfo? _sourceAmplitude; private readonly Action<string> _warning;
	internal bool LocalLevelAvailable { get; private set; }
	private Func<float>? _localAmplitude;
	/// <summary>
	/// True when Fusion is not loaded, or when it is bound and has no server. If the getter throws,
	/// the answer is false.
	/// </summary>
	internal bool CanUseStandalone { get { try { return !Present || (!_failed && _hasServer != null && !_hasServer()); } catch { return false; } } }
	private Func<bool>? _hasServer, _isMuted, _isDeafened, _canTalk;
	private Func<byte>? _localID;
	private PropertyInfo? _manager, _voices, _sourcePlaying, _sourceID, _sourceAudio;
	internal string Status { get; private set; } = "Standalone microphone";
	internal string Diagnostics => $"Fusion {_build}; local={Status}; remote={_remoteFailure ?? (Present ? "ready" : "not loaded")}; sources={_remoteSources}, covered={_coveredSources}, speaking={_speakingSources}, peak={_remotePeak:F4}; {_playbackStatus}";
	internal bool Present { get; private set; }
	private float _nextDiscovery, _now, _nextRuntimeWarning;
	private bool _failed;
	private string? _localFailure, _remoteFailure, _build = "not loaded";
	private readonly VoicePlaybackScope _playback = new();
	private int _remoteSources, _coveredSources, _speakingSources;
	private float _remotePeak;
	private string _playbackStatus = "native audio properties available";
	private readonly Dictionary<int, RemoteVoiceState> _voiceGates = new();
	private readonly HashSet<int> _seenSources = new();
	private readonly List<int> _expiredSources = new();
	private readonly Dictionary<int, float> _audioRetry = new();
	private readonly Il2CppStructArray<float> _outputSamples = new(512);
	private sealed class RemoteVoiceState {
		internal readonly PulseGate Gate = new();
		internal readonly VoiceLevelHold Level = new();
	}
	internal FusionBridge(Settings settings, Action<string> warning, ScanCoverage coverage) { _settings = settings; _coverage = coverage; _warning = warning; }
	internal void Discover(float now) {
		_now = now;
		// Once bound and not failed, discovery stops. Otherwise the assembly scan repeats every
		// second, or every 10 seconds after a failure.
		if (Present && !_failed || now < _nextDiscovery) return;
		_nextDiscovery = now + (_failed ? 10 : 1);
		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) if (string.Equals(assembly.GetName().Name, "LabFusion", StringComparison.Ordinal)) { Bind(assembly); return; }
	}
	internal void Bind(Assembly assembly) {
		Present = true; _build = assembly.GetName().Name + " " + assembly.GetName().Version;
		_localFailure = _remoteFailure = null;
		// Failure of the core types (VoiceInfo, NetworkInfo, mute and deafen) disables the bridge
		// through Fail. The local and remote groups each fail on their own and only record a
		// failure message.
		try {
			Type info = RequiredType(assembly, "LabFusion.Voice.VoiceInfo");
			_hasServer = StaticGetter<bool>(RequiredType(assembly, "LabFusion.Network.NetworkInfo"), "HasServer");
			_isMuted = StaticGetter<bool>(info, "IsMuted"); _isDeafened = StaticGetter<bool>(info, "IsDeafened");
			_failed = false;
			try {
				_localAmplitude = StaticGetter<float>(info, "VoiceAmplitude"); _canTalk = StaticGetter<bool>(info, "CanTalk"); _manager = info.GetProperty("VoiceManager", BindingFlags.Public | BindingFlags.Static);
			} catch (Exception ex) { _localFailure = ex.GetBaseException().Message; _warning("Fusion local voice binding unavailable (" + _build + "): " + _localFailure); }
			try {
				Type sources = RequiredType(assembly, "LabFusion.Voice.VoiceSourceManager"), source = RequiredType(assembly, "LabFusion.Voice.VoiceSource");
				_localID = StaticGetter<byte>(RequiredType(assembly, "LabFusion.Player.PlayerIDManager"), "LocalSmallID");
				_voices = RequiredProperty(sources, "ActiveVoices"); _sourcePlaying = RequiredProperty(source, "Playing"); _sourceID = RequiredProperty(source, "ID"); _sourceAudio = RequiredProperty(source, "AudioSource"); _sourceAmplitude = source.GetProperty("Amplitude");
			} catch (Exception ex) { _remoteFailure = ex.GetBaseException().Message; _warning("Fusion remote voice binding unavailable (" + _build + "): " + _remoteFailure); }
			Status = _localFailure == null ? "Fusion detected; microphone follows Fusion voice chat" : "Fusion local voice API unavailable";
		} catch (Exception ex) { Fail(ex); }
	}
	// Read Fusion's local voice meter without retaining platform objects.
	internal float ReadLocalLevel() {
		// Cleared first, so every early return and every exception leaves it false.
		LocalLevelAvailable = false;
		if (!Present || _failed || _localFailure != null) return 0;
		try {
			// A null VoiceManager counts the same as having no session.
			if (_hasServer?.Invoke() != true || (_manager != null && _manager.GetValue(null) == null)) { Status = "Fusion: join a session and enable voice chat for mic echoes"; return 0; }
			// A missing delegate gives null, and null is not false, so the local level is treated
			// as muted.
			if (_isMuted?.Invoke() != false) { Status = "Fusion: microphone echoes follow voice mute/deafen settings"; return 0; }
			Status = "Fusion microphone meter (voice chat)";
			if (_canTalk?.Invoke() == true) { LocalLevelAvailable = true; return VoiceSignal.FromFusion(_localAmplitude?.Invoke() ?? 0); }
			Status = "Fusion: microphone input unavailable; check app permission and Fusion input device";
			return 0;
		} catch (Exception ex) { LocalLevelAvailable = false; Status = "Fusion microphone data unavailable; retrying"; WarnRuntime(ex); return 0; }
	}
	/// <summary>
	/// Each call recounts the diagnostics and emits a Voice event whenever a source's pulse gate
	/// fires. Sources that are not seen again lose their gate and retry state.
	/// </summary>
	internal void TickRemote(float now, Vector3 head, Action<EchoEvent> emit, Action<EchoEvent>? observeSound = null, bool createEchoes = true) {
		_now = now; _remoteSources = _coveredSources = _speakingSources = 0; _remotePeak = 0;
		if (!Present || _failed || _remoteFailure != null) { _voiceGates.Clear(); _audioRetry.Clear(); _playback.Reset(); return; }
		try {
			// With no server, while deafened, or without a readable voice list, all per-source
			// state is dropped.
			if (_hasServer?.Invoke() != true || _isDeafened?.Invoke() != false || _voices?.GetValue(null) is not IList voices) { _voiceGates.Clear(); _audioRetry.Clear(); _playback.Reset(); return; }
			_seenSources.Clear(); _playback.Begin(); int localSource = _localID?.Invoke() ?? -1;
			float range = Math.Min(_settings.WorldRange, _settings.PlayerRange);
			// Only the first 128 sources are examined. An exception on one source only skips that
			// source.
			for (int i = 0; i < Math.Min(voices.Count, 128); i++) try {
				if (voices[i] is not UnityEngine.Component component || component == null) continue;
				int source = Convert.ToInt32(_sourceID!.GetValue(voices[i]));
				// Source IDs outside 0–255 and the local player's own ID are skipped.
				if (source < 0 || source > 255 || source == localSource || _sourceAudio!.GetValue(voices[i]) is not AudioSource audio || audio == null) continue;
				int remote = component.GetInstanceID(); _seenSources.Add(remote); _remoteSources++;
				// Coverage gain comes from the head-scan occlusion check, using the smaller of the
				// world and player ranges.
				Vector3 p = component.transform.position; float gain = _coverage.Gain(now, p.x, p.y, p.z, head.x, head.y, head.z, range, _settings.DetectionMargin); float source3d = 1, volume = 1; bool audible = true;
				try {
					// Playback properties are read only when no retry is pending for this source.
					// While a retry is pending, the source is only kept in the playback scope.
					if (!_audioRetry.TryGetValue(remote, out float retryAt) || now >= retryAt) { source3d = _playback.Apply(audio, gain); audible = !audio.mute && (!AudioListener.pause || audio.ignoreListenerPause); volume = audio.ignoreListenerVolume ? 1 : Math.Clamp(AudioListener.volume, 0, 1); _audioRetry.Remove(remote); }
					else _playback.Keep(audio);
				}
				catch (Exception ex) when (RuntimePlatformInfo.Standalone) { _playbackStatus = "Quest audio property unavailable; Fusion packet detection active"; _audioRetry[remote] = now + 5; WarnRuntime(ex, "Quest voice playback property unavailable; keeping Fusion packet detection: "); }
				// A source must be covered, enabled, spatially audible, have nonzero volume, be
				// unmuted and be playing. Otherwise its gate is removed, so it starts fresh next
				// time.
				if (gain > .01f) _coveredSources++; if (!createEchoes || !_settings.FusionVoiceEnabled || gain <= .01f || source3d <= 0 || volume <= 0 || !audible || _sourcePlaying!.GetValue(voices[i]) is not bool playing || !playing) { _voiceGates.Remove(remote); continue; }
				float level;
				// Fusion's own amplitude is preferred. If it is unavailable, the level falls back
				// to the RMS of 512 output samples.
				if (_sourceAmplitude?.GetValue(voices[i]) is float amplitude && float.IsFinite(amplitude)) level = VoiceSignal.FromFusion(amplitude);
				else if (!audio.isPlaying) { _voiceGates.Remove(remote); continue; }
				else { _outputSamples.AsSpan().Clear(); audio.GetOutputData(_outputSamples, 0); level = VoiceSignal.Rms(_outputSamples.AsSpan()); }
				if (!_voiceGates.TryGetValue(remote, out RemoteVoiceState? state)) _voiceGates[remote] = state = new();
				level = state.Level.Sample(now, Sanitize(level)); if (level > 0) _speakingSources++; _remotePeak = Math.Max(_remotePeak, level);
				// Strength reaches full at four times the threshold. With threshold 0.1, a level
				// of 0.2 gives 0.2 / 0.4 = 0.5, then scaled by gain.
				float threshold = _settings.VoiceRevealThreshold; var heard = new EchoEvent(p, Mathf.Clamp01(level / Math.Max(.01f, threshold * 4)) * gain, EchoKind.Voice, now, source, audio, null, null, level);
				if (level >= _settings.VoiceRevealThreshold && observeSound != null) observeSound(heard);
				// The gate limits emitted echoes through MicCooldown, while observeSound sees
				// every level at or above the threshold.
				if (state.Gate.TryFire(now, level, threshold, _settings.MicCooldown)) emit(heard);
			} catch (Exception ex) { WarnRuntime(ex); }
			_playback.End(); _expiredSources.Clear();
			// Keys are gathered into a list first so the dictionary is not changed while it is
			// being enumerated.
			foreach (int remote in _voiceGates.Keys) if (!_seenSources.Contains(remote)) _expiredSources.Add(remote);
			foreach (int remote in _expiredSources) _voiceGates.Remove(remote);
			_expiredSources.Clear();
			foreach (int remote in _audioRetry.Keys) if (!_seenSources.Contains(remote)) _expiredSources.Add(remote);
			foreach (int remote in _expiredSources) _audioRetry.Remove(remote);
			// The Quest status message clears once no source has a retry pending.
			if (_audioRetry.Count == 0) _playbackStatus = "native audio properties available";
		} catch (Exception ex) { _playback.Reset(); _voiceGates.Clear(); WarnRuntime(ex); }
	}
	internal void Reset() {
		_playback.Reset(); LocalLevelAvailable = false; _remoteSources = _coveredSources = _speakingSources = 0; _remotePeak = 0; _playbackStatus = "native audio properties available"; _voiceGates.Clear(); _seenSources.Clear(); _expiredSources.Clear(); _audioRetry.Clear(); _nextRuntimeWarning = 0;
		// A temporary startup race must not permanently disable the intended
		// Fusion remote sensing path; a successfully bound implementation remains bound.
		if (_failed || _localFailure != null || _remoteFailure != null) { Present = false; _failed = false; _nextDiscovery = 0; }
	}
	/// <summary>
	/// Only the core binding reaches this point. Once failed, local reads return 0 and TickRemote
	/// returns early until Reset or a rebind.
	/// </summary>
	private void Fail(Exception error) { _failed = true; Status = "Fusion voice API unavailable; microphone left to Fusion"; _warning("Fusion voice integration disabled: " + error.GetBaseException().Message); }
	private void WarnRuntime(Exception error, string message = "Skipped unavailable Fusion voice data; will retry: ") {
		// Runtime warnings are sent at most once every 10 seconds.
		if (_now >= _nextRuntimeWarning) { _nextRuntimeWarning = _now + 10; _warning(message + error.GetBaseException().Message); }
	}
	private static Type RequiredType(Assembly assembly, string name) => assembly.GetType(name, true)!;
	private static PropertyInfo RequiredProperty(Type type, string name) => type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) ?? throw new MissingMemberException(type.FullName, name);
	/// <summary>
	/// Only for static getters. The delegate has no target, and a missing property throws
	/// MissingMemberException.
	/// </summary>
	private static Func<T> StaticGetter<T>(Type type, string name) => RequiredProperty(type, name).GetMethod!.CreateDelegate<Func<T>>();
	private static float Sanitize(float level) => !float.IsFinite(level) ? 0 : Mathf.Clamp01(level);
}
internal static class ImpactGlowStyle {
	public static bool Enabled(bool mod, bool option, ScanMode mode) => mod && option && mode == ScanMode.EchoLocation;
	public static float Alpha(float distance, float radius, float age, float lifetime) {
		// Any non-finite or out-of-range input yields 0, including points at or beyond the radius
		// and ages at or past the lifetime.
		if (!float.IsFinite(distance) || !float.IsFinite(radius) || !float.IsFinite(age) || !float.IsFinite(lifetime) || distance < 0 || radius <= 0 || lifetime <= 0 || age < 0 || age >= lifetime || distance >= radius) return 0;
		float edge = 1 - distance / radius, life = 1 - age / lifetime;
		// Smoothstep across the radius, a quadratic fade over life, and a 0.06 fade-in. For
		// distance 0.5, radius 1, age 0.03 and lifetime 1: 0.5 × 0.9409 × 0.5 ≈ 0.235.
		return edge * edge * (3 - 2 * edge) * life * life * Math.Clamp(age / .06f, 0, 1);
	}
	/// <summary>
	/// A sample counts as on the surface only within the radius, within 0.06 depth, and with normal
	/// agreement of at least 0.94.
	/// </summary>
	public static bool SurfaceSample(float distance, float radius, float depth, float normalAgreement)
		=> float.IsFinite(distance) && float.IsFinite(radius) && float.IsFinite(depth) && float.IsFinite(normalAgreement)
		&& distance >= 0 && radius > 0 && distance <= radius && Math.Abs(depth) <= .06f && normalAgreement >= .94f;
}
