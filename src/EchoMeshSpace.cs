/*
 * Builds and checks the local-to-world matrix for drawing a mesh snapshot of a renderer.
 * TryGetDrawMatrix takes a finite affine matrix from TryGetTransformMatrix and maps the snapshot's
 * local bounds into world space. It can then require that box to fit inside a padded copy of the
 * renderer's own world bounds. SameScale compares two scale vectors with a relative tolerance.
 */
using System;
using UnityEngine;

namespace Echolocation;

internal static class EchoMeshSpace {
    internal static bool TryGetDrawMatrix(
        Renderer renderer, SkinnedMeshRenderer skin, Mesh snapshot,
        out Matrix4x4 matrix, bool validateBounds = true) {
        if (!TryGetTransformMatrix(renderer, skin, out matrix))
            return false;
        var localBounds = snapshot.bounds;
        if (!Usable(localBounds))
            return false;
        var extents = localBounds.extents;
        var center = matrix.MultiplyPoint3x4(localBounds.center);
        // Each axis sums the absolute row entries times the local extents, giving the axis-aligned
        // box that encloses the rotated, scaled box; a 90° turn about z swaps the x and y extents.
        var worldExtents = new Vector3(
            Math.Abs(matrix[0, 0]) * extents.x + Math.Abs(matrix[0, 1]) * extents.y +
            Math.Abs(matrix[0, 2]) * extents.z,
            Math.Abs(matrix[1, 0]) * extents.x + Math.Abs(matrix[1, 1]) * extents.y +
            Math.Abs(matrix[1, 2]) * extents.z,
            Math.Abs(matrix[2, 0]) * extents.x + Math.Abs(matrix[2, 1]) * extents.y +
            Math.Abs(matrix[2, 2]) * extents.z);
        if (!Finite(center) || !Finite(worldExtents)) return false;
        if (!validateBounds) return true;
        var worldBounds = renderer.bounds;
        if (!Usable(worldBounds)) return false;
        var delta = center - worldBounds.center;
        // With a renderer extent of 1, tolerance is 1.65, so a center offset of 0.5 plus an extent
        // of 1 passes (1.5 ≤ 1.65).
        var tolerance = worldBounds.extents * 1.5f + Vector3.one * 0.15f;
        return Math.Abs(delta.x) + worldExtents.x <= tolerance.x &&
               Math.Abs(delta.y) + worldExtents.y <= tolerance.y &&
               Math.Abs(delta.z) + worldExtents.z <= tolerance.z;
    }

    internal static bool TryGetTransformMatrix(
        Renderer renderer, SkinnedMeshRenderer skin, out Matrix4x4 matrix) {
        // A skinned renderer uses its transform's matrix instead of the renderer's.
        matrix = skin != null ? skin.transform.localToWorldMatrix
            : renderer.localToWorldMatrix;
        for (var row = 0; row < 4; row++)
            for (var col = 0; col < 4; col++)
                if (!float.IsFinite(matrix[row, col])) return false;
        // The bottom row must be (0,0,0,1) within 1e-5, so MultiplyPoint3x4 stays valid.
        if (Math.Abs(matrix[3, 0]) > 0.00001f ||
            Math.Abs(matrix[3, 1]) > 0.00001f ||
            Math.Abs(matrix[3, 2]) > 0.00001f ||
            Math.Abs(matrix[3, 3] - 1f) > 0.00001f)
            return false;
        return true;
    }

    internal static bool SameScale(Vector3 first, Vector3 second) {
        return Finite(first) && Finite(second) &&
               Close(first.x, second.x) && Close(first.y, second.y) && Close(first.z, second.z);
    }

    private static bool Close(float first, float second) {
        // For 2.0 against 2.0001, epsilon is 0.0002, so they match; near zero, the floor gives
        // 1e-8.
        var epsilon = 0.0001f * Math.Max(0.0001f, Math.Max(Math.Abs(first), Math.Abs(second)));
        return Math.Abs(first - second) <= epsilon;
    }

    private static bool Usable(Bounds bounds) {
        return Finite(bounds.center) && Finite(bounds.extents) &&
               bounds.extents.x >= 0 && bounds.extents.y >= 0 && bounds.extents.z >= 0 &&
               bounds.extents.sqrMagnitude > 0f;
    }

    private static bool Finite(Vector3 value) {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }
}
