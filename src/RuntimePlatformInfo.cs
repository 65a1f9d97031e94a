/*
 * Reports platform facts: Standalone checks for Android, and Describe joins platform, engine
 * version, device, graphics API, shader level, 32-bit index support and process architecture into
 * one semicolon-separated line.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Echolocation;

/// Standalone is true on the Android headset build.
internal static class RuntimePlatformInfo
{
    internal static bool Standalone => Application.platform ==
        RuntimePlatform.Android;

    internal static string Describe() =>
        $"platform={Application.platform}; " +
        $"Unity={Application.unityVersion}; " +
        $"device={SystemInfo.deviceModel}; " +
        $"graphics={SystemInfo.graphicsDeviceType}; " +
        $"shader level={SystemInfo.graphicsShaderLevel}; " +
        $"32-bit indices={SystemInfo.supports32bitsIndexBuffer}; " +
        $"process={RuntimeInformation.ProcessArchitecture}";
}
