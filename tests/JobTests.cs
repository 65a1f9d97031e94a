/*
 * Tests the mod end to end: each test opens a Session that hosts it, acts as the player would by
 * setting menu elements, pressing keys and controller buttons, moving the rig, colliding bodies,
 * speaking or spawning NPCs and remote players, and advances simulated time with Loader.Run or
 * Loader.Frame. It then checks what came out: Graphics.Draws and drawn dots, pulse counters, log
 * lines, saved settings text and diagnostic captures. Each Session is disposed by its using
 * declaration when the test ends. Persistence is checked by opening a second Session on the first
 * one's Folder. Platform and microphone devices are set in a beforeLoad callback.
 */
using BoneLib.BoneMenu;
using GameHost;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using Xunit;

namespace Echolocation.Tests;

/// <summary>One test a job, through the mod as the loader runs it, acting as the player acts.</summary>
public class JobTests
{
    /// <summary>
    /// Unit +z, used as the facing for movement, collision normals and the LiDAR sweep bounds.
    /// </summary>
    private static readonly Vector3 North = new(0, 0, 1);

    [Fact]
    public void Settings_are_saved_and_the_next_run_loads_them()
    {
        string folder;
        // The first session is disposed before the second opens, so whatever the second shows can
        // only come from what the first left in the folder.
        using (var first = new Session())
        {
            folder = first.Folder;
            first.Set("Dot Size (m)", .1f);
            // The word boundaries reject near matches: "DotSize = 0.12" fails because 1 and 2 are
            // both word characters, and "MaxDotSize = 0.1" fails for the same reason before D.
            Assert.Matches(@"\bDotSize = 0\.1\b", first.Saved());
        }
        using var next = new Session(folder: folder);
        // Precision 4 compares to four decimal places, so a float that round-trips through text
        // within about 0.00005 still passes.
        Assert.Equal(.1f, next.Element<FloatElement>("Dot Size (m)").Value, 4);
    }

    [Fact]
    public void Startup_gate_builds_the_runtime_once_the_rig_has_stayed()
    {
        using var game = new Session(ready: false);
        // After 0.9 s the gate is still closed and nothing is drawn. Another 0.2 s opens it, so
        // the required stable time falls between 0.9 s and 1.1 s in total.
        game.Loader.Run(.9f);
        Assert.Contains("waiting for a stable loaded player rig", game.Diagnostic("(EchoLocation waiting.*)"));
        Assert.Empty(Graphics.Draws);
        game.Loader.Run(.2f);
        // Assert.Single with a predicate requires exactly one matching log line, so the runtime
        // must be built only once.
        Assert.Single(game.Log, l => l.EndsWith("Gameplay components ready after stable player rig."));
        Assert.NotEmpty(Graphics.Draws);
    }

    [Fact]
    public void On_off_from_the_menu_and_F6()
    {
        using var game = new Session();
        // With the mod switched off in the menu, F5 draws nothing, and the off state is written to
        // the saved settings.
        game.Set("On/Off", false);
        game.Key(KeyCode.F5);
        game.Loader.Run(.5f);
        Assert.Empty(Graphics.Draws);
        Assert.Contains("Enabled = false", game.Saved());
        // F6 after 1.2 s must also flip the menu's On/Off element back to true, so the hotkey and
        // the menu share one setting. The F5 that follows then draws dots.
        game.Key(KeyCode.F6);
        game.Loader.Run(1.2f);
        Assert.True(game.Element<BoolElement>("On/Off").Value);
        game.Key(KeyCode.F5);
        game.Loader.Run(.5f);
        Assert.True(game.Dots() > 0);
    }

    [Fact]
    public void Mode_select_is_saved_and_relabels_the_menu()
    {
        using var game = new Session();
        game.Mode(ScanMode.Radar);
        // The mode is saved as its numeric enum value, 3 for Radar.
        Assert.Contains("ScanMode = 3", game.Saved());
        Assert.Equal("mode=Radar", game.Diagnostic("(mode=\\w+)"));
        game.Press("Radar Settings");
        Assert.Equal("Radar Settings", Menu.CurrentPage.Name);
        // Element throws when no element has that name, as the Android test shows, so this lookup
        // alone checks that the Radar page offers a scan restart.
        game.Element<FunctionElement>("Restart Radar Scan");
    }

    [Theory]
    [InlineData("EchoLocation")]
    [InlineData("LiDAR")]
    [InlineData("Sonar")]
    [InlineData("Radar")]
    public void Manual_pulse_from_the_menu_and_F5_works_in_each_mode(string name)
    {
        using var game = new Session();
        // Enum.Parse needs each InlineData string to match a ScanMode member name exactly.
        var mode = Enum.Parse<ScanMode>(name);
        game.Mode(mode);
        // Sonar and Radar scan by themselves; the other modes wait for a pulse.
        if (mode is ScanMode.EchoLocation or ScanMode.LiDAR) Assert.Equal(0, game.Dots());
        // Radar has no plain pulse entry here, so its manual trigger is the scan restart.
        game.Press(mode == ScanMode.Radar ? "Restart Radar Scan" : "Send Pulse / Scan");
        game.Loader.Run(.5f);
        int menuPulse = game.Dots();
        // Waiting 12 s outlasts the 10 s default LiDAR lifetime, so the count after F5 is not left
        // over from the menu pulse.
        game.Loader.Run(12f);
        game.Key(KeyCode.F5);
        // A restarted Radar scan shows nothing until its first rings are cast again.
        if (mode == ScanMode.Radar) Assert.Empty(game.DrawnDots());
        game.Loader.Run(.5f);
        // Both the menu count and the F5 count must exceed 100. The message shows both on failure.
        Assert.True(menuPulse > 100 && game.Dots() > 100, $"{menuPulse} then {game.Dots()}");
    }

    [Fact]
    public void Every_menu_element_changes_its_setting_and_the_next_run_shows_it()
    {
        using var game = new Session();
        var elements = new List<Element>();
        // Walks the menu recursively: page links are followed instead of collected, and index
        // subpages are included, so only leaf elements end up in the list.
        void Collect(Page page)
        {
            foreach (var element in page.Elements.Concat(page.IndexPages.SelectMany(p => p.Elements)))
                if (element is PageLinkElement link) Collect(link.LinkedPage); else elements.Add(element);
        }
        Collect(Page.Root);
        // More than 80 leaves shows that the walk reached the linked pages, not just the root.
        Assert.True(elements.Count > 80, elements.Count.ToString());
        // Every function button is pressed once. Any resulting "BoneMenu:" log line is caught at
        // the end of the test.
        foreach (var function in elements.OfType<FunctionElement>()) function.Press();
        // Maps an element to a comparable value: floats rounded to four places as doubles, enums
        // by name. Functions and anything else give null and are skipped.
        static object Shown(Element element) => element switch
        {
            BoolElement b => b.Value, EnumElement e => e.Value.ToString(), FloatElement f => Math.Round(f.Value, 4), IntElement i => i.Value, _ => null
        };
        // On/Off is left out of the loop, so the mod stays on while the other settings change.
        foreach (var element in elements.Where(e => e.ElementName != "On/Off" && Shown(e) is not null))
        {
            switch (element)
            {
                case BoolElement b: b.Change(!b.Value); break;
                // Picks the first enum value that differs from the current one and is not named
                // Custom, so every enum element moves to a real preset.
                case EnumElement e: e.Change(Enum.GetValues(e.Value.GetType()).Cast<Enum>().First(v => !v.Equals(e.Value) && v.ToString() != "Custom")); break;
                // Maps v to 0.9v + 0.1, which pulls values toward 1: 0.5 becomes 0.55 and 2
                // becomes 1.9. Only a value of exactly 1 stays the same.
                case FloatElement f: f.Change(f.Value * .9f + .1f); break;
                case IntElement i: i.Change(i.Value + 128); break;
            }
            object chosen = Shown(element);
            game.Loader.Run(.3f);
            // The value shown right after Change must still be shown 0.3 s later, so a setting the
            // mod clamps or overwrites after the change shows up here.
            Assert.True(chosen.Equals(Shown(element)), $"{element.ElementName}: {chosen} then {Shown(element)}");
        }
        Assert.DoesNotContain(game.Log, l => l.Contains("BoneMenu:"));
        // Snapshot of every final value by element name. ToDictionary throws if two pages share an
        // element name.
        var final = elements.Where(e => Shown(e) is not null).ToDictionary(e => e.ElementName, Shown);
        using var next = new Session(folder: game.Folder);
        // A fresh session on the same folder must show every one of those values.
        foreach (var (name, value) in final) Assert.True(value.Equals(Shown(next.Element<Element>(name))), name);
    }

    [Fact]
    public void Microphone_speech_sends_an_echo()
    {
        using var game = new Session(beforeLoad: () => Microphone.devices = new[] { "Headset Microphone" });
        // The first Speak argument is the varied level: 0 gives no microphone pulse and 0.2 gives
        // exactly one.
        game.Speak(0f, .3f);
        Assert.Equal(0, game.Count("microphone"));
        game.Speak(.2f, .3f);
        Assert.Equal(1, game.Count("microphone"));
        Assert.True(game.Dots() > 0);
    }

    [Fact]
    public void Walking_and_landing_send_footstep_echoes()
    {
        using var game = new Session();
        game.Move(North * 1.6f, 1f);
        int walked = game.Count("footsteps");
        var physics = game.Rig.Physics;
        // With the feet unsupported, the rig rises 0.6 m and falls back. Support is then restored,
        // which should count as one landing.
        physics.footSupported = 0f;
        game.Move(Vector3.up * .6f, .3f);
        game.Move(Vector3.down * .6f, .2f);
        physics.footSupported = 1f;
        game.Loader.Run(.2f);
        // Walking 1.6 m north gave 2 footstep pulses, and the landing adds the third.
        Assert.Equal(2, walked);
        Assert.Equal(3, game.Count("footsteps"));
    }

    [Fact]
    public void A_hit_crate_sounds_through_the_pool_and_echoes_from_its_own_surface()
    {
        using var game = new Session();
        var crate = game.Crate.GetComponent<BoxCollider>();
        // The right hand strikes the crate at the given point with a -z normal and a 3 m/s
        // northward velocity.
        World.Collide(game.Rig.Physics.rightHand.GetComponent<Collider>(), crate, new Vector3(1.5f, .5f, 1.6f), -North, North * 3f);
        game.Loader.Run(.3f);
        Assert.Equal(1, game.Count("world"));
        Assert.Equal("1", game.Diagnostic("started playbacks=(\\d+)"));
        var bounds = crate.bounds;
        // The crate bounds grow by 6 cm on every side to allow for dot offset. y > 0.05 excludes
        // floor dots at its base.
        bounds.extents += Vector3.one * .06f;
        Assert.Contains(game.DrawnDots(), d => bounds.Contains(d.Position) && d.Position.y > .05f);
    }

    [Fact]
    public void A_speaking_npc_echoes_from_its_ragdoll()
    {
        using var game = new Session();
        var npc = World.SpawnNpc("Ford", new Vector3(-2f, 0f, 2.5f));
        var mouth = npc.behaviour.sfx._mouthSource;
        mouth.clip = World.Tone("Shout", 300f, 2f, .6f);
        mouth.Play();
        // Playing sources are found by the world sound discovery, every 1.5 s.
        game.Loader.Run(1.6f);
        Assert.Equal(1, game.Count("world"));
        // The torso is taken as the first collider of the first muscle, padded by 6 cm like the
        // crate.
        var torso = npc.puppetMaster.muscles[0].colliders[0].bounds;
        torso.extents += Vector3.one * .06f;
        Assert.Contains(game.DrawnDots(), d => torso.Contains(d.Position));
    }

    [Fact]
    public void Continuous_surroundings_reveal_the_room_in_silence()
    {
        using var game = new Session();
        game.Loader.Run(.5f);
        // In silence nothing is drawn. Continuous mode alone brings more than 100 dots, with no
        // manual pulse counted.
        Assert.Equal(0, game.Dots());
        game.Set("Continuous Surroundings", true);
        game.Loader.Run(.5f);
        Assert.True(game.Dots() > 100);
        Assert.Equal(0, game.Count("manual"));
    }

    [Fact]
    public void Surface_dots_land_on_surfaces_and_fade()
    {
        using var game = new Session();
        game.Key(KeyCode.F5);
        game.Loader.Run(.4f);
        var dots = game.DrawnDots();
        Assert.True(dots.Count > 500);
        var crate = game.Crate.GetComponent<Collider>().bounds;
        crate.extents += Vector3.one * .1f;
        // Treats the room as walls near x or z = ±6 m, a floor at 0 and a ceiling near 4 m. A dot
        // off all of these and outside the padded crate fails, reporting its position.
        Assert.All(dots, d => Assert.True(MathF.Abs(d.Position.x) > 5.9f || MathF.Abs(d.Position.z) > 5.9f || d.Position.y < .1f
            || d.Position.y > 3.9f || crate.Contains(d.Position), d.Position.ToString()));
        game.Loader.Run(2.5f);
        // 2.5 s more and every surface dot has faded.
        Assert.Equal(0, game.Dots());
    }

    [Fact]
    public void Returns_on_one_surface_cell_merge_into_one_dot()
    {
        using var game = new Session();
        var head = game.Rig.Head.position;
        foreach (var side in new[] { Vector3.right, Vector3.up, North })
            foreach (float sign in new[] { -1f, 1f })
                World.Box("Booth", head + side * (.25f * sign), Vector3.one * .4f + side * (.1f - .4f));
        game.Key(KeyCode.F5);
        game.Loader.Run(.5f);
        // 2048 rays land on six 40 cm faces of 4 cm cells: at most 6 x 11 x 11 dots.
        Assert.InRange(game.Dots(), 300, 726);
    }

    [Fact]
    public void Dots_take_the_chosen_colour_and_shape()
    {
        using var game = new Session();
        game.Mode(ScanMode.LiDAR);
        game.Set("LiDAR Dot Color", ScanColor.Red);
        game.Key(KeyCode.F5);
        game.Loader.Run(.5f);
        // Red dots have r above 1, so the colour is allowed past the 0-1 range, with green and
        // blue below 0.3.
        Assert.All(game.DrawnDots(), d => Assert.True(d.Color.r > 1f && d.Color.g < .3f && d.Color.b < .3f, d.Color.ToString()));
        // Sums the alpha of the dot texture. A square fills the corners a disc leaves empty: for
        // an inscribed disc the ratio is 4/π, about 1.27, which clears the 1.2 threshold.
        float Coverage() => ((Texture2D)game.DotDraws.First().Material.Get("_MainTex")).Pixels.Sum(p => p.a);
        float circle = Coverage();
        game.Set("Dot Shape", DotShape.Square);
        game.Loader.Frame();
        Assert.True(Coverage() > circle * 1.2f);
    }

    [Fact]
    public void LiDAR_sweeps_ahead_on_a_double_right_grip()
    {
        using var game = new Session();
        game.Mode(ScanMode.LiDAR);
        var grip = MarrowGame.xr.RightController;
        // The first right-grip tap draws nothing. The second completes the double tap, starts the
        // sweep and plays the Sonar clip.
        game.Tap(down => grip.GripButton = down);
        Assert.Equal(0, game.Dots());
        game.Tap(down => grip.GripButton = down);
        Assert.Contains("Echolocation.Sonar", game.Played);
        game.Loader.Run(1.6f);
        var dots = game.DrawnDots();
        Assert.True(dots.Count > 1000);
        // The sweep spans 55 degrees either side of the view, north here.
        Assert.All(dots, d => Assert.True(d.Position.z > MathF.Abs(d.Position.x) / 1.5f, d.Position.ToString()));
        // LiDAR returns hold for their own lifetime, 10 s by default.
        game.Loader.Run(4f);
        // 5.6 s after the grip, the drawn count is unchanged.
        Assert.Equal(dots.Count, game.DrawnDots().Count);
    }

    [Fact]
    public void Sonar_rotates_round_the_player()
    {
        using var game = new Session();
        game.Mode(ScanMode.Sonar);
        game.Loader.Run(.5f);
        // West means a dot near the west wall at x = -6. Absent at 0.5 s and present by 4 s, which
        // shows the sweep has turned.
        bool West() => game.DrawnDots().Any(d => d.Position.x < -5.8f);
        Assert.True(game.Dots() > 0);
        Assert.False(West());
        game.Loader.Run(3.5f);
        Assert.True(West());
    }

    [Fact]
    public void Radar_rings_show_scenery_and_the_enabled_target_kinds()
    {
        using var game = new Session();
        var npc = World.SpawnNpc("Ford", new Vector3(-2f, 0f, 2.5f));
        game.Mode(ScanMode.Radar);
        var crate = game.Crate.GetComponent<Collider>().bounds;
        crate.extents += Vector3.one * .1f;
        // NPCs show as PlayerEcho silhouette meshes, and objects as dots inside the padded crate
        // above the floor.
        bool Silhouette() => Graphics.Draws.Any(d => d.Mesh.name == "Echolocation.PlayerEcho");
        bool CrateDots() => game.DrawnDots().Any(d => crate.Contains(d.Position) && d.Position.y > .05f);
        // The rings pass a point every 2 s (24 m range in thirds at 24 m per 6 s), or slower when
        // the frame's ray time runs out first.
        Assert.True(game.Until(Silhouette, 6f));
        Assert.True(game.Until(CrateDots, 6f));
        Assert.Contains(game.DrawnDots(), d => d.Position.y < .1f);
        game.Set("Detect Objects", false);
        game.Set("Detect NPCs", false);
        // With both target kinds off, neither appears within 6 s. Floor scenery is not checked
        // again.
        Assert.False(game.Until(() => Silhouette() || CrateDots(), 6f));
    }

    [Fact]
    public void Blackout_covers_the_view_until_turned_off_or_a_menu_opens()
    {
        using var game = new Session();
        // Counts only blackout draws aimed at the rig's own camera.
        bool Blackout() => Graphics.Draws.Any(d => d.Mesh.name == "Echolocation.Blackout" && d.Camera == game.Rig.Camera);
        Assert.True(Blackout());
        game.Set("Blackout View", false);
        game.Loader.Frame();
        Assert.False(Blackout());
        game.Set("Blackout View", true);
        game.Loader.Frame();
        Assert.True(Blackout());
        // Creating a GUIMenu instance counts as an open menu, which hides the blackout on the next
        // frame.
        BoneLib.BoneMenu.UI.GUIMenu.Instance = new GameObject("Menu").AddComponent<BoneLib.BoneMenu.UI.GUIMenu>();
        game.Loader.Frame();
        Assert.False(Blackout());
    }

    [Fact]
    public void Pulse_shortcuts_double_tap_chord_and_double_clap_pulse_with_sounds()
    {
        using var game = new Session();
        var left = MarrowGame.xr.LeftController;
        var right = MarrowGame.xr.RightController;
        game.Tap(down => left.AButton = down);
        game.Tap(down => left.AButton = down);
        Assert.Equal(1, game.Count("360 pulses"));
        game.Loader.Run(3f);
        game.Set("Echo Pulse Shortcut", PulseShortcut.BothTriggersPlusXY);
        game.Loader.Frame();
        // Pressing the four chord buttons together in one tap fires the second pulse.
        game.Tap(down => left.AButton = left.BButton = left.TriggerButton = right.TriggerButton = down);
        Assert.Equal(2, game.Count("360 pulses"));
        game.Loader.Run(3f);
        game.Set("Echo Pulse Shortcut", PulseShortcut.DoubleClap);
        game.Loader.Frame();
        // Places the controllers symmetrically, apart metres between them at chest height, then
        // runs 0.15 s, about three 50 ms samples.
        void Hands(float apart)
        {
            game.Rig.LeftController.localPosition = new Vector3(-apart / 2, 1.2f, .3f);
            game.Rig.RightController.localPosition = new Vector3(apart / 2, 1.2f, .3f);
            game.Loader.Run(.15f);
        }
        // Hands 0.1 m apart make contact and play the clap sound. Parting to 0.5 m and closing
        // again completes the double clap.
        Hands(.1f);
        Assert.Contains("Echolocation.Clap", game.Played);
        Hands(.5f);
        Hands(.1f);
        Assert.Equal(3, game.Count("360 pulses"));
        // Each of the three pulses played the Sonar clip once.
        Assert.Equal(3, game.Played.Count(c => c == "Echolocation.Sonar"));
        Assert.True(game.Dots() > 100);
    }

    [Fact]
    public void Test_pulse_sound_plays_the_pulse_at_the_chosen_volume()
    {
        using var game = new Session();
        game.Set("Volume", .4f);
        game.Press("Test Pulse Sound");
        // Exactly one source with this name and exactly one one-shot on it.
        var played = UnityEngine.Object.Live.OfType<AudioSource>().Single(s => s.name == "Echolocation.PulseAudio").OneShots.Single();
        Assert.Equal(("Echolocation.Sonar", .4f), (played.Clip.name, played.Volume));
    }

    [Fact]
    public void A_fired_gun_leaves_a_fading_bullet_trail()
    {
        using var game = new Session();
        World.SpawnGun(new Vector3(.2f, 1.2f, .4f), North).Fire();
        game.Loader.Frame();
        bool Trail() => Graphics.Draws.Any(d => d.Mesh.name == "Echolocation.LocatorBatch");
        // The trail is drawn as a LocatorBatch mesh on the frame after the shot. It is gone within
        // 0.7 s.
        Assert.True(Trail());
        Assert.Equal(1, game.Count("captured shots"));
        game.Loader.Run(.7f);
        Assert.False(Trail());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Impact_dot_highlight_tints_the_dots_where_the_player_hits(bool headset)
    {
        // Runs once as the headset (Android) and once as the PC. The diagnostic at the end names
        // which impact path counted the hit.
        using var game = new Session(beforeLoad: () => Application.platform = headset ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer);
        game.Set("Impact Dot Highlight", true);
        game.Press("Send Pulse / Scan");
        game.Loader.Run(.4f);
        var wall = UnityEngine.Object.Live.OfType<BoxCollider>().Single(c => c.name == "Wall North");
        var hit = new Vector3(0f, 1.2f, 6f);
        // Yellow means a dot within 0.6 m of the hit with blue under 60% of green.
        bool Yellow() => game.DrawnDots().Any(d => Vector3.Distance(d.Position, hit) < .6f && d.Color.b < d.Color.g * .6f);
        Assert.False(Yellow());
        // The body hits the north wall at z = 6, at head height.
        World.Collide(game.Rig.Body, wall, hit, -North, North * 3f);
        // The highlight fades in over its first 0.06 s.
        game.Loader.Run(.1f);
        Assert.True(Yellow());
        Assert.Contains(headset ? "Quest collector events=1; hits=1" : "PC collision hooks; hits=1", game.Diagnostic("Impact dots: (.*)"));
    }

    [Fact]
    public void A_remote_voice_echoes_and_reveals_its_player_near_live_dots()
    {
        using var game = new Session();
        var remote = game.Remote(new Vector3(0f, 0f, 3f), 7);
        var voice = new GameObject("Voice Source 7").AddComponent<LabFusion.Voice.VoiceSource>();
        voice.transform.SetParent(remote.Head, false);
        voice.ID = 7;
        voice.AudioSource = voice.gameObject.AddComponent<AudioSource>();
        LabFusion.Voice.VoiceSourceManager.ActiveVoices.Add(voice);
        game.Key(KeyCode.F5);
        game.Loader.Run(.4f);
        // While F5 dots are live, the remote voice plays at full volume.
        Assert.Equal(1f, voice.AudioSource.volume, 2);
        voice.Playing = true;
        voice.Amplitude = .05f;
        game.Loader.Run(.3f);
        Assert.Equal(1, game.Count("voice"));
        Assert.Contains(Graphics.Draws, d => d.Mesh.name == "Echolocation.PlayerEcho");
        voice.Playing = false;
        // After 3 s of silence the dots have faded, the voice is muted and its silhouette is gone.
        game.Loader.Run(3f);
        // Without live dots near it, the voice is not heard.
        Assert.Equal(0f, voice.AudioSource.volume);
        Assert.DoesNotContain(Graphics.Draws, d => d.Mesh.name == "Echolocation.PlayerEcho");
        // Clearing the active voice list restores volume 1 within 0.1 s, so only listed voices are
        // muted.
        LabFusion.Voice.VoiceSourceManager.ActiveVoices.Clear();
        game.Loader.Run(.1f);
        Assert.Equal(1f, voice.AudioSource.volume);
    }

    [Theory]
    [InlineData("LiDAR")]
    [InlineData("Radar")]
    public void Scanners_reveal_remote_players_they_reach(string mode)
    {
        using var game = new Session();
        game.Remote(new Vector3(0f, 0f, 3f), 7);
        game.Mode(Enum.Parse<ScanMode>(mode));
        game.Key(KeyCode.F5);
        // Both scanners must draw the remote player's silhouette within 6 s of F5.
        Assert.True(game.Until(() => Graphics.Draws.Any(d => d.Mesh.name == "Echolocation.PlayerEcho"), 6f));
    }

    [Fact]
    public void Running_remote_players_leave_footprints()
    {
        using var game = new Session();
        var remote = game.Remote(new Vector3(-3f, 0f, -3f), 7);
        game.Set("Reveal Running Players", true);
        game.Key(KeyCode.F5);
        game.Loader.Run(.3f);
        bool prints = false;
        for (int frame = 0; frame < 60; frame++)
        {
            // Moves the remote 5 m/s north for 60 frames. Footprints appear as LocatorBatch draws
            // on any frame.
            remote.Manager.transform.position += North * (5f * Loader.FrameSeconds);
            game.Loader.Frame();
            prints |= Graphics.Draws.Any(d => d.Mesh.name == "Echolocation.LocatorBatch");
        }
        Assert.True(prints);
    }

    [Fact]
    public void Voice_meters_show_the_speech_level()
    {
        using var game = new Session(beforeLoad: () => Microphone.devices = new[] { "Headset Microphone" });
        game.Set("Spectator Voice Meter", true);
        // The State label follows the level: 0.01 gives WHISPER, 0.05 DETECTED and 0.2 LOUD.
        string State() => UnityEngine.Object.Live.OfType<UnityEngine.UI.Text>().Single(t => t.name == "State").text;
        game.Speak(.01f, .4f);
        Assert.Equal("WHISPER", State());
        game.Speak(.05f, .2f);
        Assert.Equal("DETECTED", State());
        game.Speak(.2f, .2f);
        Assert.Equal("LOUD", State());
        // XR and stereo are switched on before the VR meter is enabled, so its Status capsule is
        // active for this check.
        UnityEngine.XR.XRSettings.enabled = true;
        game.Rig.Camera.stereoEnabled = true;
        game.Set("VR Voice Meter", true);
        game.Speak(.05f, .3f);
        var capsule = UnityEngine.Object.Live.OfType<UnityEngine.UI.RawImage>().Single(i => i.name == "Status");
        Assert.True(capsule.isActiveAndEnabled);
        Assert.Equal(new Color(1f, .82f, .12f, .95f), capsule.color);
    }

    [Fact]
    public void Print_input_levels_reports_the_running_parts()
    {
        using var game = new Session();
        int from = game.Log.Count();
        game.Press("Print Input Levels");
        var lines = game.Log.Skip(from).ToList();
        // Printing adds exactly 21 log lines after the count taken before the press.
        Assert.Equal(21, lines.Count);
        Assert.Contains("[EchoLocation-MM] Enabled=True; mode=EchoLocation; rig=True; renderer=True; dots=0", lines);
        Assert.Contains("[EchoLocation-MM] Accepted pulses: manual=0, microphone=0, footsteps=0, world=0, voice=0", lines);
    }

    [Fact]
    public void The_microphone_device_index_and_restart_choose_the_device()
    {
        using var game = new Session(beforeLoad: () => Microphone.devices = new[] { "Desk Microphone", "Headset Microphone" });
        string Status() => game.Diagnostic("Microphone: ([^;]*)");
        // Index -1 means default. Index 1 picks the second device, and index 2 is out of range
        // with two devices.
        Assert.Equal("Listening: default microphone", Status());
        game.Set("Mic Device (-1 = Default)", 1);
        game.Loader.Run(.1f);
        Assert.Equal("Listening: Headset Microphone", Status());
        Assert.True(Microphone.IsRecording("Headset Microphone"));
        game.Set("Mic Device (-1 = Default)", 2);
        game.Loader.Run(.1f);
        Assert.Equal("Microphone device index is out of range", Status());
        Microphone.devices = new[] { "Desk Microphone", "Headset Microphone", "USB Microphone" };
        // The restart re-reads the device list, so the same index 2 now names the third device.
        game.Press("Restart Mic / Refresh Fusion");
        game.Loader.Run(.1f);
        Assert.Equal("Listening: USB Microphone", Status());
    }

    [Fact]
    public void A_scene_change_restarts_on_the_new_rig_and_unloading_cleans_up()
    {
        using var game = new Session();
        game.Set("Impact Dot Highlight", true);
        game.Key(KeyCode.F5);
        game.Loader.Run(.3f);
        Assert.True(game.Dots() > 0);
        var collide = typeof(Il2CppSLZ.Marrow.CollisionCollector).GetMethod("OnCollisionEnter");
        // Impact highlight on a PC run adds exactly one postfix to OnCollisionEnter.
        Assert.Single(HarmonyLib.Harmony.GetPatchInfo(collide).Postfixes);
        PlayerRig next = null;
        // The load callback builds a 20 m room and a new rig. Right after the load, dots are
        // cleared and the old crate is gone.
        UnityEngine.SceneManagement.SceneManager.LoadScene(2, "Hall", () =>
        {
            World.Room(20f, 5f, 20f);
            next = World.SpawnRig("Player", new Vector3(4f, 0f, 4f), true);
        });
        Assert.Equal(0, game.Dots());
        Assert.Null(UnityEngine.Object.Live.OfType<BoxCollider>().FirstOrDefault(c => c.name == "Crate"));
        game.Loader.Run(1.2f);
        game.Key(KeyCode.F5);
        game.Loader.Run(.4f);
        Assert.True(game.Dots() > 0);
        // x > 9.9 is only reachable in the new room, whose walls sit near ±10 m against ±6 m
        // before.
        Assert.Contains(game.DrawnDots(), d => d.Position.x > 9.9f);
        game.Loader.Quit();
        // Quitting removes the postfix and destroys the pulse audio object.
        Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(collide).Postfixes);
        Assert.DoesNotContain(UnityEngine.Object.Live, o => o.name == "Echolocation.PulseAudio");
    }

    [Fact]
    public void On_the_headset_the_microphone_waits_for_permission_and_game_shaders_stand_in()
    {
        using var game = new Session(beforeLoad: () =>
        {
            Application.platform = RuntimePlatform.Android;
            Microphone.devices = new[] { "Headset Microphone" };
        });
        game.Speak(.2f, .3f);
        // Speech makes the mod request RECORD_AUDIO. No pulse counts until the permission is
        // granted.
        Assert.Equal(new[] { "android.permission.RECORD_AUDIO" }, UnityEngine.Android.Permission.Requested);
        Assert.Equal(0, game.Count("microphone"));
        UnityEngine.Android.Permission.Granted.Add("android.permission.RECORD_AUDIO");
        game.Speak(.2f, .4f);
        Assert.Equal(1, game.Count("microphone"));
        Assert.True(game.Dots() > 0);
        Assert.StartsWith("Android shader bundle missing; using game shaders", game.Diagnostic("Quest shaders: (.*)"));
        // The desktop hotkey element is absent on Android, so looking it up throws.
        Assert.Throws<InvalidOperationException>(() => game.Element<BoolElement>("Desktop F5 / F6 Hotkeys"));
    }
}
