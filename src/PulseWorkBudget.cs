/*
 * Clamps per-quality work sizes: quality 0 gets the smallest cap, 2 the largest, and any other
 * value the middle one.
 */
namespace Echolocation;

internal static class PulseWorkBudget
{
    /// <summary>Adaptive floor never changes the user's Low/Balanced/Good configuration.</summary>
    public static int RayLimit(int quality, int requested, float frameSeconds)
    {
        int maximum = quality switch { 0 => 96, 2 => 320, _ => 192 };
        // Frames slower than 60 fps halve the ray cap. At quality 1 with 0.02 s frames, a request
        // of 300 gives 96.
        if (float.IsFinite(frameSeconds) && frameSeconds > 1f / 60f) maximum /= 2;
        return Math.Clamp(requested, 16, maximum);
    }
    public static int DotLimit(int quality, int requested)
    {
        int maximum = quality switch { 0 => 2048, 2 => 8192, _ => 4096 };
        return Math.Clamp(requested, 512, maximum);
    }
    public static double Milliseconds(int quality) => quality switch { 0 => .6d, 2 => 1.4d, _ => 1d };
}
