/*
 * Covers each game camera's view with a black cube drawn around the camera, using a material at
 * render queue 4998 whose depth test always passes and which writes no depth, so it hides geometry
 * drawn in earlier queues. Tick, called per frame, first checks the enabled flag and open game
 * menus. It then builds the mesh and material lazily with timed retries, and refreshes a cached
 * list of desktop cameras at most every half second unless the camera count changes. Last, it
 * draws for rig cameras, the main camera and the remaining desktop cameras, each once, skipping
 * overlay cameras. Active and Status report the outcome; Reset clears the caches, and Dispose also
 * destroys the assets.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Echolocation;

internal sealed class BlackoutView : IDisposable
{
    internal const int BlackQueue = 4998;
    internal const int EchoQueue = 4999;
    private readonly Action<string> _warning;
    private Mesh? _mesh;
    private Material? _material;
    private int _attempts;
    private float _nextAttempt;
    private bool _disposed;
    /// <summary>
    /// Fixed capacity of 64; AddDesktopCamera drops cameras past it. The flag at the same index in
    /// _knownDesktopCameras marks cameras taken from rig screen options or the pancake WASD camera
    /// rather than from the general scan.
    /// </summary>
    private readonly Camera?[] _desktopCameras = new Camera?[64];
    private readonly bool[] _knownDesktopCameras = new bool[64];
    /// <summary>
    /// Overlay cameras from RigScreenOptions; DrawCamera never blacks these out. The capacity of 16
    /// also limits how many screens RefreshDesktopCameras reads.
    /// </summary>
    private readonly Camera?[] _overlayCameras = new Camera?[16];
    private Il2CppReferenceArray<Camera>? _cameraBuffer;
    /// <summary>
    /// _lastCameraCount starts at -1, which Camera.allCamerasCount never returns, so the first
    /// refresh always runs.
    /// </summary>
    private int _desktopCount, _overlayCount, _lastCameraCount = -1;
    private float _nextCameraRefresh;
    private bool _cameraWarning;
    internal bool Active { get; private set; }
    internal string Status { get; private set; } = "Waiting for player";

    internal BlackoutView(Action<string> warning) { _warning = warning; }

    internal void Tick(float now, bool enabled)
    {
        // Cleared on every tick and set only by DrawCamera, so Active reflects this frame's draws
        // alone.
        Active = false;
        if (_disposed) return;
        if (!enabled)
        {
            Status = "Normal vision";
            return;
        }

        var menu = GUIMenu.Instance;
        var ui = Player.UIRig;
        // Blackout is suspended while the pop-up menu is active or the BoneMenu GUI is active in
        // the hierarchy.
        if ((ui != null && ui.popUpMenu != null && ui.popUpMenu.isActive) ||
            (menu != null && menu.gameObject.activeInHierarchy))
        {
            Status = "Normal vision while a game menu is open";
            return;
        }
        EnsureAssets(now);
        // While EnsureAssets is failing or waiting out its retry delay, nothing is drawn and
        // Status keeps its previous text.
        if (_mesh is null || _material is null) return;
        var rig = Player.ControllerRig;
        var rigCameras = rig != null ? rig.cameras : null;
        var main = Camera.main;
        RefreshDesktopCameras(now);
        // Tracks whether Camera.main was among the rig cameras, so it is not drawn twice;
        // DrawCamera ignores a null main.
        bool mainDrawn = false;
        for (int i = 0; rigCameras != null && i < rigCameras.Length; i++)
        {
            var camera = rigCameras[i];
            if (camera == main) mainDrawn = true;
            DrawCamera(camera);
        }
        if (!mainDrawn) DrawCamera(main);
        for (int i = 0; i < _desktopCount; i++)
        {
            var camera = _desktopCameras[i];
            if (camera == null || camera == main) continue;
            // Cameras from the general scan passed IsDisplayCamera only at the last refresh, which
            // can be up to half a second old, so they are re-checked here. Known-view cameras skip
            // this check.
            if (!_knownDesktopCameras[i] && !IsDisplayCamera(camera)) continue;
            bool drawn = false;
            for (int rigIndex = 0; rigCameras != null && rigIndex < rigCameras.Length; rigIndex++)
            {
                if (rigCameras[rigIndex] == camera) { drawn = true; break; }
            }
            if (!drawn)
                DrawCamera(camera);
        }
        Status = Active ? "Blackout active: echolocation only" : "Waiting for player camera";
    }

    private void RefreshDesktopCameras(float now)
    {
        int count = Camera.allCamerasCount;
        // Example: at now=3.2 with the next refresh due at 3.5 and the count unchanged, this
        // returns; if the count moves from 5 to 6, the list is rebuilt at once.
        if (now < _nextCameraRefresh && count == _lastCameraCount) return;
        _nextCameraRefresh = now + 0.5f;
        _lastCameraCount = count;
        Array.Clear(_desktopCameras, 0, _desktopCameras.Length);
        Array.Clear(_overlayCameras, 0, _overlayCameras.Length);
        _desktopCount = _overlayCount = 0;
        try
        {
            var screens = UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Bonelab.RigScreenOptions>();
            for (int i = 0; i < screens.Length && i < _overlayCameras.Length; i++)
            {
                var screen = screens[i];
                if (screen == null) continue;
                if (screen.OverlayCam != null) _overlayCameras[_overlayCount++] = screen.OverlayCam;
                AddDesktopCamera(screen.cam, true);
            }
            var rigManager = Player.RigManager;
            var pancake = rigManager != null && rigManager.controllerRig != null
                ? rigManager.controllerRig.TryCast<Il2CppSLZ.Rig.PancakeControllerRig>() : null;
            if (pancake != null && pancake.wasdCam != null) AddDesktopCamera(pancake.wasdCam.Camera, true);
            // With a count outside 1 to 1024, only the known cameras gathered above are kept and
            // the full scan is skipped.
            if (count < 1 || count > 1024) return;
            if (_cameraBuffer == null || _cameraBuffer.Length < count)
                _cameraBuffer = new Il2CppReferenceArray<Camera>(Math.Max(32, count));
            count = Camera.GetAllCameras(_cameraBuffer);
            for (int i = 0; i < count; i++)
            {
                var camera = _cameraBuffer[i];
                if (camera != null && IsDisplayCamera(camera)) AddDesktopCamera(camera, false);
            }
        }
        catch (Exception error)
        {
            // Warns once until Reset. Cameras gathered before the exception stay in the list, and
            // the next refresh tries again.
            if (!_cameraWarning)
            {
                _cameraWarning = true;
                _warning("Desktop blackout camera discovery will retry: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Accepts only non-stereo cameras that render to a display rather than to a render texture.
    /// </summary>
    private static bool IsDisplayCamera(Camera camera) =>
        !camera.stereoEnabled && camera.targetTexture == null && camera.targetDisplay >= 0;

    private void AddDesktopCamera(Camera camera, bool knownView)
    {
        // Rejects cameras whose culling mask is empty or holds only layer 5; for example, a mask
        // of 32 gives 32 & ~32 = 0.
        if (camera == null || !camera.isActiveAndEnabled || camera.cameraType != CameraType.Game ||
            (camera.cullingMask & ~(1 << 5)) == 0 || _desktopCount >= _desktopCameras.Length) return;
        for (int i = 0; i < _desktopCount; i++) if (_desktopCameras[i] == camera) return;
        // The flag is written at the current count before the increment, so it stays paired with
        // the camera stored at the same index.
        _knownDesktopCameras[_desktopCount] = knownView;
        _desktopCameras[_desktopCount++] = camera;
    }

    private void DrawCamera(Camera? camera)
    {
        if (camera == null || !camera.isActiveAndEnabled || camera.cameraType != CameraType.Game ||
            (camera.cullingMask & ~(1 << 5)) == 0) return;
        for (int i = 0; i < _overlayCount; i++) if (_overlayCameras[i] == camera) return;
        // Half-extent of the cube, since its vertices lie at ±1. Example: near 0.01 and stereo
        // separation 0.022 give 0.062, raised to 2; with far 3 the cap of 1.2 applies, because the
        // minimum is taken last.
        float distance = Mathf.Max(2f, camera.nearClipPlane * 4f + camera.stereoSeparation);
        distance = Mathf.Min(distance, camera.farClipPlane * .4f);
        var matrix = Matrix4x4.TRS(camera.transform.position, Quaternion.identity, Vector3.one * distance);
        // Uses the lowest layer in the camera's mask, so the camera is certain to render the mesh.
        int layer = VisibleLayer(camera.cullingMask);
        if (layer < 0) return;
        // Passing the camera limits the draw to that camera; Graphics.DrawMesh lasts only one
        // frame, so Tick must run every frame to keep the blackout.
        Graphics.DrawMesh(_mesh, matrix, _material, layer, camera, 0, null,
            ShadowCastingMode.Off, false, null, LightProbeUsage.Off, null);
        Active = true;
    }

    /// <summary>
    /// Keeps the mesh and material but resets the retry counters and the warning flag, so a failed
    /// shader lookup retries at once and its warnings can fire again.
    /// </summary>
    internal void Reset()
    {
        Active = false;
        _attempts = 0;
        _nextAttempt = 0;
        _lastCameraCount = -1;
        _nextCameraRefresh = 0;
        _cameraWarning = false;
        _desktopCount = _overlayCount = 0;
        Array.Clear(_desktopCameras, 0, _desktopCameras.Length);
        Array.Clear(_overlayCameras, 0, _overlayCameras.Length);
        _cameraBuffer = null;
        Status = "Waiting for player";
    }

    private void EnsureAssets(float now)
    {
        if ((_mesh != null && _material != null) || now < _nextAttempt) return;
        _attempts++;
        // Attempts 1 to 5 wait 2 seconds before the next one, and attempt 6 onward waits 10; for
        // example, the sixth attempt at now=20 schedules the next at 30.
        _nextAttempt = now + (_attempts >= 6 ? 10f : 2f);
        DestroyAssets();
        // Shaders are tried in order. The first is accepted only if it exposes _ZTest and _ZWrite;
        // the second is taken with whatever properties it has, because SetInt skips missing ones.
        foreach (var name in new[] { "Hidden/Internal-Colored", "GUI/Text Shader" })
        {
            var shader = QuestShaderBundle.Find(name);
            if (shader == null || !shader.isSupported) continue;
            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = BlackQueue };
            if (name == "Hidden/Internal-Colored" && (!material.HasProperty("_ZTest") || !material.HasProperty("_ZWrite")))
            {
                UnityEngine.Object.Destroy(material);
                continue;
            }
            _material = material;
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.black);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            SetInt(material, "_ZTest", (int)CompareFunction.Always);
            SetInt(material, "_ZWrite", 0);
            SetInt(material, "_Cull", (int)CullMode.Off);
            SetInt(material, "_SrcBlend", (int)BlendMode.One);
            SetInt(material, "_DstBlend", (int)BlendMode.Zero);
            _mesh = MakeCube();
            return;
        }
        Status = "Blackout shader unavailable";
        // Warns only on the first and sixth failed attempts, not on every retry.
        if (_attempts == 1 || _attempts == 6)
            _warning("Blackout could not find an always-visible shader. Turn off Blackout View in the EchoLocation menu to restore normal vision; check EchoLocation diagnostics.");
    }

    private static Mesh MakeCube()
    {
        var points = new[]{ new Vector3(-1,-1,-1), new Vector3(1,-1,-1), new Vector3(1,1,-1), new Vector3(-1,1,-1),
            new Vector3(-1,-1,1), new Vector3(1,-1,1), new Vector3(1,1,1), new Vector3(-1,1,1) };
        var triangles = new[]{ 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,4,7, 0,7,3, 1,2,6, 1,6,5, 3,7,6, 3,6,2, 0,1,5, 0,5,4 };
        var vertices = new Il2CppStructArray<Vector3>(points.Length);
        var colors = new Il2CppStructArray<Color>(points.Length);
        var uvs = new Il2CppStructArray<Vector2>(points.Length);
        // Holds the 36 cube indices twice, 72 in all. The second copy reverses each triangle's
        // winding, for example 0,2,1 becomes 0,1,2, so every face also faces inward toward the
        // camera inside.
        var indices = new Il2CppStructArray<int>(triangles.Length * 2);
        for (int i = 0; i < points.Length; i++)
        {
            vertices[i] = points[i];
            colors[i] = Color.black;
            uvs[i] = new Vector2(.5f, .5f);
        }
        for (int i = 0; i < triangles.Length; i += 3)
        {
            indices[i] = triangles[i]; indices[i + 1] = triangles[i + 1]; indices[i + 2] = triangles[i + 2];
            indices[triangles.Length + i] = triangles[i]; indices[triangles.Length + i + 1] = triangles[i + 2];
            indices[triangles.Length + i + 2] = triangles[i + 1];
        }
        var mesh = new Mesh { name = "Echolocation.Blackout", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices, 0, points.Length);
        mesh.SetColors(colors, 0, points.Length);
        mesh.SetUVs(0, uvs, 0, points.Length);
        mesh.SetTriangles(indices, 0, indices.Length, 0, true, 0);
        return mesh;
    }

    private static int VisibleLayer(int mask)
    {
        // Returns the lowest set bit; for example, mask 0b1100 gives layer 2.
        for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
        return -1;
    }

    private static void SetInt(Material material, string name, int value)
    {
        if (material.HasProperty(name)) material.SetInt(name, value);
    }

    private void DestroyAssets()
    {
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _mesh = null;
        _material = null;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, and after disposal Tick returns at once.
        if (_disposed) return;
        _disposed = true;
        Reset();
        DestroyAssets();
    }
}
