/*
 * Loads one shader from an asset bundle, embedded in the assembly or found in a folder beside it,
 * and otherwise falls back to Shader.Find with the caller's name. Loading is tried once until
 * Dispose, and Status reports how the last attempt ended.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.IO;
using UnityEngine;

namespace Echolocation;

internal static class QuestShaderBundle
{
    internal const string ResourceName = "Echolocation.Assets.echo-shaders-android.bundle";
    private static AssetBundle _bundle; private static Shader _shader; private static bool _attempted;
    internal static Shader Find(string fallback)
    {
        // When RuntimePlatformInfo.Standalone is false, only the fallback name is looked up and
        // the bundle is never touched.
        if (!RuntimePlatformInfo.Standalone) return Shader.Find(fallback);
        if (!_attempted) Load();
        return _shader != null ? _shader : Shader.Find(fallback);
    }
    private static void Load()
    {
        // Set before the attempt, so a failed load is not retried on later calls until Dispose
        // clears it.
        _attempted = true;
        try
        {
            System.Reflection.Assembly assembly = typeof(QuestShaderBundle).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream != null)
                {
                    // Accepts an embedded resource only if it is non-empty and no larger than 8
                    // MiB.
                    if (stream.Length <= 0 || stream.Length > 8388608)
                        throw new InvalidDataException("Unexpected Android shader resource size");
                    using var copied = new MemoryStream((int)stream.Length);
                    stream.CopyTo(copied);
                    _bundle = AssetBundle.LoadFromMemory(new Il2CppStructArray<byte>(copied.ToArray()));
                }
                else
                {
                    // Used only when no embedded resource exists. A null directory becomes an
                    // empty string, which yields a relative path.
                    string path = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", "EchoLocation", "echo-shaders-android.bundle");
                    if (!File.Exists(path))
                    {
                        Status = "Android shader bundle missing; using game shaders (unverified on device)";
                        return;
                    }
                    _bundle = AssetBundle.LoadFromFile(path);
                }
                _shader = _bundle != null ? _bundle.LoadAsset<Shader>("assets/echolocation/shaders/echovertexcolor.shader") : null;
                // A shader the device reports as unsupported is treated like a missing one, and
                // its bundle is unloaded.
                if (_shader == null || !_shader.isSupported)
                {
                    _shader = null; ReleaseBundle(); Status = "Android shader unsupported; using game shaders";
                }
                else
                {
                    Status = "Android stereo shader loaded" + (stream != null ? " from DLL" : " from development file");
                }
            }
        }
        catch (Exception ex) { _shader = null; try { ReleaseBundle(); } catch { } Status = "Android shader load failed: " + ex.GetBaseException().Message; }
    }
    private static void ReleaseBundle()
    {
        AssetBundle bundle = _bundle; _bundle = null;
        // Passing true also unloads assets loaded from the bundle, including the shader.
        if (bundle != null) bundle.Unload(true);
    }
    internal static void Dispose()
    {
        try { ReleaseBundle(); }
        finally { _shader = null; _attempted = false; Status = "Not requested"; }
    }
    internal static string Status { get; private set; } = "Not requested";
}
