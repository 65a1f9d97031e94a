/*
 * Drives the echo visuals from MelonLoader's callbacks. Once the player head and rig are present,
 * active and past the startup gate, it builds the gameplay components, then each frame polls the
 * microphone, footsteps, world audio and controller shortcuts, and renders in LateUpdate.
 * Automatic detections land in per-kind pending slots through Emit, and FlushInput releases at
 * most one per pulse interval, rotating among sources; manual pulses go straight to the renderer
 * under the same timer. ResetState drops per-rig state on disable, mode change, scene load or rig
 * swap, and DisposeRuntime tears the components down.
 */
using BoneLib;
using BoneLib.BoneMenu.UI;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Echolocation.EcholocationMod), "EchoLocation-MM", "2.5.6", "SyneRex")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Echolocation;
public sealed class EcholocationMod : MelonMod
{
   private readonly StartupGate _startup = new();
   private readonly ScanCoverage _coverage = new();
   private readonly PulseShortcutInput _shortcut = new();
   /// <summary>
   /// Counts, pending echoes and their flags are indexed by EchoKind value; Diagnostics reads index
   /// 0 as manual, 1 microphone, 2 footsteps, 3 world and 4 voice.
   /// </summary>
   private readonly int[] _counts = new int[5];
   private readonly EchoEvent[] _pending = new EchoEvent[5];
   private readonly bool[] _hasPending = new bool[5];
   private int _inputCursor = 1; // first source for the first interval
   private readonly DoubleClapGesture _clap = new();
   private Settings? _settings;
   private bool _runtimeReady;
   private bool _runtimeFailed;
   private bool _stopping;
   private bool _gunHooked;
   private ImpactSurfaceGlow? _impactGlow;
   private EchoRenderer? _renderer;
   private MicrophoneInput? _microphone;
   private WorldSoundInput? _world;
   private ObjectSoundSources? _objectSources;
   private WorldAudioMonitor? _worldMonitor;
   private LocomotionInput? _locomotion;
   private MenuPage? _menu;
   private PulseAudio? _audio;
   private BulletTrails? _bulletTrails;
   private DesktopVoiceMeter? _voiceMeter;
   private DesktopVoiceMeter? _vrVoiceMeter;
   /// <summary>
   /// These delegates are created once, so per-frame Tick calls reuse them instead of converting
   /// the method group, which would allocate a new delegate each time.
   /// </summary>
   private System.Action<EchoEvent>? _emit;
   private System.Action<EchoEvent>? _observeSound;
   private Transform? _head;
   private Transform? _rigRoot;
   private bool _active;
   /// <summary>
   /// Unscaled time before which Warn drops further warnings.
   /// </summary>
   private float _nextWarning;

   // Real pulse timer shared by manual, clap, footstep and world/NPC input.
   private float _nextPulse;
   /// <summary>
   /// Counts pulses the renderer accepted from the controller shortcut or double clap; it is only
   /// reported in Diagnostics.
   /// </summary>
   private int _clapPulseCount;

   public override void OnInitializeMelon()
   {
      // Only settings, menu and delegates are created here; everything that touches the scene
      // waits for EnsureRuntime.
      _settings = new Settings();
      _menu = new(_settings, this, Warn);
      _emit = Emit;
      _observeSound = ObserveSound;
      LoggerInstance.Msg(
         "EchoLocation-MM 2.5.6 loaded. Sound-only EchoLocation by default; optional Continuous Surroundings in Performance. Optional voice display in General; normal speech reveals, loud speech brightens. LiDAR: double right grip.");
      LoggerInstance.Msg(
         "Visuals are local. Mic loudness is measured in memory only; no audio is saved or sent by this mod.");
      Save();
   }

   // Gameplay input, renderers and the BoneLib gun hook wait for a confirmed
   // stable loaded rig. Manager creation never happens in the loader generation.
   private bool EnsureRuntime()
   {
      // The build runs once per successful bootstrap. After a failure it stays off until
      // SetEnabled(true) clears _runtimeFailed, and it never runs while unloading.
      if (_runtimeReady) return true;
      if (_runtimeFailed || _stopping) return false;
      try
      {
         _renderer = new(_settings!, Warn, _coverage);
         _microphone = new(_settings!, Warn, _coverage);
         _objectSources = new(Warn);
         // _world receives the object-sources capture method, so _objectSources is built first.
         _world = new(_settings!, Warn, _objectSources.Capture);
         _locomotion = new(_settings!);
         _audio = new(Warn);
         _bulletTrails = new(_settings!, Warn);
         _impactGlow = new(_settings!, () => _active ? _head : null, Warn);
         // Links the impact glow into the renderer before the runtime is marked ready.
         _renderer.ImpactDots = _impactGlow;
         _voiceMeter = new(_settings!, false);
         _vrVoiceMeter = new(_settings!, true);
         // BoneLib's post-fire hook is the bullet-trail source; _gunHooked lets
         // a failed bootstrap unsubscribe before a retry.
         Hooking.OnPostFireGun += OnGunShot;
         _gunHooked = true;
         _worldMonitor = new(RegisterWorldPlayback, Warn);
         _runtimeReady = true;
         LoggerInstance.Msg("Gameplay components ready after stable player rig.");
         LoggerInstance.Msg("Runtime: " + RuntimePlatformInfo.Describe());
         return true;
      }
      catch (System.Exception ex)
      {
         // If any step throws, whatever was built is disposed and the mod is disabled and saved,
         // so the bootstrap is not retried on every following frame.
         DisposeRuntime();
         _runtimeFailed = true;
         _settings!.Enabled = false;
         Save();
         Warn("Gameplay initialization stopped safely: " + ex.Message + ". Toggle On/Off to retry after loading.");
         return false;
      }
   }

   private void DisposeRuntime()
   {
      // _gunHooked guards the unsubscribe; null parts are skipped so a deinit
      // after a failed bootstrap disposes the partial construction too.
      _active = _runtimeReady = false;
      if (_gunHooked)
      {
         Hooking.OnPostFireGun -= OnGunShot;
         _gunHooked = false;
      }
      DisposeQuietly(_voiceMeter);
      DisposeQuietly(_vrVoiceMeter);
      DisposeQuietly(_impactGlow);
      DisposeQuietly(_bulletTrails);
      DisposeQuietly(_worldMonitor);
      DisposeQuietly(_microphone);
      DisposeQuietly(_world);
      DisposeQuietly(_renderer);
      DisposeQuietly(_audio);
      // The shader bundle is released through a static call, since no field holds it.
      try { QuestShaderBundle.Dispose(); }
      catch (System.Exception ex) { LoggerInstance.Warning("Shader cleanup: " + ex.Message); }
      // Fields are nulled after disposal so EnsureRuntime builds fresh objects and the
      // null-conditional calls in ResetState skip them.
      _voiceMeter = null;
      _vrVoiceMeter = null;
      _impactGlow = null;
      _bulletTrails = null;
      _worldMonitor = null;
      _microphone = null;
      _world = null;
      _renderer = null;
      _audio = null;
      _objectSources = null;
      _locomotion = null;
   }

   public override void OnUpdate()
   {
      // _settings is null only before OnInitializeMelon; _stopping blocks frames once deinit has
      // begun.
      if (_settings == null || _stopping) return;
      _menu!.EnsureBuilt();

      if (_settings.DesktopHotkeys)
      {
         // Hotkeys are read even outside gameplay; ManualPulse itself ignores F5 unless the mod is
         // active.
         if (Input.GetKeyDown(KeyCode.F6)) SetEnabled(!_settings.Enabled);
         if (Input.GetKeyDown(KeyCode.F5)) ManualPulse();
      }

      Transform? head = null, rigRoot = null;
      // Player accessors can throw while the rig is torn down. Any failure leaves head or rigRoot
      // null, which counts as not ready.
      try
      {
         head = Player.Head;
         if (Player.RigManager != null) rigRoot = Player.RigManager.transform;
      }
      catch (System.Exception) { }

      // Nothing gameplay-side runs in the main menu or the scene transition.
      bool gameplayReady = head != null && rigRoot != null && head.gameObject.activeInHierarchy
         && rigRoot.gameObject.activeInHierarchy;
      if (!_settings.Enabled || !gameplayReady)
      {
         // Partial gestures and startup progress are discarded so nothing carries over into the
         // next rig.
         _clap.Reset();
         _startup.Reset();
         _shortcut.Reset();
         if (_active) ResetState();
         return;
      }

      // A different head or rig object while active means the rig was replaced, so the old state
      // is dropped before the gate checks the new instance IDs.
      if (_active && (_head != head || _rigRoot != rigRoot)) ResetState();
      // The startup gate must approve these exact instance IDs before components are built; until
      // then the frame does nothing more.
      if (!_startup.Ready(Time.unscaledTime, head!.GetInstanceID(), rigRoot!.GetInstanceID())
         || !EnsureRuntime()) return;
      _head = head;
      _rigRoot = rigRoot;
      _active = true;

      float now = Time.unscaledTime;
      ReadPulseShortcut(now, head);
      // Only EchoLocation mode runs continuous detection; the scanner modes tick only the
      // microphone and then return.
      bool continuousDetection = _settings.Mode == ScanMode.EchoLocation;
      try
      {
         // Each input runs in its own try, so a failing source only warns and the others still run
         // this frame.
         _microphone!.Tick(now, head.position, _emit!, _observeSound!, !continuousDetection);
      }
      catch (System.Exception ex)
      {
         Warn("Microphone/voice input: " + ex.Message);
      }
      if (!continuousDetection) return;
      try
      {
         if (_settings.Mode == ScanMode.EchoLocation)
            _locomotion!.Tick(now, head, rigRoot, _emit!);
      }
      catch (System.Exception ex)
      {
         Warn("Footstep input: " + ex.Message);
      }

      // Poll before advancing pending world events so a reused AudioSource
      // cannot erase an in-flight render context captured this frame.
      try
      {
         // With world sound off, the monitor is reset instead of ticked.
         if (_settings.WorldSoundEnabled) _worldMonitor!.Tick(now);
         else _worldMonitor?.Reset();
      }
      catch (System.Exception ex)
      {
         Warn("World playback monitoring: " + ex.Message);
      }
      try
      {
         _world!.Tick(now, head.position, _emit!, _observeSound!);
      }
      catch (System.Exception ex)
      {
         Warn("World sound input: " + ex.Message);
      }

      // This runs last so detections gathered from every source this frame compete for the same
      // interval.
      FlushInput(now);
   }

   public override void OnLateUpdate()
   {
      // Nothing renders until the runtime exists. The voice meters still tick while inactive and
      // receive the active flag instead.
      if (_stopping || !_runtimeReady) return;
      // The meter runs after every player movement and camera update and reads
      // the frame's final head position.
      if (_voiceMeter != null && _settings != null)
      {
         try { _voiceMeter.Tick(Time.unscaledTime, _active && _head != null, _microphone); }
         catch (System.Exception ex) { Warn("Desktop voice meter: " + ex.Message); }
         try { _vrVoiceMeter!.Tick(Time.unscaledTime, _active && _head != null, _microphone); }
         catch (System.Exception ex) { Warn("VR voice meter: " + ex.Message); }
      }
      // The surface renderers run only during active, enabled play with a known head.
      if (!_active || !_settings!.Enabled || _head == null) return;
      try { _impactGlow!.Tick(Time.unscaledTime, Player.RigManager, _renderer!.ImpactTargets); }
      catch (System.Exception ex) { Warn("Impact glow renderer: " + ex.Message); }
      try
      {
         _renderer!.Tick(Time.unscaledTime, _head, _rigRoot);
      }
      catch (System.Exception ex)
      {
         Warn("Surface renderer: " + ex.Message);
      }
      try { _bulletTrails!.Tick(Time.unscaledTime, _head); }
      catch (System.Exception ex) { Warn("Bullet trail renderer: " + ex.Message); }
   }

   // Every scene transition drops the active state; the next scene passes
   // the startup gate again.
   public override void OnSceneWasLoaded(int buildIndex, string sceneName)
   {
      // _settings is null only before initialization, when there is nothing to reset.
      if (_settings != null) ResetState();
   }

   public override void OnDeinitializeMelon()
   {
      // _stopping is raised first so OnUpdate, EnsureRuntime and OnLateUpdate stop touching
      // components while they are disposed.
      _stopping = true;
      ResetState();
      DisposeRuntime();
      if (_settings != null) Save();
   }

   internal void SetEnabled(bool enabled)
   {
      _settings!.Enabled = enabled;
      if (enabled) _runtimeFailed = false; // explicit retry after a failed bootstrap
      if (!enabled) ResetState();
      Save();
   }

   internal void SetMode(ScanMode mode)
   {
      // Re-selecting the current mode must not flush every dot or cancel a
      // pending pulse. A real change gets one fresh frame under the new mode.
      if (_settings!.Mode == mode) return;
      _settings.Mode = mode;
      ResetState();
      Save();
   }

   internal void SetBlackout(bool enabled)
   {
      _settings!.Blackout = enabled;
      Save();
   }

   internal void SetDoubleClap(bool enabled)
   {
      _settings!.DoubleClapEnabled = enabled;
      // A clap setting change restarts the gesture, so a half-finished clap is not judged by the
      // new values.
      _clap.Reset();
      Save();
   }

   internal void SetClapDistance(float distance)
   {
      _settings!.ClapContactDistance = distance;
      _clap.Reset();
      Save();
   }

   internal void SetPulseSound(bool enabled)
   {
      _settings!.PulseSoundEnabled = enabled;
      // Turning sound off also stops the pulse audio.
      if (!enabled) _audio?.Stop();
      Save();
   }

   internal void TestPulseSound()
   {
      // Plays only once gameplay components are ready and active.
      if (!_runtimeReady || !_active) return;
      _audio!.PlayPulse(_settings!.PulseSoundVolume);
   }

   // Bound to BoneLib's post-fire gun hook.
   private void OnGunShot(Il2CppSLZ.Marrow.Gun gun)
   {
      // Shots are ignored unless a rig is active, even though the hook stays subscribed for the
      // runtime's lifetime.
      if (!_active || _settings == null || !_settings.Enabled || _head == null) return;
      try
      {
         _bulletTrails!.RecordShot(gun, Time.unscaledTime, _head, _rigRoot);
      }
      catch (System.Exception ex)
      {
         Warn("Bullet trail: " + ex.Message);
      }
   }

   // Controller pulse shortcut. Its controls are read only while the stable
   // rig is active; a double-clap binding is handed to ReadClapGesture.
   private void ReadPulseShortcut(float now, Transform head)
   {
      var shortcut = _settings!.ActiveShortcut;
      // An inactive or disabled shortcut resets both gesture trackers, so resuming later starts
      // from scratch.
      if (!_settings.ShortcutActive || shortcut == PulseShortcut.Disabled)
      {
         _shortcut.Reset();
         _clap.Reset(); // disabled before the hold window closed: start fresh
         return;
      }
      if (shortcut == PulseShortcut.DoubleClap)
      {
         _shortcut.Reset();
         ReadClapGesture(now, head);
         return;
      }
      _clap.Reset(); // a pulse binding abandons any clap window in mid-gesture
      try
      {
         var rig = Player.ControllerRig;
         var left = Player.LeftController;
         var right = Player.RightController;
         var ui = Player.UIRig;
         var menu = GUIMenu.Instance;
         var xr = MarrowGame.xr;
         var leftXr = xr?.LeftController;
         var rightXr = xr?.RightController;
         // Native polling runs only while the rig owns control and no UI
         // surface is open.
         bool potentialPose = rig != null && !rig.IsPaused
            && left != null && right != null && left.isActiveAndEnabled
            && right.isActiveAndEnabled && leftXr != null && rightXr != null;
         // The popup menu counts as open even when the pose is unusable; the GUI menu is checked
         // only when the pose is otherwise valid.
         bool uiOpen = ui != null && ui.popUpMenu != null && ui.popUpMenu.isActive;
         if (potentialPose)
            uiOpen |= menu != null && menu.gameObject.activeInHierarchy;
         bool allowed = potentialPose && !uiOpen;
         // Each button is ANDed with allowed. Short-circuit evaluation means the XR controllers
         // are read, and dereferenced, only when they are known non-null and no UI is open.
         if (_shortcut.Tick(now, shortcut,
            allowed,
            allowed && leftXr!.AButton, allowed && leftXr.BButton,
            allowed && leftXr.TriggerButton, allowed && rightXr!.TriggerButton,
            allowed && rightXr.GripButton))
         {
            // In LiDAR mode the shortcut fires a sweep along the head's forward direction, also
            // passing the rig's facing; other modes fire a clap pulse. The count and sound follow
            // only when the renderer accepts it.
            if (_settings.Mode == ScanMode.LiDAR
               ? _renderer!.EnqueueLidar(head.position, head.forward, now,
                  _rigRoot != null ? _rigRoot.forward : Vector3.forward)
               : _renderer!.EnqueueClap(head.position, now))
            {
               _clapPulseCount++;
               if (_settings.PulseSoundEnabled) _audio!.PlayPulse(_settings.PulseSoundVolume);
            }
         }
      }
      catch (System.Exception ex)
      {
         // Any partial hold state is dropped after an error.
         _shortcut.Reset();
         Warn("Pulse shortcut: " + ex.Message);
      }
   }

   private void ReadClapGesture(float now, Transform head)
   {
      if (!_settings!.DoubleClapEnabled) { _clap.Reset(); return; }
      try
      {
         var rig = Player.ControllerRig;
         var left = Player.LeftController;
         var right = Player.RightController;
         var ui = Player.UIRig;
         var menu = GUIMenu.Instance;

         // Treat paused, hand-less or holding hands as unknown, not released.
         // Reset also withdraws a pending timestamp.
         bool uiOpen = ui != null && ui.popUpMenu != null && ui.popUpMenu.isActive;
         if (uiOpen || menu != null && menu.gameObject.activeInHierarchy
            || rig == null || rig.IsPaused || left == null || right == null
            || !left.isActiveAndEnabled || !right.isActiveAndEnabled || !Player.HandsExist
            || Player.LeftHand.HasAttachedObject() || Player.RightHand.HasAttachedObject()
            // Both index buttons held at once is not a clap.
            || Player.LeftHand._indexButton && Player.RightHand._indexButton)
         { _clap.Reset(); return; }

         // Tick returns true only on a completed double clap. On other frames, a detected contact
         // just plays the clap sound.
         if (!_clap.Tick(now, left.transform.position, right.transform.position, true, _settings.ClapContactDistance))
         {
            if (_clap.ContactDetected && _settings.PulseSoundEnabled) _audio!.PlayClap(_settings.PulseSoundVolume);
            return;
         }

         // Pulse from the rig's first active camera, falling back to the head.
         var pulseOrigin = head;
         if (rig.cameras != null)
         {
            foreach (var camera in rig.cameras)
            {
               if (camera != null && camera.isActiveAndEnabled)
               {
                  pulseOrigin = camera.transform;
                  break;
               }
            }
         }

         if (_renderer!.EnqueueClap(pulseOrigin.position, now))
         {
            _clapPulseCount++;
            if (_settings.PulseSoundEnabled) _audio!.PlayPulse(_settings.PulseSoundVolume);
         }
      }
      catch (System.Exception ex)
      {
         _clap.Reset();
         Warn("Double-clap input: " + ex.Message);
      }
   }

   internal void ManualPulse()
   {
      // The request is ignored unless the mod is enabled, active and built.
      if (!_settings!.Enabled || !_active || !_runtimeReady) return;
      try
      {
         var head = Player.Head;
         if (head != null)
         {
            // Each mode maps the request to its own renderer action. EchoLocation sends a
            // full-strength Manual echo through Emit, which skips the pending slots but still
            // honors _nextPulse.
            if (_settings.Mode == ScanMode.Radar) _renderer!.RestartRadar();
            else if (_settings.Mode == ScanMode.Sonar) _renderer!.EnqueueSonar(head.position, Time.unscaledTime);
            else if (_settings.Mode == ScanMode.LiDAR)
            {
               // The sound plays only when the LiDAR sweep is accepted.
               if (_renderer!.EnqueueLidar(head.position, head.forward, Time.unscaledTime,
                  _rigRoot != null ? _rigRoot.forward : Vector3.forward)
                  && _settings.PulseSoundEnabled) _audio!.PlayPulse(_settings.PulseSoundVolume);
            }
            else if (_settings.Mode == ScanMode.EchoLocation) Emit(
               new EchoEvent(head.position, 1, EchoKind.Manual, Time.unscaledTime));
         }
      }
      catch (System.Exception ex)
      {
         Warn("Manual pulse needs a loaded player rig: " + ex.Message);
      }
   }

   internal void RestartMicrophone()
   {
      _microphone?.Restart();
   }

   internal void Diagnostics()
   {
      // Diagnostics reads the components, so it stops here while they do not exist.
      if (!_runtimeReady)
      {
         LoggerInstance.Msg(
            "EchoLocation waiting for a stable loaded player rig; no gameplay components are running.");
         return;
      }

      LoggerInstance.Msg(
         $"Enabled={_settings!.Enabled}; mode={_settings.Mode}; rig={_active}; renderer={_renderer!.Ready}; dots={_renderer.DotCount}");
      LoggerInstance.Msg(
         $"Vision: {_renderer.VisionStatus}; blackout setting={_settings.Blackout}");
      LoggerInstance.Msg(
         $"Players: {_renderer.PlayerStatus}; highlights={_settings.PlayerHighlights}");
      // State facts only - setting values plus the runtime presence gate; no
      // per-player world facts, names, ids or positions.
      LoggerInstance.Msg(
         $"Echo player reveal: running enabled={_settings.RunningReveal}, speed >= {_settings.MovementThreshold:F1}m/s; voice level >= {_settings.VoiceRevealThreshold:F3}, brightest >= {_settings.VoiceLoudThreshold:F3}; fade={_settings.PlayerRevealLifetime:F1}s; scanners require a scan hit, fade={_settings.ScanPlayerLifetime:F1}s");
      LoggerInstance.Msg(
         $"Continuous surroundings={_settings.ContinuousSurroundings}; refresh={_settings.SurroundingsInterval:F1}s");
      LoggerInstance.Msg(
         $"Shortcut={_settings.Shortcut}; enabled={_settings.DoubleClapEnabled}; 360 pulses={_clapPulseCount}");
      LoggerInstance.Msg(
         $"Player/voice cap={_settings.PlayerRange:F0}m; beyond live dots={_settings.DetectionMargin:F1}m; coverage cells={_coverage.CellCount}; footprints={_settings.PlayerFootprints}");
      LoggerInstance.Msg(_renderer.PerformanceStatus);
      LoggerInstance.Msg("Runtime: " + RuntimePlatformInfo.Describe());
      LoggerInstance.Msg("Quest shaders: " + QuestShaderBundle.Status);
      LoggerInstance.Msg(
         $"Bullet trails={_settings.BulletTrails}; captured shots={_bulletTrails!.AcceptedShots}; history limit={_settings.TracerLimit}; trace range={_settings.TracerRange:F0}m");
      LoggerInstance.Msg(
         $"Pulse sound enabled={_settings.PulseSoundEnabled}; volume={_settings.PulseSoundVolume:F2}; {_audio!.Status}");
      LoggerInstance.Msg(
         $"Visual limits: rays/pulse={_settings.RayCount}; rays/frame={_settings.RaysPerFrame}; max dots={_settings.MaxDots}");
      LoggerInstance.Msg(
         $"Optimize walking/sound echoes={_settings.OptimizeAutomaticEchoes}; caps: {_settings.AutomaticRayLimit} rays/pulse, {_settings.AutomaticFrameBudget} rays/frame, {_settings.AutomaticLifetime:F2}s lifetime");
      LoggerInstance.Msg(
         $"Microphone: {_microphone!.Status}; level={_microphone.Level:F4}; threshold={_settings.MicThreshold:F4}");
      LoggerInstance.Msg(_microphone.FusionDiagnostics);
      LoggerInstance.Msg("Impact dots: " + _impactGlow!.Status);
      LoggerInstance.Msg(
         $"World sources={_world!.SourceCount}; threshold={_settings.SoundThreshold:F4}; range={_settings.WorldRange:F0}m");
      LoggerInstance.Msg("Impact audio: " + _worldMonitor!.Status);
      LoggerInstance.Msg(
         $"Footsteps: {_locomotion!.Status}; world: {_world.Status}; peak={_world.PeakLevel:F4}");
      LoggerInstance.Msg(
         $"Accepted pulses: manual={_counts[0]}, microphone={_counts[1]}, footsteps={_counts[2]}, world={_counts[3]}, voice={_counts[4]}");
   }

   internal void Save()
   {
      // A save failure is only warned about; the settings stay in memory.
      try { _settings!.Save(); }
      catch (System.Exception ex) { Warn("Could not save settings: " + ex.Message); }
   }

   private void ObserveSound(EchoEvent echo)
   {
      // Echoes with a non-finite origin are dropped before they reach the renderer.
      if (_active && _settings?.Enabled == true && Finite(echo.Origin)) _renderer!.ObserveSound(echo, _rigRoot);
   }

   private void RegisterWorldPlayback(AudioSource source)
   {
      // Only audible, mostly 3D sources are taken: a spatialBlend of 0.4, for example, is
      // rejected, and looping clips pass only with IncludeLoopingAudio.
      if (!_active || _settings?.Enabled != true || _settings.Mode != ScanMode.EchoLocation
         || !_settings.WorldSoundEnabled
         || source == null || !source.isActiveAndEnabled || source.mute || source.volume <= 0 || source.spatialBlend < 0.5f
         || source.loop && !_settings.IncludeLoopingAudio || _head == null) return;
      float observed = Time.unscaledTime;
      // The object capture is taken when playback is first observed and stored with the source.
      _world!.RegisterPlayingSource(source, _objectSources!.Capture(observed, source));
   }

   private void Emit(EchoEvent echo)
   {
      // Outside EchoLocation mode echoes are discarded. The uint cast in the next check turns
      // negative kinds into large values, so one comparison rejects both ends.
      if (_settings!.Mode != ScanMode.EchoLocation) return;
      // Full enum domain: a bogus cast never indexes the buffer.
      if ((uint)echo.Kind >= (uint)_pending.Length) return;
      if (!_settings.Enabled || !float.IsFinite(echo.Time) || !Finite(echo.Origin)) return;
      // One buffer and one cursor alternate across the automatic sources, so
      // an always-active microphone cannot consume every interval ahead of
      // footsteps and world detections. Manual pulses bypass this queue.
      if (echo.Kind != EchoKind.Manual)
      {
         int slot = (int)echo.Kind;
         // A slot keeps its echo unless it is empty, more than 0.3 s older, or weaker. For
         // example, 0.5 pending at t=10.0 is replaced by 0.8 at t=10.1 but not by 0.4 at t=10.1,
         // while 0.4 at t=10.4 does replace it.
         if (!_hasPending[slot] || echo.Time - _pending[slot].Time > 0.3f
                                || echo.Strength > _pending[slot].Strength)
            _pending[slot] = echo;
         _hasPending[slot] = true;
         return;
      }
      // Manual pulses wait for the shared timer. A rejected Enqueue leaves the timer unchanged, so
      // the next attempt is not delayed.
      if (echo.Time < _nextPulse) return;
      if (_renderer!.Enqueue(echo))
      {
         // Start after contact, preserving the configured ring spacing.
         _nextPulse = echo.Time + _settings.PulseInterval;
         _counts[(int)echo.Kind]++;
      }
   }

   private void FlushInput(float now)
   {
      if (_settings!.Mode != ScanMode.EchoLocation) return;
      // At most one pending echo is rendered per interval.
      if (now < _nextPulse) return;
      for (int offset = 0; offset < 4; offset++)
      {
         int source = _inputCursor;
         // The cursor advances on every visit, not only on success. After source 2 fires, the next
         // flush starts at 3, so each automatic kind gets a turn and slot 0 is never visited.
         _inputCursor = _inputCursor % 4 + 1; // next content start alternates too
         if (!_hasPending[source]) continue;
         var pending = _pending[source];
         _hasPending[source] = false;
         const float renderDeadline = 0.35f;
         // Stale detections are dropped: the limit is the larger of 0.35 s and the interval plus
         // 0.1 s. With a 1.0 s interval, an echo older than 1.1 s is skipped and the next source
         // is tried.
         if (now - pending.Time > System.Math.Max(renderDeadline, _settings.PulseInterval + 0.1f)) continue;
         // The echo is re-timed to now, so the renderer treats it as starting at release rather
         // than detection.
         if (_renderer!.Enqueue(pending.WithTime(now)))
         {
            _nextPulse = now + _settings.PulseInterval;
            _counts[(int)pending.Kind]++;
            // Returning after the first accepted echo leaves the other slots pending for later
            // intervals.
            return;
         }
      }
   }

   private void ResetState()
   {
      // Clears everything tied to one rig session. Risky component resets are wrapped separately,
      // so one failure does not stop the rest.
      _active = false;
      _startup.Reset();
      _voiceMeter?.Reset();
      _vrVoiceMeter?.Reset();
      _shortcut.Reset();
      _bulletTrails?.Reset();
      _impactGlow?.Reset();
      // _active is already down: any renderer callback the cleanup below
      // reaches before the next successful bootstrap sees the mod inactive.
      _active = false;
      _head = _rigRoot = null;
      // Clearing the timer and every pending flag lets the next session pulse at once without
      // replaying old detections.
      _nextPulse = 0; _clap.Reset(); System.Array.Clear(_hasPending, 0, _hasPending.Length);
      try { _audio?.Stop(); } catch (System.Exception ex) { Warn(ex.Message); }
      try { _microphone?.Restart(); } catch (System.Exception ex) { Warn(ex.Message); }
      try { _world?.Reset(); } catch (System.Exception ex) { Warn(ex.Message); }
      _worldMonitor?.Reset(); _objectSources?.Reset(); _locomotion?.Reset();
      try { _renderer?.Reset(); } catch (System.Exception ex) { Warn(ex.Message); }
   }

   private void Warn(string message)
   {
      float now = Time.unscaledTime;
      // Warnings are throttled to one per 5 seconds of unscaled time; messages in between are
      // dropped, not queued.
      if (now < _nextWarning) return;
      _nextWarning = now + 5f;
      LoggerInstance.Warning(message);
   }

   private static bool Finite(Vector3 value)
   {
      return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
   }

   /// <summary>Best-effort teardown; one failing part must not abandon the rest or mask the real error.</summary>
   private void DisposeQuietly(System.IDisposable? part)
   {
      try { if (part != null) part.Dispose(); }
      catch (System.Exception ex) { LoggerInstance.Warning("Cleanup: " + ex.Message); }
   }
}
