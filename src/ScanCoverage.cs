/*
 * Buckets scan hit points into 2-unit grid cells, each keeping the bounding box of the points that
 * fell inside it, then uses those boxes to weight new points by how close they lie to covered
 * space. Begin starts a batch by clearing cells and recording an eye position and range, Add fills
 * the batch, and Gain reads cells only while the batch is at most 0.4 time units old. ScanStyle
 * turns sample indices into unit directions and colours, and ScopedVolume scales a volume level
 * and later hands back the level it found.
 */
using System;
using UnityEngine;

namespace Echolocation
{
internal sealed class ScanCoverage
{
    /// <summary>
    /// Keyed by Key's floored cell coordinates; Add stops creating new cells once 4096 exist,
    /// though existing cells still grow.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(int X, int Y, int Z), Cell> _cells = new(4096);
    /// <summary>
    /// Negative infinity lets the first Begin always start a batch and keeps Gain's freshness test
    /// failing until then.
    /// </summary>
    private float _time = float.NegativeInfinity;
    private float _eyeX, _eyeY, _eyeZ, _range;

    public int CellCount => _cells.Count;
    public bool Begin(float now, float x, float y, float z, float range) {
        // A call within 0.15 of the last batch keeps accumulating; a now earlier than _time
        // restarts.
        if (now >= _time && now - _time < .15f) return false;
        _cells.Clear(); _time = now; _eyeX = x; _eyeY = y; _eyeZ = z; _range = range;
        return true;
    }
    public void Add(float x, float y, float z) {
        // Drops non-finite or huge coordinates and points outside the range sphere around the eye
        // stored by Begin.
        if (!Finite(x, y, z) || Squared(x - _eyeX, y - _eyeY, z - _eyeZ) > _range * _range) return;
        var key = Key(x, y, z);
        if (_cells.TryGetValue(key, out var cell)) {
            cell.MinX = Math.Min(cell.MinX, x); cell.MaxX = Math.Max(cell.MaxX, x);
            cell.MinY = Math.Min(cell.MinY, y); cell.MaxY = Math.Max(cell.MaxY, y);
            cell.MinZ = Math.Min(cell.MinZ, z); cell.MaxZ = Math.Max(cell.MaxZ, z);
            // Cell is a struct, so the widened copy must be written back or the change is lost.
            _cells[key] = cell;
        }
        else if (_cells.Count < 4096) _cells[key] = new Cell { MinX=x,MaxX=x,MinY=y,MaxY=y,MinZ=z,MaxZ=z };
    }
    /// <summary>
    /// Returns 0..1: full weight near the eye or a recorded box, fading to 0 over the last unit of
    /// margin, times a fade over the last unit of range (range 10, distance 9.5 gives 0.5).
    /// </summary>
    public float Gain(float now, float x, float y, float z, float eyeX, float eyeY, float eyeZ, float range, float margin) {
        if (!float.IsFinite(now) || !Finite(x,y,z) || !Finite(eyeX,eyeY,eyeZ) || !float.IsFinite(range) || !float.IsFinite(margin)) return 0;
        margin = Math.Clamp(margin, 1, 6);
        var actualDistanceSq = Squared(x - eyeX, y - eyeY, z - eyeZ);
        var actualDistance = MathF.Sqrt(actualDistanceSq);
        if (actualDistance >= range) return 0;
        var outerSuppression = Math.Clamp(range - actualDistance, 0, 1);
        if (actualDistance <= margin - 1) return outerSuppression;

        // Starts from the squared distance to the eye, so the eye itself counts as covered; the
        // loops lower it to the nearest box.
        var areaGain = actualDistanceSq;
        var coveredDistance = (margin - 1) * (margin - 1);
        if (_cells.Count != 0 && now >= _time && now - _time <= .4f) {
            var origin = Key(x, y, z);
            // Cells are 2 wide, so margin 3 gives radius 2 and a 5x5x5 block of candidate cells.
            var radius = (int)Math.Ceiling(margin / 2);
            var maximumGap = margin * margin;
            for (var dx = -radius; dx <= radius; dx++) {
                var nearX = (origin.X + dx) * 2f;
                // Distance from the point to the cell's whole slab; a slab already beyond margin
                // cannot hold a close box, so the lookup is skipped.
                var gapX = Math.Max(0, Math.Max(nearX - x, x - (nearX + 2)));
                if (gapX * gapX > maximumGap) continue;
                for (var dy = -radius; dy <= radius; dy++) {
                    var nearY = (origin.Y + dy) * 2f;
                    var gapY = Math.Max(0, Math.Max(nearY - y, y - (nearY + 2)));
                    var xySq = gapX * gapX + gapY * gapY;
                    if (xySq > maximumGap) continue;
                    for (var dz = -radius; dz <= radius; dz++) {
                        var nearZ = (origin.Z + dz) * 2f;
                        var gapZ = Math.Max(0, Math.Max(nearZ - z, z - (nearZ + 2)));
                        if (xySq + gapZ * gapZ > maximumGap) continue;
                        if (!_cells.TryGetValue((origin.X + dx, origin.Y + dy, origin.Z + dz), out var cell)) continue;
                        var hitX = Math.Max(0, Math.Max(cell.MinX - x, x - cell.MaxX));
                        var hitY = Math.Max(0, Math.Max(cell.MinY - y, y - cell.MaxY));
                        var hitZ = Math.Max(0, Math.Max(cell.MinZ - z, z - cell.MaxZ));
                        areaGain = Math.Min(areaGain, Squared(hitX, hitY, hitZ));
                        // Within margin - 1 of a box means full weight, so the search stops early.
                        if (areaGain <= coveredDistance) return outerSuppression;
                    }
                }
            }
        }
        var areaDistance = MathF.Sqrt(areaGain);
        // Margin is at least 1, so the divisor is 1; margin 3 and box distance 2.5 give alpha 0.5,
        // and smoothstep keeps it at 0.5.
        var alpha = Math.Clamp((margin - areaDistance) / Math.Min(1, margin), 0, 1);
        return alpha * alpha * (3 - 2 * alpha) * outerSuppression;
    }
    public void Reset() { _cells.Clear(); _time = float.NegativeInfinity; }
    /// <summary>
    /// Floors instead of truncating, so x = -0.5 lands in cell -1, not 0.
    /// </summary>
    static (int X, int Y, int Z) Key(float x, float y, float z) => ((int)MathF.Floor(x / 2), (int)MathF.Floor(y / 2), (int)MathF.Floor(z / 2));
    private struct Cell { public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ; }
    static float Squared(float x, float y, float z) => x*x + y*y + z*z;
    /// <summary>
    /// The 1e7 bound also keeps Key's int casts and the squared distances in range.
    /// </summary>
    static bool Finite(float x, float y, float z) => float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) && Math.Abs(x)<1e7f && Math.Abs(y)<1e7f && Math.Abs(z)<1e7f;
}

internal static class ScanStyle
{
    /// <summary>
    /// Five stops for DistanceColor, running near to far.
    /// </summary>
    static readonly (float r, float g, float b)[] Palette = {
        (1f, 1f, 1f), (.12f, .35f, 1f), (.12f, 1f, .2f), (1f, .92f, .1f), (1f, .12f, .08f),
    };

    internal static string Title(ScanMode mode) => "EchoLocation";

    /// <summary>
    /// Splits total into a grid about three times wider than tall, then refits columns; total 100
    /// gives 18, then 6 rows and 17 columns.
    /// </summary>
    internal static (float x, float y, float z) SonarDirection(int sample, int total) {
        var columns = (int)MathF.Ceiling(MathF.Sqrt(total * 3f));
        var rows = (total + columns - 1) / columns;
        columns = (total + rows - 1) / rows;
        var column = sample / rows;
        var row = sample % rows;
        // Odd columns run downward so consecutive samples stay adjacent in a serpentine.
        if ((column & 1) == 1) row = rows - 1 - row;
        var yaw = MathF.Tau * (column + .5f) / columns;
        // Pitch spans -65 to +45 degrees while yaw covers the full circle.
        var pitch = (-65 + 110 * (row + .5f) / rows) * MathF.PI / 180;
        return Direction(yaw, pitch);
    }

    internal static (float r, float g, float b) SonarColor(bool trackedObject) => trackedObject ? (1f, .08f, .05f) : (.08f, 1f, .18f);

    /// <summary>
    /// Enum values outside Distance..Purple fall back to Distance.
    /// </summary>
    internal static ScanColor ValidColor(ScanColor value) => value is >= ScanColor.Distance and <= ScanColor.Purple ? value : ScanColor.Distance;

    internal static (float r, float g, float b) Color(ScanMode mode, ScanColor lidar, ScanColor sonar, bool contrast, bool trackedObject, float distance) {
        // Contrast overrides the chosen colour only in sonar mode.
        if (mode == ScanMode.Sonar && contrast) return SonarColor(trackedObject);
        var value = mode switch {
            ScanMode.Sonar => sonar,
            ScanMode.LiDAR => lidar,
            _ => ScanColor.Distance,
        };
        return value switch {
            ScanColor.White => (1, 1, 1),
            ScanColor.Cyan => (.08f, .95f, 1),
            ScanColor.Blue => (.12f, .35f, 1),
            ScanColor.Green => (.12f, 1, .2f),
            ScanColor.Yellow => (1, .92f, .1f),
            ScanColor.Orange => (1, .45f, .08f),
            ScanColor.Red => (1, .12f, .08f),
            ScanColor.Pink => (1, .3f, .6f),
            ScanColor.Purple => (.65f, .25f, 1),
            _ => DistanceColor(distance),
        };
    }

    internal static (float r, float g, float b) DistanceColor(float distance01) {
        // Non-finite distance is treated as farthest; 0.3 gives t 1.2, pair 1-2, blend 0.2
        // smoothed to 0.104.
        var t = Math.Clamp(float.IsFinite(distance01) ? distance01 : 1, 0, 1) * 4;
        // The cap keeps i + 1 inside Palette when distance01 is 1.
        var i = Math.Min((int)t, 3);
        var blend = t - i;
        blend = blend * blend * (3 - 2 * blend);
        var a = Palette[i];
        var b = Palette[i + 1];
        return (a.r + (b.r - a.r) * blend, a.g + (b.g - a.g) * blend, a.b + (b.b - a.b) * blend);
    }

    /// <summary>
    /// Unlike SonarDirection the column count is not refitted, and yaw covers only -55..55 degrees.
    /// </summary>
    internal static (float x, float y, float z) LidarDirection(int sample, int total) {
        var columns = (int)MathF.Ceiling(MathF.Sqrt(total * 1.5f));
        var rows = (total + columns - 1) / columns;
        var column = sample / rows;
        var row = sample % rows;
        if ((column & 1) == 1) {
            row = rows - 1 - row;
        }

        var yaw = (-55 + 110 * (column + .5f) / columns) * MathF.PI / 180;
        var pitch = (-60 + 90 * (row + .5f) / rows) * MathF.PI / 180;
        return Direction(yaw, pitch);
    }

    /// <summary>
    /// Normalises a horizontal heading, falling back first to the given fallback and then to +z
    /// when a length is zero or non-finite.
    /// </summary>
    internal static (float x, float z) LevelHeading(float x, float z, float fallbackX = 0, float fallbackZ = 1) {
        var length = x * x + z * z;
        if (!float.IsFinite(length) || length < 0.0001f) {
            x = fallbackX;
            z = fallbackZ;
            length = x * x + z * z;
        }

        if (!float.IsFinite(length) || length < 0.0001f) {
            return (0, 1);
        }

        var inverse = 1 / MathF.Sqrt(length);
        return (x * inverse, z * inverse);
    }

    /// <summary>
    /// Rotates the pattern about the vertical axis so its +z axis points along the heading; heading
    /// (0,1) leaves it unchanged.
    /// </summary>
    internal static (float x, float y, float z) LevelLidarDirection(int sample, int total, float headingX, float headingZ) {
        var (forward, lift, side) = LidarDirection(sample, total);
        return (forward * headingZ + side * headingX, lift, side * headingZ - forward * headingX);
    }

    internal static (float x, float y, float z) FloorDirection(int sample) {
        // Fixed fractional steps spread samples evenly without a grid; pitch stays between -65 and
        // -10 degrees, always downward.
        var proximal = (.5f + sample * .618034f) % 1f;
        var lateral = (.5f + sample * .41421357f) % 1f;
        var yaw = (-75 + 150 * proximal) * MathF.PI / 180;
        var pitch = (-65 + 55 * lateral) * MathF.PI / 180;
        return Direction(yaw, pitch);
    }

    /// <summary>
    /// Yaw 0 and pitch 0 give +z, positive pitch raises y, and the result has unit length.
    /// </summary>
    private static (float x, float y, float z) Direction(float yaw, float pitch) {
        float cosine = MathF.Cos(pitch);
        return (MathF.Sin(yaw) * cosine, MathF.Sin(pitch), MathF.Cos(yaw) * cosine);
    }

    /// <summary>
    /// Elapsed 0.5 of duration 2 with total 100 releases 25 samples.
    /// </summary>
    internal static int AvailableSamples(float elapsed, float duration, int total) =>
        Math.Clamp((int)(Math.Clamp(elapsed / duration, 0, 1) * total), 0, total);
}

internal sealed class ScopedVolume
{
    float _original;
    float _applied;
    bool _set;

    public float Original(float current) {
        // Recaptures when nothing is applied or when current differs from what Apply set, so
        // outside volume changes become the new original.
        if (!_set || Math.Abs(current - _applied) > .0001f) _original = current;
        return _original;
    }

    public float Apply(float current, float gain) {
        var original = Original(current);
        // Gain is clamped to 0..1, with non-finite gain treated as 0, so volume never exceeds the
        // original.
        _applied = original * Math.Clamp(float.IsFinite(gain) ? gain : 0, 0, 1);
        _set = true;
        return _applied;
    }

    public float Restore(float current) {
        var original = Original(current);
        // Clearing the flag makes the next call capture a fresh original.
        _set = false;
        return original;
    }
}

}
