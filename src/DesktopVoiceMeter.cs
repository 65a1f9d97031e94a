/*
 * Builds and drives a Unity UI voice-level meter in one of two forms: a screen-space panel with a
 * segmented bar, threshold and peak markers and status text, or a small world-space capsule
 * floating in front of the headset camera whose tint shows the voice state. Tick is the per-frame
 * entry point. It hides the meter when its setting is off, builds the object tree on demand with
 * retries rate-limited, places it, and refreshes the visuals at most every 0.05 s from a
 * VoiceMeterReading made from the MicrophoneInput. Build, Hide, Reset and Destroy all share the
 * cached UI references. Destroy nulls every one of them, so the next Tick rebuilds from scratch.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.XR;
using MatColor = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace Echolocation;

internal sealed class DesktopVoiceMeter : System.IDisposable
{
    /// <summary>
    /// Desktop state colours: pink for loud, amber for detected talk and green below the talk
    /// threshold. The bar segments and legends reuse them by position.
    /// </summary>
    private static readonly MatColor Pink = new(1f, 0.39f, 0.55f, 1f);

    private static readonly MatColor Amber = new(1f, 0.79f, 0.2f, 1f);

    private static readonly MatColor Green = new(0.2f, 0.95f, 0.65f, 1f);

    /// <summary>
    /// VR capsule tints for the same three states. Their alpha of 0.95 keeps the capsule slightly
    /// translucent.
    /// </summary>
    private static readonly MatColor VrGreen = new(0.18f, 0.9f, 0.32f, 0.95f);
    private static readonly MatColor VrYellow = new(1f, 0.82f, 0.12f, 0.95f);
    private static readonly MatColor VrRed = new(1f, 0.16f, 0.18f, 0.95f);

    private readonly Settings _settings;
    private readonly bool _vr;
    /// <summary>
    /// The bar has 28 segments, so each one covers 1/28 of the fill range and about 12.14 units of
    /// the 340-unit bar.
    /// </summary>
    private readonly Image[] _segments = new Image[28];

    /// <summary>
    /// Created only in VR mode. Paint and Label assign it only when it is non-null, so desktop
    /// graphics keep their default material.
    /// </summary>
    private Material _uiMaterial;
    private Texture2D _vrTexture;
    private RawImage _vrIndicator;

    private GameObject _root;
    private Canvas _canvas;
    private RectTransform _panel;
    private RectTransform _peakMarker;
    private RectTransform _casualMarker;
    private RectTransform _loudMarker;
    private Text _state;
    private Text _values;
    private Text _note;
    private Font _font;
    /// <summary>
    /// Time gate with two uses: it delays build retries and it throttles the 0.05 s display
    /// refresh.
    /// </summary>
    private float _nextUpdate;
    /// <summary>
    /// Peak-hold fill fraction, plus the time until it starts to fall.
    /// </summary>
    private float _peak;
    private float _peakUntil;

    private const float BarWidth = 340f;

    public DesktopVoiceMeter(Settings settings, bool vr = false)
    {
        _settings = settings;
        _vr = vr;
    }

    public void Tick(float now, bool active, MicrophoneInput input)
    {
        // Each instance obeys only the toggle for its own mode, VR or desktop.
        bool dedicated = _vr ? _settings.VrVoiceMeter : _settings.DesktopVoiceMeter;
        if (!active || !_settings.Enabled || !dedicated) { Hide(); return; }
        if (!_vr && RuntimePlatformInfo.Standalone) { Hide(); return; }
        if (!_vr && XRSettings.enabled && !XRSettings.showDeviceView) { Hide(); return; }
        // A non-finite clock returns without hiding, so the meter keeps its last state.
        if (!float.IsFinite(now)) return;

        Camera headset = _vr ? HeadsetCamera() : null;
        if (_vr && headset == null) { Hide(); return; }
        if (_root == null || _canvas == null)
        {
            if (now < _nextUpdate) return;
            // The gate moves 5 s ahead before Build. If Build throws, the exception leaves Tick
            // and the next attempt waits 5 s. On success the gate is reset to now, so this same
            // call goes on to refresh.
            _nextUpdate = now + 5f;
            Build();
            _nextUpdate = now;
        }

        if (_vr)
        {
            // The VR canvas settings are reapplied every tick because the headset camera found
            // this frame may differ from the last one.
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.worldCamera = headset;
            // A negative layer means the camera offers no usable layer, and the meter is hidden.
            int voiceLayer = VoiceMeterPlacement.Layer(headset.cullingMask);
            if (voiceLayer < 0) { Hide(); return; }
            // Layers are rewritten only when the root's layer differs. The true argument includes
            // inactive children, so the hidden capsule also gets the layer.
            if (_root.layer != voiceLayer)
                foreach (Transform child in _root.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = voiceLayer;

            RectTransform rootRect = _root.GetComponent<RectTransform>();
            rootRect.sizeDelta = new Vector2(100f, 28f);
            // The distance is at least 1.25 and stays 0.2 beyond the near clip plane. With a near
            // plane of 0.01 it is 1.25, so the root sits 1.25 forward, 0.575 right and 0.425 down,
            // in the lower right of the view.
            float distance = Mathf.Max(1.25f, headset.nearClipPlane + 0.2f);
            rootRect.position = headset.transform.position + headset.transform.forward * distance
                + headset.transform.right * (distance * 0.46f) - headset.transform.up * (distance * 0.34f);
            rootRect.rotation = headset.transform.rotation;
            // The scale grows with distance to keep a constant angular size: at 1.25 the scale is
            // 0.00125, so the 100-unit root spans 0.125 world units.
            rootRect.localScale = Vector3.one * (0.001f * distance);
            // Rect created the panel with bottom-left anchors; this re-centres it on the root.
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;
            _panel.localScale = Vector3.one;
        }
        else
        {
            if (_canvas.renderMode != RenderMode.ScreenSpaceOverlay) _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.worldCamera = null;
            _canvas.targetDisplay = 0;
            // The panel scales to the smaller of two screen ratios, clamped to 0.5–1.5. At
            // 1920×1080 the ratios are 1.92 and 1.54, which gives 1.5 after the clamp; at 800×600
            // they are 0.8 and 0.857, which gives 0.8.
            float scale = Mathf.Clamp(Mathf.Min(Screen.width / 1000f, Screen.height / 700f), 0.5f, 1.5f);
            _panel.localScale = new Vector3(scale, scale, 1f);
        }
        // The root is shown before the refresh gate, so it stays visible between refreshes.
        if (!_root.activeSelf) _root.SetActive(true);
        if (now < _nextUpdate) return;
        _nextUpdate = now + 0.05f;

        bool micEnabled = VoiceMeterPlacement.Sample(_settings.MicrophoneEnabled, _settings.AnyVoiceMeter);
        bool fresh = VoiceMeterReading.IsFresh(now, input.SampleTime, micEnabled, input.HasLevel);
        VoiceMeterReading reading = new(input.Level, _settings.VoiceRevealThreshold, _settings.VoiceLoudThreshold, fresh);

        if (_vr)
        {
            // The capsule is visible only while the reading is available.
            if (_panel.gameObject.activeSelf != reading.Available) _panel.gameObject.SetActive(reading.Available);
            // Loud is tested before Detected, so a reading that is both shows red.
            MatColor vrColor = reading.Loud ? VrRed : reading.Detected ? VrYellow : VrGreen;
            if (_vrIndicator.color != vrColor) _vrIndicator.color = vrColor;
            return;
        }

        // An unavailable reading turns the state text grey.
        MatColor meterColor = !reading.Available ? new MatColor(0.50f, 0.58f, 0.66f, 1f)
            : reading.Loud ? Pink : reading.Detected ? Amber : Green;
        for (int i = 0; i < _segments.Length; i++)
        {
            float start = (float)i / _segments.Length;
            // A segment's colour depends only on where it starts relative to the talk and loud
            // markers; the level decides only how brightly it is lit.
            MatColor segmentOn = start >= reading.LoudMarker ? Pink : start >= reading.CasualMarker ? Amber : Green;
            // Lit fraction of the segment, blended from 17% brightness up to full colour. With
            // Fill 0.48, segment 13 starts at 0.4643 and gets (0.48−0.4643)×28 ≈ 0.44; segment 14
            // starts at 0.5 and gets 0.
            float litAmount = System.Math.Clamp((reading.Fill - start) * _segments.Length, 0f, 1f);
            MatColor segmentColor = MatColor.Lerp(new MatColor(segmentOn.r * 0.17f,
                segmentOn.g * 0.17f, segmentOn.b * 0.17f, 1f), segmentOn, litAmount);
            // The colour is written only when it changes, so unchanged segments are left alone
            // each refresh.
            if (_segments[i].color != segmentColor) _segments[i].color = segmentColor;
        }

        // Peak hold. A new high is taken at once and held for 0.6 s, then falls 0.035 per refresh
        // but never below the current fill. It is cleared when there is no input.
        if (!reading.Available) _peak = 0f;
        else if (reading.Fill >= _peak)
        {
            _peak = reading.Fill;
            _peakUntil = now + 0.6f;
        }
        else if (now > _peakUntil) _peak = System.Math.Max(reading.Fill, _peak - 0.035f);
        // Markers sit at x = 20 + 340 × fraction, matching the bar's origin. The threshold markers
        // start 3 units lower and are 26 tall, so they overhang the 20-unit bar at both ends.
        _peakMarker.anchoredPosition = new Vector2(20f + BarWidth * _peak, 60f);
        // A peak at or below 0.01 is hidden so an idle meter shows no stray tick.
        _peakMarker.gameObject.SetActive(reading.Available && _peak > 0.01f);
        _casualMarker.anchoredPosition = new Vector2(20f + BarWidth * reading.CasualMarker, 57f);
        _loudMarker.anchoredPosition = new Vector2(20f + BarWidth * reading.LoudMarker, 57f);

        _state.color = meterColor;
        SetText(_state, !reading.Available ? "NO INPUT" : reading.Loud ? "LOUD"
            : reading.Detected ? "DETECTED" : "WHISPER");
        SetText(_values, $"LEVEL {reading.Level:F3}    TALK {_settings.VoiceRevealThreshold:F3}    LOUD {_settings.VoiceLoudThreshold:F3}");
        // Without a reading the input's own status text is shown. Otherwise the note depends on
        // the scan mode.
        string status = !reading.Available ? input.Status
            : (_settings.Mode == ScanMode.EchoLocation
                ? "Your mic level; received chat volume can differ."
                : "Scan mode: voice does not reveal players.");
        // Text longer than 54 characters is cut to 51 plus "...", which is exactly 54.
        SetText(_note, status.Length > 54 ? status.Substring(0, 51) + "..." : status);
    }

    /// <summary>
    /// Returns the first controller-rig camera that passes the VoiceMeterPlacement.Headset check,
    /// or Camera.main if it passes the same check, or null. Tick then hides the VR meter. A missing
    /// rig skips straight to Camera.main.
    /// </summary>
    private static Camera HeadsetCamera()
    {
        Il2CppReferenceArray<Camera> rigCameras = BoneLib.Player.ControllerRig?.cameras;
        if (rigCameras != null)
            for (int i = 0; i < rigCameras.Length; i++)
            {
                Camera camera = rigCameras[i];
                if (camera != null && VoiceMeterPlacement.Headset(camera.isActiveAndEnabled,
                    camera.stereoEnabled, XRSettings.enabled, camera.stereoTargetEye != StereoTargetEyeMask.None))
                    return camera;
            }
        Camera main = Camera.main;
        return main != null && VoiceMeterPlacement.Headset(main.isActiveAndEnabled,
            main.stereoEnabled, XRSettings.enabled, main.stereoTargetEye != StereoTargetEyeMask.None) ? main : null;
    }

    private void Build()
    {
        // Any previous tree, material and texture are torn down first, so rebuilding never leaves
        // earlier objects behind.
        Destroy();
        try
        {
            if (_vr)
            {
                // A dedicated GUI material with depth testing switched off keeps the
                // indicator drawn over level geometry.
                _uiMaterial = new Material(Graphic.defaultGraphicMaterial)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = 5000
                };
                _uiMaterial.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
                // Depth writes are disabled only when the shader exposes the _ZWrite property.
                if (_uiMaterial.HasProperty("_ZWrite")) _uiMaterial.SetInt("_ZWrite", 0);
            }

          // The root is created with a RectTransform and starts inactive. It is hidden from the
          // hierarchy, not saved and kept across scene loads, and Tick activates it.
          _root = new GameObject(_vr ? "EchoLocation.VrVoiceMeter" : "EchoLocation.DesktopVoiceMeter",
            new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() });
        _root.SetActive(false);
        _root.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_root);
        _canvas = _root.AddComponent<Canvas>();
        _canvas.renderMode = _vr ? RenderMode.WorldSpace : RenderMode.ScreenSpaceOverlay;
        _canvas.worldCamera = null;
        _canvas.targetDisplay = 0;
        // A very high sorting order keeps this canvas drawn above other canvases.
        _canvas.sortingOrder = 32700;

        if (_vr)
        {
            // A small procedural capsule; its geometry stays hidden while no microphone
            // reading is available.
            BuildVrIndicator();
            return;
        }

        // Arial is tried first, then LegacyRuntime. Throwing when neither loads sends control to
        // the catch below, which destroys the partial tree before rethrowing.
        try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
        catch (System.Exception) { _font = null; }
        if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (_font == null) throw new System.InvalidOperationException("Voice meter font unavailable.");

        // All positions are measured from the parent's bottom-left, because Rect zeroes anchors
        // and pivot. The 1-unit inset background turns the 380×142 panel's own colour into a
        // border.
        _panel = Rect(_root.transform, "Panel", 22f, 22f, 380f, 142f);
           Paint(_panel, new MatColor(0.17f, 0.24f, 0.31f, 0.95f));
        Paint(Rect(_panel, "Background", 1f, 1f, 378f, 140f), new MatColor(0.018f, 0.026f, 0.045f, 0.97f));
        Paint(Rect(_panel, "Accent", 0f, 108f, 3f, 26f), Pink);
        Label(_panel, "Title", "VOICE LEVEL", 20f, 105f, 185f, 25f, 18, MatColor.white);
        Paint(Rect(_panel, "Badge", 248f, 105f, 112f, 25f), new MatColor(0.07f, 0.10f, 0.14f, 1f));
        _state = Label(_panel, "State", "WHISPER", 252f, 105f, 104f, 25f, 14, Green);
        _state.alignment = TextAnchor.MiddleCenter;
        Label(_panel, "WhisperLegend", "WHISPER", 20f, 84f, 110f, 17f, 10, Green);
        Label(_panel, "TalkLegend", "TALK", 143f, 84f, 90f, 17f, 10, Amber).alignment = TextAnchor.MiddleCenter;
        Label(_panel, "LoudLegend", "LOUD", 270f, 84f, 90f, 17f, 10, Pink).alignment = TextAnchor.MiddleRight;

        // Segment i starts at x = 20 + 340 × i / 28. Its width is 340/28 − 3 ≈ 9.14, which leaves
        // a 3-unit gap between segments.
        for (int i = 0; i < _segments.Length; i++)
            _segments[i] = Paint(Rect(_panel, "Segment" + i, 20f + BarWidth * i / _segments.Length,
                60f, BarWidth / _segments.Length - 3f, 20f), Green);
        // The threshold markers start at the bar origin; Tick moves them to the reading's marker
        // fractions on every refresh.
        _casualMarker = Rect(_panel, "TalkThreshold", 20f, 57f, 2f, 26f);
        Paint(_casualMarker, Amber);
        _loudMarker = Rect(_panel, "LoudThreshold", 20f, 57f, 2f, 26f);
        Paint(_loudMarker, Pink);
        _peakMarker = Rect(_panel, "Peak", 20f, 60f, 2f, 20f);
        Paint(_peakMarker, MatColor.white);
        _values = Label(_panel, "Values", "", 20f, 30f, 345f, 22f, 12, new MatColor(0.86f, 0.91f, 0.98f, 1f));
        _note = Label(_panel, "InputStatus", "", 20f, 9f, 345f, 18f, 11, new MatColor(0.56f, 0.65f, 0.77f, 1f));
        }
        catch { Destroy(); throw; }
    }

    /// <summary>
    /// Draws a white stadium-shaped alpha mask that both capsule layers share, each tinting it
    /// through its RawImage colour.
    /// </summary>
    private void BuildVrIndicator()
    {
        const int width = 200;
        const int height = 56;
        _vrTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = "EchoLocation.VoiceCapsule",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        Il2CppStructArray<MatColor> pixels = new(width * height);
        const float radius = 28f;
        const float halfBarLength = 72f;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // outsideX is the horizontal distance past the central ±72-pixel strip, and
                // insideY is the offset from the middle row. Together they give each pixel's
                // distance from that strip.
                float outsideX = System.Math.Max(System.Math.Abs(x + 0.5f - width / 2f) - halfBarLength, 0f);
                float insideY = y + 0.5f - height / 2f;
                // Alpha is 1 inside a radius of 27.5 and fades over one pixel. At x = 0 on a
                // middle row the distance is about 27.5, so alpha is about 0: the capsule spans
                // roughly the full 200 pixels.
                float alpha = System.Math.Clamp(radius - 0.5f
                    - System.MathF.Sqrt(outsideX * outsideX + insideY * insideY), 0f, 1f);
                pixels[y * width + x] = new MatColor(1f, 1f, 1f, alpha);
            }
        _vrTexture.SetPixels(pixels);
        // Uploads without mipmaps and drops the CPU-side pixel copy, so the texture cannot be read
        // back afterwards.
        _vrTexture.Apply(false, true);

        // A dark 100×28 capsule sits behind a 96×24 tinted capsule inset by 2, which leaves a
        // border. It starts hidden until a refresh sees an available reading.
        _panel = Rect(_root.transform, "VoiceIndicator", 0f, 0f, 100f, 28f);
        PaintCapsule(_panel, new MatColor(0.018f, 0.023f, 0.030f, 0.85f));
        _vrIndicator = PaintCapsule(Rect(_panel, "Status", 2f, 2f, 96f, 24f), VrGreen);
        _panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// The material is assigned without a null check; this is called only from the VR build, after
    /// the material exists.
    /// </summary>
    private RawImage PaintCapsule(RectTransform rect, MatColor color)
    {
        RawImage graphic = rect.gameObject.AddComponent<RawImage>();
        graphic.texture = _vrTexture;
        graphic.color = color;
        graphic.raycastTarget = false;
        graphic.material = _uiMaterial;
        return graphic;
    }

    /// <summary>
    /// Creates a child with anchors and pivot at the bottom-left, so x and y are offsets from the
    /// parent's lower-left corner. Passing false to SetParent keeps the local values as given.
    /// </summary>
    private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
    {
        RectTransform r = new GameObject(name, new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() })
            .GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
        r.anchoredPosition = new Vector2(x, y);
        r.sizeDelta = new Vector2(width, height);
        return r;
    }

    private Image Paint(RectTransform rect, MatColor color)
    {
        Image graphic = rect.gameObject.AddComponent<Image>();
        graphic.color = color;
        graphic.raycastTarget = false;
        if (_uiMaterial != null) graphic.material = _uiMaterial;
        return graphic;
    }

    private Text Label(Transform parent, string name, string value, float x, float y, float width, float height, int size, MatColor color)
    {
        Text text = Rect(parent, name, x, y, width, height).gameObject.AddComponent<Text>();
        text.font = _font;
        text.fontSize = size;
        // Only sizes of 16 or more are bold, which among these labels is just the 18-point title.
        text.fontStyle = size >= 16 ? FontStyle.Bold : FontStyle.Normal;
        text.color = color;
        text.alignment = TextAnchor.MiddleLeft;
        text.raycastTarget = false;
        // Rich text is off so status strings containing angle brackets print literally.
        text.supportRichText = false;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        if (_uiMaterial != null) text.material = _uiMaterial;
        text.text = value;
        return text;
    }

    /// <summary>
    /// Assigns only when the text differs, so an unchanged string is left untouched.
    /// </summary>
    private static void SetText(Text text, string value)
    {
        if (text.text != value) text.text = value;
    }

    /// <summary>
    /// Also hides the VR capsule, so it reappears only after a refresh sees an available reading.
    /// The peak hold is cleared.
    /// </summary>
    public void Hide()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
        if (_vr && _panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
        _peak = 0f;
        _peakUntil = 0f;
    }

    /// <summary>
    /// Clearing the gate lets the next Tick rebuild immediately.
    /// </summary>
    public void Reset()
    {
        Hide();
        Destroy();
        _nextUpdate = 0f;
    }

    /// <summary>
    /// Child graphics go away with the root. The material and texture are separate objects, so they
    /// are destroyed on their own. All references, including the segment array, are cleared so Tick
    /// sees a null root and rebuilds.
    /// </summary>
    private void Destroy()
    {
        if (_root != null)
        {
            _root.SetActive(false);
            Object.Destroy(_root);
        }
        if (_uiMaterial != null) Object.Destroy(_uiMaterial);
        if (_vrTexture != null) Object.Destroy(_vrTexture);
        _root = null;
        _canvas = null;
        _uiMaterial = null;
        _vrTexture = null;
        _vrIndicator = null;
        _panel = _peakMarker = _casualMarker = _loudMarker = null;
        _state = _values = _note = null;
        _font = null;
        System.Array.Clear(_segments, 0, _segments.Length);
    }

    public void Dispose() => Destroy();
}
