/*
 * Replaces unreadable MeshCollider meshes on building pieces with CPU-readable copies rebuilt from
 * the mesh's vertex and index buffers. Bind hooks Apply onto Jotunn's OnPrefabsRegistered event;
 * Apply walks each ZNetScene prefab that has a Piece and asks ReadableCopy for a copy of every
 * unreadable collider mesh. Copies are cached per source mesh, so prefabs sharing a mesh share one
 * copy. A failed copy returns null, is logged, and leaves the collider on its original mesh.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bellero.World
{
    /// <summary>
    /// Stone Fence's collision mesh is unreadable (the mesh has no CPU copy), which the
    /// navigation system cannot use. Give every building piece with such a model a CPU-readable
    /// copy - same vertices and triangles, so building behaviour and the fence's looks are
    /// unchanged.
    /// </summary>
    internal static class FenceFix
    {
        /// <summary>
        /// Read when Apply runs; changing it later does not undo meshes already swapped.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Keyed by the original mesh; only successful copies are stored, so a source that failed
        /// is tried again on the next Apply.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Copies = new Dictionary<Mesh, Mesh>();

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Fixes", "ReadableColliders", true,
                "Give building pieces with unreadable collision models (Valheim's Stone Fence) a"
                + " readable copy, so creatures path around them and the navmesh errors stop.");
            PrefabManager.OnPrefabsRegistered += Apply;
        }

        private static void Apply()
        {
            // With no graphics device the vertex and index buffers cannot be read, so nothing is
            // done; ZNetScene must exist because its prefab list is what gets walked.
            if (!Enabled.Value || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || !ZNetScene.instance)
                return;
            int pieces = 0, fixedCols = 0;
            foreach (var prefab in ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Piece>()))
            {
                bool any = false;
                // Inactive children are included. Example: a piece with two unreadable colliders
                // adds 2 to fixedCols but only 1 to pieces.
                foreach (var mc in prefab.GetComponentsInChildren<MeshCollider>(true))
                {
                    var mesh = mc.sharedMesh;
                    // Readable meshes, including copies swapped in by an earlier Apply, are left
                    // as they are.
                    if (!mesh || mesh.isReadable)
                        continue;
                    var copy = ReadableCopy(mesh);
                    if (!copy)
                    {
                        Plugin.Log.LogWarning($"FenceFix: could not copy {mesh.name} on {prefab.name}");
                        continue;
                    }
                    mc.sharedMesh = copy;
                    any = true;
                    fixedCols++;
                }
                if (any) pieces++;
            }
            if (fixedCols > 0)
                Plugin.Log.LogInfo($"FenceFix: gave {pieces} piece(s) readable collision models ({fixedCols} colliders).");
        }

        /// <summary>
        /// A CPU-readable copy: positions read from the vertex buffer, triangles from the index
        /// buffer in their original order.
        /// </summary>
        private static Mesh ReadableCopy(Mesh src)
        {
            if (Copies.TryGetValue(src, out var cached))
                return cached;
            try
            {
                // Only 32-bit float positions are decoded; a missing position attribute or any
                // other format gives up and the collider keeps its mesh.
                int stream = src.GetVertexAttributeStream(VertexAttribute.Position);
                int off = src.GetVertexAttributeOffset(VertexAttribute.Position);
                if (stream < 0 || src.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
                    return null;
                int count = src.vertexCount;
                Vector3[] verts;
                using (var buf = src.GetVertexBuffer(stream))
                {
                    var bytes = new byte[buf.count * buf.stride];
                    buf.GetData(bytes);
                    verts = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Each vertex lies stride bytes after the previous one, its position at
                        // offset off; e.g. stride 32, off 0, vertex 2 reads floats at bytes 64, 68
                        // and 72.
                        int p = i * buf.stride + off;
                        verts[i] = new Vector3(System.BitConverter.ToSingle(bytes, p),
                            System.BitConverter.ToSingle(bytes, p + 4), System.BitConverter.ToSingle(bytes, p + 8));
                    }
                }
                var tris = new List<int>();
                using (var ib = src.GetIndexBuffer())
                {
                    bool fmt32 = src.indexFormat == IndexFormat.UInt32;
                    int step = fmt32 ? 4 : 2;
                    var bytes = new byte[ib.count * ib.stride];
                    ib.GetData(bytes);
                    // Triangles from every triangle submesh go into one list, so the copy has a
                    // single submesh; other topologies are skipped.
                    for (int sm = 0; sm < src.subMeshCount; sm++)
                    {
                        var desc = src.GetSubMesh(sm);
                        if (desc.topology != MeshTopology.Triangles)
                            continue;
                        for (int t = 0; t < desc.indexCount; t++)
                        {
                            // indexStart counts indices, so it is scaled by the index size: 16-bit
                            // indices, indexStart 30, t 2 read bytes 64-65. Adding baseVertex
                            // makes each index point into the whole vertex array.
                            int p = (desc.indexStart + t) * step;
                            int idx = fmt32 ? System.BitConverter.ToInt32(bytes, p) : System.BitConverter.ToUInt16(bytes, p);
                            tris.Add(idx + desc.baseVertex);
                        }
                    }
                }
                // The index format is set before triangles are assigned so meshes over 65535
                // vertices can hold their indices; vertices are assigned first because Unity
                // checks each triangle index against the vertex count.
                var copy = new Mesh { name = src.name + "_readable", indexFormat = count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                copy.vertices = verts;
                copy.triangles = tris.ToArray();
                copy.RecalculateBounds();
                Copies[src] = copy;
                return copy;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"FenceFix: {e.Message}");
                return null;
            }
        }
    }
}
