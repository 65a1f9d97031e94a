/*
 * Shape helpers for radar dots. Valid maps unknown shapes to Circle, Boundary gives twelve outline
 * points inside the −1..1 square, and Alpha gives smoothed coverage for the same three outlines.
 */
namespace Echolocation;

internal static class DotShapes
{
    /// <summary>Normalizes old/invalid per-player overrides to the safe radar shape.</summary>
    internal static DotShape Valid(DotShape shape) =>
        shape is DotShape.Circle or DotShape.Triangle or DotShape.Square ? shape : DotShape.Circle;

    /// <summary>One of the twelve fixed, evenly spaced samples around the shape.</summary>
    internal static (float X, float Y) Boundary(int index, DotShape shape)
    {
        if (shape == DotShape.Circle)
        {
            // Circle points are 30° apart, starting at (1, 0).
            float angle = index * 2f * UnityEngine.Mathf.PI / 12;
            return (System.MathF.Cos(angle), System.MathF.Sin(angle));
        }

        // The triangle gets 4 points per side and the square 3. For a square, index 4 lands on
        // side 1 with fraction 1/3, between (1,−1) and (1,1), giving (1, −1/3).
        int sides = shape == DotShape.Triangle ? 3 : 4, perSide = 12 / sides;
        int side = index / perSide;
        float fraction = (float)(index % perSide) / perSide;
        var a = Corner(side, shape);
        var b = Corner((side + 1) % sides, shape);
        return (a.X + (b.X - a.X) * fraction, a.Y + (b.Y - a.Y) * fraction);
    }

    private static (float X, float Y) Corner(int i, DotShape shape) => shape == DotShape.Triangle
        ? (i switch { 0 => (0, 1), 1 => (-1, -1), _ => (1, -1) })
        : (i switch { 0 => (-1, -1), 1 => (1, -1), 2 => (1, 1), _ => (-1, 1) });
}

/// <summary>Pure circle, triangle, and square boundary coverage.</summary>
internal static class DotTexture
{
    public static float Alpha(float u, float v, DotShape shape = DotShape.Circle)
    {
        // UV is mapped to −1..1. Each distance reaches 1 exactly on its shape's edge; the
        // triangle's three planes pass through the corners (0,1), (−1,−1) and (1,−1) used by
        // Boundary.
        float x = u * 2f - 1f, y = v * 2f - 1f;
        float distance = shape switch
        {
            DotShape.Triangle => System.Math.Max(-y, System.Math.Max(2f * x + y, -2f * x + y)),
            DotShape.Square => System.Math.Max(System.Math.Abs(x), System.Math.Abs(y)),
            _ => System.MathF.Sqrt(x * x + y * y)
        };
        float edge = System.Math.Clamp(1f - distance, 0f, 1f);
        // Smoothstep of the inner margin. For a circle at u = 0.75, v = 0.5, the distance is 0.5
        // and the edge is 0.5, so alpha is 0.25 × 2 = 0.5.
        return edge * edge * (3f - 2f * edge);
    }
}
