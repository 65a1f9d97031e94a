/*
 * Builds and maintains the mod's BoneMenu tree: a top page whose title and colour follow the
 * current mode, a Settings hub with General, Modes and Advanced sections, and feature pages of
 * toggles, sliders, enum pickers and buttons. Each control is bound to Settings through getter and
 * setter delegates. EnsureBuilt is the entry point. It builds the tree once per BoneMenu root and,
 * after an exception, retries no more than every 2 seconds. After that it runs every 0.25 seconds
 * the refresh actions each control registered, so the menu mirrors values changed elsewhere.
 * Control callbacks write Settings and usually call EcholocationMod.Save; some also call
 * RefreshValues at once, because one change alters values shown on other pages.
 */
using BoneLib.BoneMenu;
using UnityEngine;
using System.Collections.Generic;

namespace Echolocation;

/// <summary>
/// Everything cached here refers to pages under the BoneMenu root seen last. EnsureBuilt discards
/// all of it when that root object changes.
/// </summary>
internal sealed class MenuPage
{
    /// <summary>
    /// Fixed RGB colours for pages and controls. Text is the label colour passed to every bool,
    /// float and int control, and ActionColor marks the one-shot pulse and test buttons.
    /// </summary>
    private static readonly Color Brand = new(1f, 0.32f, 0.53f);
    private static readonly Color GeneralColor = new(0.22f, 1f, 0.53f);
    private static readonly Color PerformanceColor = new(1f, 0.65f, 0.08f);
    private static readonly Color TimingColor = new(0.35f, 0.8f, 1f);
    private static readonly Color VisualColor = new(1f, 0.45f, 0.65f);
    private static readonly Color InputColor = new(0.05f, 1f, 0.8f);
    private static readonly Color AdvancedColor = new(0.7f, 0.5f, 1f);
    private static readonly Color Text = new(0.9f, 0.94f, 0.98f);
    private static readonly Color ActionColor = new(0.4f, 1f, 0.15f);

    /// <summary>
    /// Tooltip text keyed by the exact label string used when a control or page link is created. A
    /// label with no key here simply gets no tooltip, so renaming a control without renaming its
    /// key silently drops its help. The three player fade labels describe one shared setting,
    /// ScanPlayerLifetime, as seen from each mode's page.
    /// </summary>
    private static readonly Dictionary<string, string> Help = new()
    {
        ["General"] = "Everyday options: performance, voice sensitivity, dot appearance and voice meters.",
        ["Modes"] = "Settings for EchoLocation, LiDAR, Sonar and Radar.",
        ["Advanced"] = "Optional tuning for sounds, detection, visuals, scan limits, controls and troubleshooting.",
        ["Voice Sensitivity"] = "Normal detects soft speech above a whisper. High helps quiet microphones but may also detect whispers. Low needs a louder voice. Applies to your microphone and other players. Custom means individual thresholds were changed in Advanced > Sound Inputs.",
        ["Quality (High = More Dots)"] = "Low uses less processing. Medium balances detail and performance. High adds more dots. Changing this applies a complete performance preset.",
        ["Impact Dot Highlight"] = "EchoLocation only, off by default: player body/hand or held-object impacts tint existing nearby dots yellow on the struck collider. No surface patch or extra dots are drawn. Any player can trigger it, including you; other players do not need this mod. Remote hits require collision contacts on your client. Never affects scanner modes.",
        ["Impact Radius (m)"] = "Distance outward from the impact, not diameter. Maximum/default 1 m from the hit point; clipped to the struck face, with soft edges. Does not tint the whole object.",
        ["Impact Fade (seconds)"] = "Lifetime of the yellow contact patch. Older marks fade completely; changing modes clears them immediately.",
        ["Radar Range (m)"] = "Maximum radius of the Radar dot bands. Player Locator Range is still a shared maximum for silhouettes.",
        ["Radar Pace (seconds / 24 m)"] = "Time to travel 24 metres. Increasing range makes each pass and its fade proportionally longer. Scanning and its gradient slow together when limited by performance.",
        ["Radar Dot Spacing (m)"] = "Requested gap along each circular wave. Higher values spread dots farther apart. Quality caps may widen the gap on larger rings.",
        ["Radar Trail Length (%)"] = "How much of the gap behind each circular front contains its bright-to-dark gradient. 100% is a full soft wake; scanned scenery stays faintly visible between fronts. Timing follows range and pace automatically.",
        ["Radar Red Distance (m)"] = "Distance where the gradient reaches red; white is nearest, then blue, green and yellow. Shared with the main distance-color setting. Choose Distance in Radar Dot Color to use it.",
        ["Detect Players"] = "Radar only: reveal other players when the scan reaches them with a clear view. Uses the shared Player Highlights switch and range limit.",
        ["Detect Objects"] = "Radar only: show dots on scanned physics props. Static scenery is always scanned; hidden props still block scan rays.",
        ["Detect NPCs"] = "Radar only: reveal the NPC model when the wave reaches it with a clear scan-ray contact. Its captured silhouette fades after the wave passes; no sound is required.",
        ["Radar Player Fade (seconds)"] = "Fade of Radar player and NPC model snapshots after a visible wave contact. The duration is shared with LiDAR and Sonar player fade. No voice or movement trigger is needed.",
        ["On/Off"] = "Enable or stop all effects. The menu title is green while enabled.",
        ["Blackout View"] = "Hide normal world rendering so only scan effects remain. Disable to draw scans over the normal scene. Menus remain usable.",
        ["Echo Shortcut Enabled"] = "Enable the selected EchoLocation gesture. LiDAR uses two right-grip squeezes; Sonar and Radar run automatically.",
        ["Continuous Surroundings"] = "Off by default: dots fade and sounds such as walking or talking reveal the world again. Turn on for background floor/wall scans while silent. EchoLocation only; does not reveal quiet players.",
        ["Spectator Voice Meter"] = "Monitor-only voice bar, off by default. Shows whisper, detected speech and loud levels. Display only: does not change sensitivity, chat volume or controller input.",
        ["VR Voice Meter"] = "Small oval in the lower-right of your headset view: green is quiet, yellow is detected speech, red is loud. Hides without mic input. Off by default; display only. A headset mirror can also show it.",
        ["Reveal Running Players"] = "EchoLocation only, off by default: sustained fast movement can reveal a player near the current dots. Speech detection and scanner contacts work independently.",
        ["Beyond Dots (m)"] = "Players and Fusion voices must be near live surface dots, within this extra margin. Also allows nearby speech within this distance of you when the scene is dark. Default 3 m; the last metre fades out.",
        ["Player Locator Range (m)"] = "Shared maximum range for player highlights and audible Fusion voices. Default 30 m. Live dots plus Beyond Dots further restrict EchoLocation reveals and hearing. Scanner silhouettes still require a scan hit.",
        ["Surroundings Refresh (seconds)"] = "Minimum gap between background scans. Increase to reduce ongoing scan work. Live dots are still capped by quality; heavy scenes may refresh more slowly.",
        ["Casual Voice Threshold"] = "Speech at this level reveals other players near live dots. Lower detects quieter speech; higher keeps more speech hidden. Normal sensitivity uses 0.012. Fusion input and voice-chat settings can affect the supplied level.",
        ["Loud Voice Threshold"] = "Speech reaches maximum silhouette brightness at this level. Between Casual and Loud, brightness rises with volume. Always higher than Casual; does not change microphone echo pulses.",
        ["LiDAR Player Fade (seconds)"] = "How long a scanned avatar contact fades. Only an unobstructed LiDAR ray hitting the player reveals them. Shares its value with Sonar and Radar player fade.",
        ["Sonar Player Fade (seconds)"] = "How long a scanned avatar contact fades. Only an unobstructed Sonar ray hitting the player reveals them. Shares its value with LiDAR and Radar player fade.",
        ["Clap Distance (m)"] = "Only for DoubleClap: how close your hands must come together. Increase if gentle claps are missed.",
        ["Scan Sweep (seconds)"] = "Requested time for one level LiDAR pass. Each scan starts from your current position and faces where you look horizontally. Turn and scan again to aim elsewhere. Heavy scenes can take longer within the shared ray budget.",
        ["Scan Dot Lifetime (seconds)"] = "How long LiDAR returns remain. Dots hold steady, then fade during the final 30%.",
        ["LiDAR Range (m)"] = "Maximum forward LiDAR ray distance. Independent of EchoLocation and Sonar range.",
        ["Full Rotation (seconds)"] = "Requested time for Sonar to turn 360 degrees. A new rotation starts after the previous scan completes; heavy scenes can slow it down.",
        ["Sonar Dot Lifetime (seconds)"] = "How long a Sonar return remains. Use at least one full rotation's duration to keep the surrounding scene visible.",
        ["Sonar Range (m)"] = "Maximum distance reached by the rotating Sonar scan.",
        ["Green Scenery / Red Objects"] = "Sonar only: green static scenery, red physics-body props and scanned players. Decorative objects without a physics body count as scenery. Players still need a scan contact.",
        ["Red Dot Distance (m)"] = "Distance where the five-color gradient reaches red. Blue is at 25%, green at 50% and yellow at 75%. Sonar's green/red option overrides it.",
        ["Player Highlights Enabled"] = "EchoLocation reveals normal or loud speech near live dots; running reveal is optional. LiDAR/Sonar require a scan-ray contact; Radar requires an enabled target inside a scan band. Scanners leave a brief fading silhouette at that position.",
        ["Reveal Speed (m/s)"] = "EchoLocation only: body speed required for at least 0.25 seconds. Default 3.2 m/s keeps ordinary walking hidden. Raise for avatars that walk faster.",
        ["Reveal Fade (seconds)"] = "EchoLocation only: fade after the last detected speech or fast movement. LiDAR and Sonar have a separate player fade.",
        ["Dot Lifetime (seconds)"] = "EchoLocation dot lifetime. Automatic echoes may use shorter fades; LiDAR and Sonar have separate lifetime settings.",
        ["Dot Size (m)"] = "World-space radius of each circular dot. Larger dots are easier to see but cover more screen area.",
        ["Dot Brightness"] = "Brightness multiplier for surface dots, shared by the dot modes.",
        ["Reveal Range (m)"] = "EchoLocation surface-ray range. A longer range does not add more rays or load distant map colliders.",
        ["Hearing Range (m)"] = "Maximum sound-source distance. Does not bypass the game's audio falloff or Fusion voice limits.",
        ["Rays Per Pulse"] = "Requested samples per scan or Sonar rotation. Higher values add surface detail but take more work; 360 EchoLocation pulses request twice this, up to 16384.",
        ["Requested Rays Per Frame"] = "Custom ray-work ceiling. Quality limits, slow-frame protection and time budgets can lower the effective value.",
        ["Requested Maximum Dots"] = "Custom live-dot ceiling. Quality safety caps still apply: Low 2048, Medium 4096, High 8192.",
        ["Optimize Automatic Echoes"] = "Merge nearby repeated surface returns and keep automatic sound-driven scans short and bounded.",
        ["Pulse Gap (seconds)"] = "Minimum interval between accepted EchoLocation surface pulses. Scanner modes use their own sweep timings.",
        ["Mic / Voice Gap (seconds)"] = "Cooldown between microphone or voice-driven sound pulses.",
        ["Game Sound Gap (seconds)"] = "Cooldown between repeated audible game-sound pulses.",
        ["Step Distance (m)"] = "Local walking distance needed to trigger the next EchoLocation walking pulse.",
        ["Show Shot Trails"] = "Draw a tapered blue wake, bright moving tip and brief amber contact ring from received gunfire events. Visual traces, not simulated bullets; custom guns may not provide events.",
        ["Mic Threshold (Lower = Easier)"] = "Lower values respond to quieter microphone input; higher values ignore more background noise.",
        ["Game Sound Threshold"] = "Lower values respond to quieter locally audible game sounds.",
        ["Mic Device (-1 = Default)"] = "Unity microphone device index when Fusion does not provide microphone input. -1 chooses the default."
    };

    /// <summary>
    /// Attaches Help text to an element when its label is a key. An unknown label is ignored rather
    /// than throwing, which is why controls such as Volume or Trail Lifetime can pass through the
    /// same helpers.
    /// </summary>
    private static void Explain(Element element, string label)
    {
        if (Help.TryGetValue(label, out var text))
        {
            element.SetTooltip(text);
        }
    }

    private readonly Settings _settings;
    private readonly EcholocationMod _mod;
    /// <summary>
    /// Receives the message of any exception raised while building or refreshing, prefixed with
    /// "BoneMenu: ".
    /// </summary>
    private readonly System.Action<string> _warning;
    /// <summary>
    /// Page lookup by name, read when a navigation button is pressed. Names of groups that
    /// BuildPage flattens map to the parent page they were drawn onto; for example, Radar Dots maps
    /// to the Radar Settings page.
    /// </summary>
    private readonly Dictionary<string, Page> _pages = [];
    /// <summary>
    /// Pages whose build delegate returned without throwing. A page that was created but is missing
    /// from this set is cleared and rebuilt on the next attempt.
    /// </summary>
    private readonly HashSet<Page> _builtPages = [];
    /// <summary>
    /// Refresh actions per page. Each list is replaced with an empty one just before that page's
    /// build runs, and every control helper appends to the list of the page it draws on. Calling a
    /// helper on a page with no entry would throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Page, List<System.Action>> _refresh = [];
    /// <summary>
    /// The BoneMenu root the caches belong to, compared by reference.
    /// </summary>
    private Page _root;
    private bool _complete;
    /// <summary>
    /// Deadlines measured in Time.unscaledTime, so throttling keeps running when the game's time
    /// scale is slowed or set to zero.
    /// </summary>
    private float _nextTry;
    private float _nextRefresh;

    /// <summary>
    /// Only stores its dependencies. No menu element exists until EnsureBuilt finds a root page.
    /// </summary>
    public MenuPage(Settings settings, EcholocationMod mod, System.Action<string> warning)
    {
        _settings = settings;
        _mod = mod;
        _warning = warning;
    }

    /// <summary>
    /// Safe to call repeatedly. Nothing happens until BoneMenu exposes a root. A build is attempted
    /// when the tree is incomplete and the 2 second retry deadline has passed, and a refresh pass
    /// runs every 0.25 seconds once the tree is complete. Exceptions from either step are reported
    /// through _warning instead of escaping to the caller.
    /// </summary>
    public void EnsureBuilt()
    {
        var root = Page.Root;
        if (root is null)
        {
            return;
        }
        // A different root object means the old pages no longer belong to the visible menu. Every
        // cache and both deadlines are reset so the whole tree is built again under the new root.
        if (!ReferenceEquals(_root, root))
        {
            _root = root;
            _pages.Clear();
            _builtPages.Clear();
            _refresh.Clear();
            _complete = false;
            _nextTry = 0f;
            _nextRefresh = 0f;
        }

        var now = Time.unscaledTime;
        try
        {
            if (!_complete && now >= _nextTry)
            {
                // The retry deadline is set before building. If BuildPage throws, _complete stays
                // false and the next attempt waits 2 seconds instead of repeating on every call.
                _nextTry = now + 2f;
                BuildPage(root, "EchoLocation", Brand, Main);
                // Set only after the whole tree built without an exception. Because _nextRefresh
                // is still due, the first refresh runs in this same call and applies the
                // mode-based title and colours at once.
                _complete = true;
            }

            if (_complete && now >= _nextRefresh)
            {
                _nextRefresh = now + 0.25f;
                RefreshValues();
            }
        }
        catch (System.Exception error)
        {
            // Build and refresh failures share this path. A refresh failure leaves _complete true,
            // so refreshing is tried again on the next 0.25 second tick.
            _warning($"BoneMenu: {error.Message}");
        }
    }

    /// <summary>
    /// Creates or reuses the subpage called name under parent, links it, gives the link its tooltip
    /// and runs build on it once per root. Only the root and pages currently named EchoLocation,
    /// Settings, Modes or Advanced get real subpages. Under any other parent the group is
    /// flattened: name is mapped to parent and build draws straight onto it. For example, Radar
    /// builds the Radar Settings page, so its Radar Dots and Radar Detection groups become controls
    /// on that same page.
    /// </summary>
    private void BuildPage(Page parent, string name, Color color, System.Action<Page> build)
    {
        if (parent.Name != "EchoLocation" && parent.Name != "Settings" && parent.Name != "Modes"
            && parent.Name != "Advanced" && !ReferenceEquals(parent, _root))
        {
            // The flattened path has no built-page guard of its own. It relies on the caller's
            // page being built only once, and its controls register on the parent's refresh list,
            // which already exists.
            _pages[name] = parent;
            build(parent);
            return;
        }

        if (!_pages.TryGetValue(name, out var page))
        {
            page = parent.CreatePage(name, color, 6, true);
            _pages.Add(name, page);
        }
        else if (!HasLink(parent, page))
        {
            // A cached page can lose its link when its parent was cleared for a rebuild, for
            // example when a failed build is retried. HasLink also searches index pages so an
            // existing link is not added twice.
            parent.CreatePageLink(page);
        }
        // Only direct elements of parent are searched for the link to tooltip; the tooltip text
        // comes from Help under the page name.
        foreach (var element in parent.Elements)
        {
            if (element is PageLinkElement link && ReferenceEquals(link.LinkedPage, page))
            {
                Explain(link, name);
            }
        }

        // Once built, a page is left alone under this root. Later calls, such as a parent being
        // rebuilt after a failure elsewhere, only make sure its link exists.
        if (_builtPages.Contains(page))
        {
            return;
        }

        // BoneMenu can retain built subpages across return navigation.
        // Start optional pages clean so presets do not duplicate links.
        foreach (var index in page.IndexPages)
        {
            index.RemoveAll();
        }
        page.RemoveAll();
        // The refresh list is replaced before build runs. This drops actions bound to the elements
        // just removed and gives the control helpers an empty list to append to.
        _refresh[page] = [];

        build(page);

        // Marked only after build returns. If it throws, the page stays unbuilt and is cleared and
        // rebuilt on the next attempt two seconds later.
        _builtPages.Add(page);
    }

    /// <summary>
    /// Depth-first search for a PageLinkElement whose LinkedPage is target. It checks parent's own
    /// elements first, then each of its index pages recursively, and returns true on the first
    /// match and false if none is found.
    /// </summary>
    private static bool HasLink(Page parent, Page target)
    {
        foreach (var element in parent.Elements)
        {
            if (element is PageLinkElement link && ReferenceEquals(link.LinkedPage, target))
            {
                return true;
            }
        }
        foreach (var index in parent.IndexPages)
        {
            if (HasLink(index, target))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fills the top page with On/Off, Mode, a button for the current mode's settings, Blackout,
    /// the pulse button and the Settings hub. The first refresh action renames the page to
    /// ScanStyle.Title of the mode. It colours the page GeneralColor while enabled, or the mode
    /// colour while disabled. Title and colour are written only when they differ from the current
    /// ones.
    /// </summary>
    private void Main(Page page)
    {
        _refresh[page].Add(() =>
        {
            var title = ScanStyle.Title(_settings.Mode);
            if (page.Name != title)
            {
                page.Name = title;
            }
            var nextColor = _settings.Enabled ? GeneralColor : ModeColor(_settings.Mode);
            if (page.Color != nextColor)
            {
                page.Color = nextColor;
            }
        });
        // Save is false because persistence is left to EcholocationMod.SetEnabled. RefreshValues
        // runs at once so the title colour and this toggle update without waiting for the 0.25
        // second tick.
        Toggle(page, "On/Off", () => _settings.Enabled, value =>
        {
            _mod.SetEnabled(value);
            RefreshValues();
        }, false);
        // The callback gets the chosen value as an Enum and casts it back to ScanMode. The
        // immediate refresh then retitles the page and recolours every mode-dependent control.
        var mode = page.CreateEnum("Mode", ModeColor(_settings.Mode), _settings.Mode, value =>
        {
            _mod.SetMode((ScanMode)value);
            RefreshValues();
        });
        mode.SetTooltip(
            "EchoLocation responds to sound, with optional continuous surroundings. LiDAR scans where you look with two right-grip squeezes, staying level as you aim around. Sonar rotates around you. Radar sweeps surface dots inward or outward and detects enabled target types.");
        // Keeps the picker in line with a mode changed from outside the menu, such as by a hotkey,
        // and recolours it to match.
        _refresh[page].Add(() =>
        {
            if (!mode.Value.Equals(_settings.Mode))
            {
                mode.Value = _settings.Mode;
            }
            var nextColor = ModeColor(_settings.Mode);
            if (mode.ElementColor != nextColor)
            {
                mode.ElementColor = nextColor;
            }
        });
        // The target page is looked up when the button is pressed, using the mode's enum name. It
        // therefore resolves to the EchoLocation, LiDAR, Sonar or Radar Settings page registered
        // below, even after the mode changes. The refresh that follows keeps the label and colour
        // current.
        var modeSettings = page.CreateFunction($"{_settings.Mode} Settings", ModeColor(_settings.Mode),
            () => Menu.OpenPage(_pages[$"{_settings.Mode} Settings"]));
        modeSettings.SetTooltip("Open settings for the currently selected mode.");
        _refresh[page].Add(() =>
        {
            var label = $"{_settings.Mode} Settings";
            if (modeSettings.ElementName != label)
            {
                modeSettings.ElementName = label;
            }
            var nextColor = ModeColor(_settings.Mode);
            if (modeSettings.ElementColor != nextColor)
            {
                modeSettings.ElementColor = nextColor;
            }
        });
        Toggle(page, "Blackout View", () => _settings.Blackout, _mod.SetBlackout, false);
        // ManualPulse is called in every mode. Only the label changes, to Restart Radar Scan,
        // while Radar is selected.
        var scan = page.CreateFunction("Send Pulse / Scan", ActionColor, _mod.ManualPulse);
        _refresh[page].Add(() =>
        {
            var nextName = _settings.Mode == ScanMode.Radar ? "Restart Radar Scan" : "Send Pulse / Scan";
            if (scan.ElementName != nextName)
            {
                scan.ElementName = nextName;
            }
        });

        // The hub and its three sections become real subpages because BuildPage treats Settings,
        // Modes and Advanced as containers. Any group nested one level deeper than these is
        // flattened into its parent.
        BuildPage(page, "Settings", Brand, hub =>
        {
            BuildPage(hub, "General", GeneralColor, General);
            BuildPage(hub, "Modes", TimingColor, modes =>
            {
                BuildPage(modes, "EchoLocation Settings", ModeColor(ScanMode.EchoLocation), EchoSettings);
                BuildPage(modes, "LiDAR Settings", ModeColor(ScanMode.LiDAR), Lidar);
                BuildPage(modes, "Sonar Settings", ModeColor(ScanMode.Sonar), Sonar);
                BuildPage(modes, "Radar Settings", ModeColor(ScanMode.Radar), Radar);
            });
            BuildPage(hub, "Advanced", AdvancedColor, Advanced);
        });
    }

    /// <summary>
    /// Fixed colour per mode. Any value other than LiDAR, Radar or Sonar, EchoLocation included,
    /// falls to the red default.
    /// </summary>
    private static Color ModeColor(ScanMode mode) => mode switch
    {
        ScanMode.LiDAR => new(1f, 1f, 1f),
        ScanMode.Radar => new(0.65f, 0.45f, 1f),
        ScanMode.Sonar => new(0.1f, 0.9f, 1f),
        _ => new(1f, 0.18f, 0.22f)
    };

    /// <summary>
    /// Adds a colour picker for LiDAR or Sonar. The local Get reads whichever setting the flag
    /// selects, so the same closure serves the initial value, the comparison and the refresh.
    /// </summary>
    private void ScannerColor(Page page, bool sonar)
    {
        ScanColor Get() => sonar ? _settings.SonarColor : _settings.LidarColor;
        var picker = page.CreateEnum(sonar ? "Sonar Dot Color" : "LiDAR Dot Color", VisualColor, Get(),
            value =>
            {
                if (sonar)
                {
                    _settings.SonarColor = (ScanColor)value;
                    // Picking a Sonar colour turns off the green/red contrast so the chosen colour
                    // shows. The Green Scenery toggle picks up the change in the refresh triggered
                    // just below.
                    _settings.SonarContrast = false;
                }
                else
                {
                    _settings.LidarColor = (ScanColor)value;
                }
                _mod.Save();
                RefreshValues();
            });
        picker.SetTooltip("Choose Distance for the original gradient, or a solid dot color including White. Changes existing dots immediately. " + (sonar ? "Choosing a color turns off Green Scenery / Red Objects; enable that switch again to override the color." : "Independent of Sonar and EchoLocation colors."));
        _refresh[page].Add(() =>
        {
            if (!picker.Value.Equals(Get()))
            {
                picker.Value = Get();
            }
            // The swatch is the colour ScanStyle.Color returns for the chosen ScanColor, with the
            // LiDAR mode argument and no extra flags, for both pickers. Copying only r, g and b
            // through the three-argument Color constructor gives it full opacity.
            var semantic = ScanStyle.Color(ScanMode.LiDAR, Get(), ScanColor.Distance, false, false, 0f);
            var halo = new Color(semantic.r, semantic.g, semantic.b);
            if (picker.ElementColor != halo)
            {
                picker.ElementColor = halo;
            }
        });
    }

    /// <summary>
    /// The arguments after each setter are step, minimum and maximum; for example, the sweep moves
    /// in 0.1 s steps between 0.3 and 4 s. The player fade slider edits ScanPlayerLifetime, the
    /// same value as the Sonar and Radar fade sliders. The shared refresh copies a change made on
    /// one page into the other two.
    /// </summary>
    private void Lidar(Page page)
    {
        ScannerColor(page, false);
        Number(page, "Scan Sweep (seconds)", () => _settings.LidarSweepDuration,
            value => _settings.LidarSweepDuration = value, 0.1f, 0.3f, 4f);
        Number(page, "Scan Dot Lifetime (seconds)", () => _settings.LidarLifetime,
            value => _settings.LidarLifetime = value, 1f, 2f, 30f);
        Number(page, "LiDAR Range (m)", () => _settings.LidarRange,
            value => _settings.LidarRange = value, 10f, 2f, 3000f);
        Number(page, "LiDAR Player Fade (seconds)", () => _settings.ScanPlayerLifetime,
            value => _settings.ScanPlayerLifetime = value, 0.1f, 0.2f, 2f);
    }

    /// <summary>
    /// Rotation moves in 0.5 s steps from 0.5 to 10 s. Dot lifetime can be set below one rotation,
    /// in which case the returns from the start of a turn fade before it completes.
    /// </summary>
    private void Sonar(Page page)
    {
        ScannerColor(page, true);
        Number(page, "Full Rotation (seconds)", () => _settings.SonarSweepDuration,
            value => _settings.SonarSweepDuration = value, 0.5f, 0.5f, 10f);
        Number(page, "Sonar Dot Lifetime (seconds)", () => _settings.SonarLifetime,
            value => _settings.SonarLifetime = value, 0.5f, 1f, 30f);
        Number(page, "Sonar Range (m)", () => _settings.SonarRange,
            value => _settings.SonarRange = value, 5f, 2f, 3000f);
        // Saved by Toggle. ScannerColor turns this off whenever a Sonar colour is chosen.
        Toggle(page, "Green Scenery / Red Objects", () => _settings.SonarContrast,
            value => _settings.SonarContrast = value);
        Number(page, "Sonar Player Fade (seconds)", () => _settings.ScanPlayerLifetime,
            value => _settings.ScanPlayerLifetime = value, 0.1f, 0.2f, 2f);
    }

    /// <summary>
    /// EchoLocation has no controls of its own here, only buttons that open pages built elsewhere.
    /// Each lookup in _pages happens on press, so the Advanced pages, built after this one, already
    /// resolve. General opens the section under the Settings hub.
    /// </summary>
    private void EchoSettings(Page page)
    {
        foreach (var name in new[] { "Sound Inputs", "General", "Visuals", "Player Highlights", "Performance" })
        {
            // C# gives the foreach variable a fresh binding each iteration, so each lambda opens
            // its own page rather than the last name in the array.
            page.CreateFunction(name + "...", VisualColor, () => Menu.OpenPage(_pages[name]));
        }
    }

    private void Radar(Page page)
    {
        // Unlike the scanner pickers, this stores the colour without changing any contrast flag,
        // then saves and refreshes.
        var color = page.CreateEnum("Radar Dot Color", VisualColor, _settings.RadarColor, value =>
        {
            _settings.RadarColor = (ScanColor)value;
            _mod.Save();
            RefreshValues();
        });
        color.SetTooltip("Distance uses white, blue, green, yellow and red from near to far. Solid colors stay the same at every distance.");
        _refresh[page].Add(() =>
        {
            if (!color.Value.Equals(_settings.RadarColor))
            {
                color.Value = _settings.RadarColor;
            }
        });
        // The chosen RadarDirection is stored and saved at once; the refresh keeps the picker in
        // line if the direction is changed elsewhere.
        var direction = page.CreateEnum("Scan Direction", TimingColor, _settings.RadarDirection, value =>
        {
            _settings.RadarDirection = (RadarDirection)value;
            _mod.Save();
            RefreshValues();
        });
        direction.SetTooltip("Inward moves the Radar bands toward you. Outward sends them away from you. Changes take effect on the next frame.");
        _refresh[page].Add(() =>
        {
            if (!direction.Value.Equals(_settings.RadarDirection))
            {
                direction.Value = _settings.RadarDirection;
            }
        });
        // Range steps by 2 m within 4 to 100 m. Pace is seconds per 24 m, in 0.5 s steps from 2 to
        // 30 s.
        Number(page, "Radar Range (m)", () => _settings.RadarRange,
            value => _settings.RadarRange = value, 2f, 4f, 100f);
        Number(page, "Radar Pace (seconds / 24 m)", () => _settings.RadarDuration,
            value => _settings.RadarDuration = value, 0.5f, 2f, 30f);
        // Flattened by BuildPage: these sliders land on the Radar Settings page itself.
        BuildPage(page, "Radar Dots", VisualColor, dots =>
        {
            Number(dots, "Radar Dot Spacing (m)", () => _settings.RadarSpacing,
                value => _settings.RadarSpacing = value, 0.1f, 0.2f, 2f);
            Number(dots, "Radar Trail Length (%)", () => _settings.RadarTrailPercent,
                value => _settings.RadarTrailPercent = value, 5f, 25f, 100f);
            // Bound to DotColorRange, the same setting as Red Dot Distance on the Visuals page;
            // the refresh keeps both sliders equal.
            Number(dots, "Radar Red Distance (m)", () => _settings.DotColorRange,
                value => _settings.DotColorRange = value, 2f, 2f, 3000f);
        });
        BuildPage(page, "Radar Detection", InputColor, detection =>
        {
            // These three toggles are saved individually; the fade slider below shares
            // ScanPlayerLifetime with the LiDAR and Sonar pages.
            Toggle(detection, "Detect Players", () => _settings.RadarPlayers,
                value => _settings.RadarPlayers = value);
            Toggle(detection, "Detect Objects", () => _settings.RadarObjects,
                value => _settings.RadarObjects = value);
            Toggle(detection, "Detect NPCs", () => _settings.RadarNpcs,
                value => _settings.RadarNpcs = value);
            Number(detection, "Radar Player Fade (seconds)", () => _settings.ScanPlayerLifetime,
                value => _settings.ScanPlayerLifetime = value, 0.1f, 0.2f, 2f);
        });
    }

    /// <summary>
    /// Everyday options on the General section of the Settings hub: quality preset, voice
    /// sensitivity, dot shape and brightness, and voice meters.
    /// </summary>
    private void General(Page page)
    {
        // PerformanceLevel is stored as an int and shown through the Quality enum. Picking a level
        // applies the whole preset through ApplyPreset rather than storing the level alone.
        var quality = page.CreateEnum("Quality (High = More Dots)", PerformanceColor,
            (Quality)_settings.PerformanceLevel, value => ApplyPreset((int)(Quality)value));
        Explain(quality, "Quality (High = More Dots)");
        _refresh[page].Add(() =>
        {
            var nextValue = (Quality)_settings.PerformanceLevel;
            if (!quality.Value.Equals(nextValue))
            {
                quality.Value = nextValue;
            }
        });

        // The chosen VoiceSensitivity is saved, and the refresh runs at once so every control on
        // other pages reflects the change.
        var sensitivity = page.CreateEnum("Voice Sensitivity", InputColor,
            _settings.SpeechSensitivity, value =>
            {
                _settings.SpeechSensitivity = (VoiceSensitivity)value;
                _mod.Save();
                RefreshValues();
            });
        Explain(sensitivity, "Voice Sensitivity");
        _refresh[page].Add(() =>
        {
            var nextValue = _settings.SpeechSensitivity;
            if (!sensitivity.Value.Equals(nextValue))
            {
                sensitivity.Value = nextValue;
            }
        });

        // The chosen DotShape is stored, saved and refreshed like the other pickers.
        var shape = page.CreateEnum("Dot Shape", VisualColor, _settings.Shape, value =>
        {
            _settings.Shape = (DotShape)value;
            _mod.Save();
            RefreshValues();
        });
        shape.SetTooltip("Circle is the default. Triangle and Square change surface dots in every mode, including Radar. Does not change silhouettes, footprints or impact patches.");
        _refresh[page].Add(() =>
        {
            if (!shape.Value.Equals(_settings.Shape))
            {
                shape.Value = _settings.Shape;
            }
        });
        Number(page, "Dot Brightness", () => _settings.DotBrightness,
            value => _settings.DotBrightness = value, 0.1f, 0.25f, 3f);
        Toggle(page, "VR Voice Meter", () => _settings.VrVoiceMeter,
            value => _settings.VrVoiceMeter = value);
        // The spectator meter toggle is added only when RuntimePlatformInfo.Standalone is false.
        if (!RuntimePlatformInfo.Standalone)
        {
            Toggle(page, "Spectator Voice Meter", () => _settings.DesktopVoiceMeter,
                value => _settings.DesktopVoiceMeter = value);
        }
    }

    /// <summary>
    /// The shortcut toggle and clap distance slider pass EcholocationMod setters with save false,
    /// so the Save call is left to those methods. Clap distance moves in 0.025 m steps between 0.15
    /// and 0.45 m.
    /// </summary>
    private void Controls(Page page)
    {
        BuildPage(page, "Pulse Shortcut", GeneralColor, shortcut =>
        {
            Toggle(shortcut, "Echo Shortcut Enabled", () => _settings.DoubleClapEnabled,
                _mod.SetDoubleClap, false);
            // Stores the picked PulseShortcut in Settings and saves.
            shortcut.CreateEnum("Echo Pulse Shortcut", GeneralColor, _settings.Shortcut,
                value =>
                {
                    _settings.Shortcut = (PulseShortcut)value;
                    _mod.Save();
                });
            Number(shortcut, "Clap Distance (m)", () => _settings.ClapContactDistance,
                _mod.SetClapDistance, 0.025f, 0.15f, 0.45f, false);
        });
        BuildPage(page, "Pulse Audio", GeneralColor, audio =>
        {
            Toggle(audio, "Clap and Pulse Sounds", () => _settings.PulseSoundEnabled,
                _mod.SetPulseSound, false);
            // Volume runs from 0 to 1 in 0.05 steps and is saved by Number.
            Number(audio, "Volume", () => _settings.PulseSoundVolume,
                value => _settings.PulseSoundVolume = value, 0.05f, 0f, 1f);
            audio.CreateFunction("Test Pulse Sound", ActionColor, _mod.TestPulseSound);
        });
        // The F5/F6 hotkey toggle is added only when RuntimePlatformInfo.Standalone is false.
        if (!RuntimePlatformInfo.Standalone)
        {
            Toggle(page, "Desktop F5 / F6 Hotkeys", () => _settings.DesktopHotkeys,
                value => _settings.DesktopHotkeys = value);
        }
    }

    /// <summary>
    /// Reapply runs the stored level's preset again, overwriting any custom values set below. The
    /// Custom Limits and Timing groups are flattened onto this page.
    /// </summary>
    private void Performance(Page page)
    {
        page.CreateFunction("Reapply Selected Preset", PerformanceColor,
            () => ApplyPreset(_settings.PerformanceLevel));
        Toggle(page, "Continuous Surroundings", () => _settings.ContinuousSurroundings,
            value => _settings.ContinuousSurroundings = value);
        Number(page, "Surroundings Refresh (seconds)", () => _settings.SurroundingsInterval,
            value => _settings.SurroundingsInterval = value,
            0.1f, 0.2f, 2f);
        BuildPage(page, "Custom Limits", PerformanceColor, custom =>
        {
            // Rays per pulse moves in steps of 128 from 128 to 16384. Rays per frame moves in
            // steps of 32 from 32 to 4096, and maximum dots in steps of 512 from 512 to 65536.
            Integer(custom, "Rays Per Pulse", () => _settings.RayCount,
                value => _settings.RayCount = value, 128, 128, 16384);
            Integer(custom, "Requested Rays Per Frame", () => _settings.RaysPerFrame,
                value => _settings.RaysPerFrame = value, 32, 32, 4096);
            Integer(custom, "Requested Maximum Dots", () => _settings.MaxDots,
                value => _settings.MaxDots = value, 512, 512, 65536);
            Toggle(custom, "Optimize Automatic Echoes", () => _settings.OptimizeAutomaticEchoes,
                value => _settings.OptimizeAutomaticEchoes = value);
        });
        BuildPage(page, "Timing", TimingColor, Timing);
    }

    /// <summary>
    /// Settings.ApplyPerformance can change several values at once, so the result is saved and
    /// every page is refreshed immediately rather than on the next 0.25 second tick.
    /// </summary>
    private void ApplyPreset(int level)
    {
        _settings.ApplyPerformance(level);
        _mod.Save();
        RefreshValues();
    }

    /// <summary>
    /// Cooldowns and step distance for EchoLocation pulses, drawn onto the Performance page because
    /// BuildPage flattens this group.
    /// </summary>
    private void Timing(Page page)
    {
        Number(page, "Pulse Gap (seconds)", () => _settings.PulseInterval,
            value => _settings.PulseInterval = value, 0.01f, 0.05f, 2f);
        Number(page, "Mic / Voice Gap (seconds)", () => _settings.MicCooldown,
            value => _settings.MicCooldown = value, 0.05f, 0.15f, 2f);
        Number(page, "Game Sound Gap (seconds)", () => _settings.SoundCooldown,
            value => _settings.SoundCooldown = value, 0.05f, 0.2f, 3f);
        Number(page, "Step Distance (m)", () => _settings.StepDistance,
            value => _settings.StepDistance = value, 0.05f, 0.25f, 2f);
    }

    /// <summary>
    /// The Appearance, Impact Feedback, Bullet Trails and Range groups are all flattened onto the
    /// Visuals page.
    /// </summary>
    private void Visuals(Page page)
    {
        BuildPage(page, "Appearance", Brand, appearance =>
        {
            Number(appearance, "Dot Size (m)", () => _settings.DotSize,
                value => _settings.DotSize = value, 0.001f, 0.002f, 0.2f);
            Number(appearance, "Dot Lifetime (seconds)", () => _settings.DotLifetime,
                value => _settings.DotLifetime = value, 0.1f, 0.3f, 5f);
        });
        BuildPage(page, "Impact Feedback", PerformanceColor, impacts =>
        {
            Toggle(impacts, "Impact Dot Highlight", () => _settings.ImpactGlow,
                value => _settings.ImpactGlow = value);
            // Impact radius moves in 0.25 m steps between 0.25 and 1 m; impact fade in 0.5 s steps
            // between 0.5 and 6 s.
            Number(impacts, "Impact Radius (m)", () => _settings.ImpactGlowRadius,
                value => _settings.ImpactGlowRadius = value, 0.25f, 0.25f, 1f);
            Number(impacts, "Impact Fade (seconds)", () => _settings.ImpactGlowLifetime,
                value => _settings.ImpactGlowLifetime = value, 0.5f, 0.5f, 6f);
        });
        BuildPage(page, "Bullet Trails", PerformanceColor, bullets =>
        {
            Toggle(bullets, "Show Shot Trails", () => _settings.BulletTrails,
                value => _settings.BulletTrails = value);
            Number(bullets, "Trail Lifetime (seconds)", () => _settings.TracerLifetime,
                value => _settings.TracerLifetime = value, 0.1f, 0.1f, 3f);
            Number(bullets, "Shot Trace Range (m)", () => _settings.TracerRange,
                value => _settings.TracerRange = value, 25f, 10f, 3000f);
        });
        BuildPage(page, "Range", VisualColor, range =>
        {
            Number(range, "Reveal Range (m)", () => _settings.Range,
                value => _settings.Range = value, 25f, 4f, 3000f);
            Number(range, "Hearing Range (m)", () => _settings.WorldRange,
                value => _settings.WorldRange = value, 25f, 3f, 3000f);
            Number(range, "Red Dot Distance (m)", () => _settings.DotColorRange,
                value => _settings.DotColorRange = value, 2f, 2f, 3000f);
            // 3000 is the maximum of both range sliders. The chained assignment sets both settings
            // to 3000; then save and refresh move the sliders to match.
            range.CreateFunction("Set Both Ranges to 3000 m", VisualColor,
                () =>
                {
                    _settings.Range = _settings.WorldRange = 3000f;
                    _mod.Save();
                    RefreshValues();
                });
        });
    }

    /// <summary>
    /// Player highlight options: reveal fade, locator range, footprints, and a flattened Detection
    /// group with the running reveal toggle and its thresholds.
    /// </summary>
    private void PlayerSettings(Page page)
    {
        Toggle(page, "Player Highlights Enabled", () => _settings.PlayerHighlights,
            value => _settings.PlayerHighlights = value);
        Number(page, "Reveal Fade (seconds)", () => _settings.PlayerRevealLifetime,
            value => _settings.PlayerRevealLifetime = value, 0.1f, 0.3f, 5f);
        Number(page, "Player Locator Range (m)", () => _settings.PlayerRange,
            value => _settings.PlayerRange = value, 5f, 5f, 3000f);
        Toggle(page, "Player Footprint Trails", () => _settings.PlayerFootprints,
            value => _settings.PlayerFootprints = value);
        Number(page, "Footprint Lifetime (seconds)", () => _settings.FootprintLifetime,
            value => _settings.FootprintLifetime = value, 0.5f, 0.5f, 10f);
        BuildPage(page, "Detection", VisualColor, nearby =>
        {
            Toggle(nearby, "Reveal Running Players", () => _settings.RunningReveal,
                value => _settings.RunningReveal = value);
            // Reveal speed moves in 0.1 m/s steps between 2.5 and 8; Beyond Dots moves in 0.5 m
            // steps between 1 and 6 m.
            Number(nearby, "Reveal Speed (m/s)", () => _settings.MovementThreshold,
                value => _settings.MovementThreshold = value, 0.1f, 2.5f, 8f);
            Number(nearby, "Beyond Dots (m)", () => _settings.DetectionMargin,
                value => _settings.DetectionMargin = value, 0.5f, 1f, 6f);
        });
    }

    /// <summary>
    /// The microphone toggle writes the setting before calling RestartMicrophone, so the restart
    /// sees the new state. Toggle then saves it.
    /// </summary>
    private void Inputs(Page page)
    {
        Toggle(page, "Microphone", () => _settings.MicrophoneEnabled,
            value =>
            {
                _settings.MicrophoneEnabled = value;
                _mod.RestartMicrophone();
            });
        Toggle(page, "Walking and Landing", () => _settings.FootstepsEnabled,
            value => _settings.FootstepsEnabled = value);
        Toggle(page, "Nearby Game Sounds", () => _settings.WorldSoundEnabled,
            value => _settings.WorldSoundEnabled = value);
        Toggle(page, "Fusion Player Voices", () => _settings.FusionVoiceEnabled,
            value => _settings.FusionVoiceEnabled = value);
        BuildPage(page, "Sensitivity", InputColor, sensitivity =>
        {
            // Mic threshold steps by 0.001 between 0.001 and 0.8. Casual and loud voice thresholds
            // have separate ranges, 0.005 to 0.8 and 0.01 to 1.
            Number(sensitivity, "Mic Threshold (Lower = Easier)", () => _settings.MicThreshold,
                value => _settings.MicThreshold = value, 0.001f, 0.001f, 0.8f);
            Number(sensitivity, "Casual Voice Threshold", () => _settings.VoiceRevealThreshold,
                value => _settings.VoiceRevealThreshold = value, 0.001f, 0.005f, 0.8f);
            Number(sensitivity, "Loud Voice Threshold", () => _settings.VoiceLoudThreshold,
                value => _settings.VoiceLoudThreshold = value, 0.005f, 0.01f, 1f);
            Number(sensitivity, "Game Sound Threshold", () => _settings.SoundThreshold,
                value => _settings.SoundThreshold = value, 0.005f, 0.001f, 0.8f);
            Toggle(sensitivity, "Include Looping 3D Sounds", () => _settings.IncludeLoopingAudio,
                value => _settings.IncludeLoopingAudio = value);
        });
    }

    /// <summary>
    /// Each Advanced section is a real subpage, because its parent is named Advanced. These names
    /// are the same keys EchoSettings looks up for its buttons.
    /// </summary>
    private void Advanced(Page page)
    {
        BuildPage(page, "Sound Inputs", InputColor, Inputs);
        BuildPage(page, "Player Highlights", new Color(1f, 0.65f, 0.2f), PlayerSettings);
        BuildPage(page, "Visuals", VisualColor, Visuals);
        BuildPage(page, "Performance", PerformanceColor, Performance);
        BuildPage(page, "Controls", GeneralColor, Controls);
        BuildPage(page, "Troubleshooting", AdvancedColor, Troubleshooting);
    }

    /// <summary>
    /// Device index ranges from -1 to 64 in steps of 1. Each change stores the index before
    /// restarting the microphone, and Integer then saves it.
    /// </summary>
    private void Troubleshooting(Page page)
    {
        Integer(page, "Mic Device (-1 = Default)", () => _settings.MicrophoneDeviceIndex,
            value =>
            {
                _settings.MicrophoneDeviceIndex = value;
                _mod.RestartMicrophone();
            }, 1, -1, 64);
        page.CreateFunction("Restart Mic / Refresh Fusion", AdvancedColor, _mod.RestartMicrophone);
        page.CreateFunction("Print Input Levels", AdvancedColor, _mod.Diagnostics);
    }

    /// <summary>
    /// Shared builder for bool settings. It creates the control with the current value and wires
    /// set plus an optional Save. It attaches the Help tooltip and registers a refresh that copies
    /// the getter's value back. Passing save false skips the Save call, as done for setters routed
    /// through EcholocationMod.
    /// </summary>
    private void Toggle(Page page, string label, System.Func<bool> get, System.Action<bool> set, bool save = true)
    {
        var element = page.CreateBool(label, Text, get(), value =>
        {
            set(value);
            if (save)
            {
                _mod.Save();
            }
        });
        Explain(element, label);
        _refresh[page].Add(() =>
        {
            var value = get();
            if (element.Value != value)
            {
                element.Value = value;
            }
            // On is shown in GeneralColor and off in a fixed grey-blue, so the colour follows
            // outside changes as well as clicks.
            var nextColor = value ? GeneralColor : new Color(0.65f, 0.72f, 0.8f);
            if (element.ElementColor != nextColor)
            {
                element.ElementColor = nextColor;
            }
        });
    }

    /// <summary>
    /// The arguments after set are step, minimum and maximum, passed to CreateFloat. The refresh
    /// compares floats exactly, so any difference from the stored setting, including one made by a
    /// preset, is written back into the slider.
    /// </summary>
    private void Number(Page page, string label, System.Func<float> get, System.Action<float> set,
        float step, float min, float max, bool save = true)
    {
        var element = page.CreateFloat(label, Text, get(), step, min, max, value =>
        {
            set(value);
            if (save)
            {
                _mod.Save();
            }
        });
        Explain(element, label);
        _refresh[page].Add(() =>
        {
            var value = get();
            if (element.Value != value)
            {
                element.Value = value;
            }
        });
    }

    /// <summary>
    /// Same pattern as Number for ints, except it has no save flag and always saves after set.
    /// </summary>
    private void Integer(Page page, string label, System.Func<int> get, System.Action<int> set,
        int step, int min, int max)
    {
        var element = page.CreateInt(label, Text, get(), step, min, max, value =>
        {
            set(value);
            _mod.Save();
        });
        Explain(element, label);
        _refresh[page].Add(() =>
        {
            var value = get();
            if (element.Value != value)
            {
                element.Value = value;
            }
        });
    }

    /// <summary>
    /// Runs every registered refresh action across all pages, enumerating the dictionary with no
    /// guaranteed page order. Each action writes only values that differ, so a pass over an
    /// unchanged menu changes nothing.
    /// </summary>
    private void RefreshValues()
    {
        foreach (var actions in _refresh.Values)
        {
            foreach (var refresh in actions)
            {
                refresh();
            }
        }
    }

    /// <summary>
    /// Display names for PerformanceLevel values. The casts in General and ApplyPreset rely on
    /// these numbers matching the stored levels: 0 is Low, 1 Medium, 2 High.
    /// </summary>
    private enum Quality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
