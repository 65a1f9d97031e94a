/*
 * Copies per-frame vertex and color arrays into a Unity mesh and redoes the costly steps (clear,
 * index format, UVs, triangles) only when the mesh, the counts or the UV and triangle array
 * references differ from the last successful call. The cached fields record that last upload, and
 * Invalidate forgets it so the next Upload takes the full path.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Echolocation;
internal sealed class DynamicMeshUpload
{
   private Mesh? _mesh;
   private int _vertices = -1;
   private int _indices = -1;
   private Il2CppStructArray<Vector2>? _uvs;
   private Il2CppStructArray<int>? _triangles;

   internal void Invalidate()
   {
      _mesh = null;
      _vertices = _indices = -1;
      _uvs = null;
      _triangles = null;
   }

   // Upload directly from the caller's fixed arrays. Topology and
   // index-buffer format remain on the full-clear path.
   internal void Upload(Mesh mesh, Il2CppStructArray<Vector3> vertices, Il2CppStructArray<Color> colors,
      Il2CppStructArray<Vector2>? uvs, Il2CppStructArray<int> triangles,
      int vertexCount, int indexCount, bool calculateBounds = false)
   {
      bool topology = _mesh != mesh || _vertices != vertexCount || _indices != indexCount
         || !ReferenceEquals(_uvs, uvs) || !ReferenceEquals(_triangles, triangles);
      // The cache is cleared before the mesh is touched, so if any Set call throws, the next
      // Upload sees a mismatch and rebuilds fully. The fields are refilled only after every step
      // succeeds.
      Invalidate();
      if (topology)
      {
         mesh.Clear();
         // UInt16 indices only reach 65535, so for example 70000 vertices switch the mesh to
         // 32-bit indices.
         mesh.indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
      }
      mesh.SetVertices(vertices, 0, vertexCount, MeshUpdateFlags.DontRecalculateBounds);
      mesh.SetColors(colors, 0, vertexCount, MeshUpdateFlags.DontRecalculateBounds);
      if (topology)
      {
         if (uvs != null) mesh.SetUVs(0, uvs, 0, vertexCount, MeshUpdateFlags.DontRecalculateBounds);
         mesh.SetTriangles(triangles, 0, indexCount, 0, false, 0);
      }

      if (calculateBounds) mesh.RecalculateBounds();
      _mesh = mesh;
      _vertices = vertexCount;
      _indices = indexCount;
      _uvs = uvs;
      _triangles = triangles;
   }
}
