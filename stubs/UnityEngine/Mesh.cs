// Stand-in for the engine's meshes: vertex data, sub-meshes, bounds and the GPU buffer read-back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        [Serializable]
        internal sealed class SubMesh { public int[] indices = new int[0]; public MeshTopology topology = MeshTopology.Triangles; public int baseVertex; }

        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Vector2[] m_uv = new Vector2[0];
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        List<SubMesh> m_subMeshes = new List<SubMesh> { new SubMesh() };
        bool m_readable = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public Mesh() { }
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set { while (m_subMeshes.Count < value) m_subMeshes.Add(new SubMesh()); if (value >= 0 && value < m_subMeshes.Count) m_subMeshes.RemoveRange(value, m_subMeshes.Count - value); }
        }

        // Reading or writing the arrays of a mesh that is no longer readable fails as in the engine (empty result, error logged).
        T[] Read<T>(T[] a, string what) { if (m_readable) return (T[])a.Clone(); Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false)"); return new T[0]; }
        T[] Write<T>(T[] v) => v == null ? new T[0] : (T[])v.Clone();
        public Vector3[] vertices { get => Read(m_vertices, "vertices"); set { m_vertices = Write(value); } }
        public Vector3[] normals { get => Read(m_normals, "normals"); set => m_normals = Write(value); }
        public Vector2[] uv { get => Read(m_uv, "uv"); set => m_uv = Write(value); }
        public BoneWeight[] boneWeights { get => Read(m_boneWeights, "boneWeights"); set => m_boneWeights = Write(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = Write(value); }
        public int[] triangles
        {
            get => m_readable ? m_subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices.Select(i => i + s.baseVertex)).ToArray() : Read(new int[0], "triangles");
            // Assigning here never touches bounds in this stub, unlike Unity, which recalculates
            // the bounding volume when a triangle array is assigned, so callers of this stub must
            // call RecalculateBounds themselves.
            set { if (Valid(value)) m_subMeshes = new List<SubMesh> { new SubMesh { indices = (int[])value.Clone() } }; }
        }
        bool Valid(int[] idx)
        {
            if (idx != null && idx.All(i => i >= 0 && i < m_vertices.Length)) return true;
            Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + idx?.Length + ", VertexCount: " + m_vertices.Length);
            return false;
        }
        public int[] GetTriangles(int submesh) => m_subMeshes[submesh].indices.Select(i => i + m_subMeshes[submesh].baseVertex).ToArray();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public MeshTopology GetTopology(int submesh) => m_subMeshes[submesh].topology;
        public void SetTriangles(int[] tris, int submesh) => SetIndices(tris, MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> tris, int submesh) => SetIndices(tris.ToArray(), MeshTopology.Triangles, submesh);
        /// <summary>
        /// This stub takes no baseVertex or calculateBounds argument: the new sub-mesh always gets
        /// base vertex 0, and bounds are never recomputed, unlike Unity, which by default
        /// recalculates bounds on SetIndices and SetTriangles.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (!Valid(indices)) return;
            if (submesh >= m_subMeshes.Count) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = new SubMesh { indices = (int[])indices.Clone(), topology = topology };
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// Every channel other than 0 is silently ignored in this stub, unlike Unity, which stores
        /// UVs for channels 1 to 7 as well.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_uv = new Vector2[0];
            m_boneWeights = new BoneWeight[0]; m_subMeshes = new List<SubMesh> { new SubMesh() }; bounds = default;
        }
        /// <summary>
        /// Nothing is sent anywhere here; only the readable flag changes, and only when the
        /// argument is true. Unity also uploads the data to the GPU.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (SubMesh s in m_subMeshes.Where(s => s.topology == MeshTopology.Triangles))
                for (int i = 0; i + 2 < s.indices.Length; i += 3)
                {
                    int a = s.indices[i] + s.baseVertex, b = s.indices[i + 1] + s.baseVertex, c = s.indices[i + 2] + s.baseVertex;
                    Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        public void RecalculateTangents()
        {
            // Tangent along the u direction of each triangle, orthogonalised against the normal.
            var tan = new Vector3[m_vertices.Length];
            if (m_uv.Length == m_vertices.Length)
                foreach (SubMesh s in m_subMeshes.Where(s => s.topology == MeshTopology.Triangles))
                    for (int i = 0; i + 2 < s.indices.Length; i += 3)
                    {
                        int a = s.indices[i] + s.baseVertex, b = s.indices[i + 1] + s.baseVertex, c = s.indices[i + 2] + s.baseVertex;
                        Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                        Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                        float r = d1.x * d2.y - d2.x * d1.y; if (Mathf.Abs(r) < 1E-12f) continue;
                        Vector3 t = (e1 * d2.y - e2 * d1.y) / r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                    }
            m_tangents = new Vector4[m_vertices.Length];
            for (int i = 0; i < tan.Length; i++)
            {
                Vector3 n = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                // The w component is always 1 here, unlike Unity, which gives each tangent w as +1
                // or -1 depending on the handedness of the UV mapping.
                m_tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }

        // The GPU-side layout: stream 0 holds position, normal, tangent, colour and uv; stream 1 the skin weights.
        (VertexAttribute attr, VertexAttributeFormat fmt, int dim, int stream)[] Layout()
        {
            var l = new List<(VertexAttribute, VertexAttributeFormat, int, int)> { (VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0) };
            if (m_normals.Length > 0) l.Add((VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0));
            if (m_tangents.Length > 0) l.Add((VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 0));
            if (m_uv.Length > 0) l.Add((VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 0));
            if (m_boneWeights.Length > 0) { l.Add((VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4, 1)); l.Add((VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, 1)); }
            return l.ToArray();
        }
        internal bool HasVertexAttribute(VertexAttribute a) => m_vertices.Length > 0 && Layout().Any(x => x.attr == a);
        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? Layout().First(x => x.attr == a).stream : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => HasVertexAttribute(a) ? Layout().First(x => x.attr == a).fmt : VertexAttributeFormat.Float32;
        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            if (!HasVertexAttribute(a)) return -1;
            var l = Layout(); int stream = l.First(x => x.attr == a).stream, off = 0;
            foreach (var x in l.Where(x => x.stream == stream)) { if (x.attr == a) return off; off += x.dim * 4; }
            return -1;
        }
        internal int GetVertexBufferStride(int stream) => Layout().Where(x => x.stream == stream).Sum(x => x.dim * 4);
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            if (stride == 0) throw new ArgumentOutOfRangeException(nameof(stream));
            var bytes = new List<byte>(stride * m_vertices.Length);
            void F(float f) => bytes.AddRange(BitConverter.GetBytes(f));
            void I(int i) => bytes.AddRange(BitConverter.GetBytes(i));
            for (int v = 0; v < m_vertices.Length; v++)
                foreach (var x in Layout().Where(x => x.stream == stream))
                    switch (x.attr)
                    {
                        case VertexAttribute.Position: F(m_vertices[v].x); F(m_vertices[v].y); F(m_vertices[v].z); break;
                        case VertexAttribute.Normal: F(m_normals[v].x); F(m_normals[v].y); F(m_normals[v].z); break;
                        case VertexAttribute.Tangent: F(m_tangents[v].x); F(m_tangents[v].y); F(m_tangents[v].z); F(m_tangents[v].w); break;
                        case VertexAttribute.TexCoord0: F(m_uv[v].x); F(m_uv[v].y); break;
                        case VertexAttribute.BlendWeight: { BoneWeight w = m_boneWeights[v]; F(w.weight0); F(w.weight1); F(w.weight2); F(w.weight3); break; }
                        case VertexAttribute.BlendIndices: { BoneWeight w = m_boneWeights[v]; I(w.boneIndex0); I(w.boneIndex1); I(w.boneIndex2); I(w.boneIndex3); break; }
                    }
            return new GraphicsBuffer(bytes.ToArray(), m_vertices.Length, stride);
        }
        // All sub-meshes' indices, one after the other, in the index format's width.
        public GraphicsBuffer GetIndexBuffer()
        {
            bool wide = indexFormat == IndexFormat.UInt32;
            var bytes = new List<byte>();
            foreach (SubMesh s in m_subMeshes)
                foreach (int i in s.indices) bytes.AddRange(wide ? BitConverter.GetBytes(i) : BitConverter.GetBytes((ushort)i));
            return new GraphicsBuffer(bytes.ToArray(), bytes.Count / (wide ? 4 : 2), wide ? 4 : 2);
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0; for (int i = 0; i < index; i++) start += m_subMeshes[i].indices.Length;
            SubMesh s = m_subMeshes[index];
            // firstVertex is always left at 0, vertexCount is always the whole mesh's vertex count
            // and bounds stay default in this stub, unlike Unity, which fills these with the
            // vertex range and bounds that the sub-mesh actually uses.
            return new SubMeshDescriptor { indexStart = start, indexCount = s.indices.Length, topology = s.topology, baseVertex = s.baseVertex, vertexCount = m_vertices.Length };
        }

        /// <summary>
        /// These shapes are far coarser than Unity's built-in primitives: the plane is one quad
        /// rather than Unity's 10 by 10 grid, the round shapes use 16 segments, and no tangents are
        /// generated, unlike the built-in meshes, which carry them.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 a, Vector3 b)
            {
                int i = v.Count;
                v.Add(c - a - b); v.Add(c - a + b); v.Add(c + a + b); v.Add(c + a - b);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
                    {
                        Vector3 a = Vector3.Cross(n, Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up) * 0.5f;
                        Quad(n * 0.5f, a, Vector3.Cross(a, n));
                    }
                    break;
                case PrimitiveType.Plane: Quad(Vector3.zero, new Vector3(5f, 0f, 0f), new Vector3(0f, 0f, 5f)); break;
                case PrimitiveType.Quad: Quad(Vector3.zero, new Vector3(0.5f, 0f, 0f), new Vector3(0f, -0.5f, 0f)); break;
                default:
                    {
                        // A sphere, capsule or cylinder as a ring lathe: rings of 16 points from bottom to top.
                        const int seg = 16;
                        float[] hs, rs;
                        if (type == PrimitiveType.Cylinder) { hs = new[] { -1f, -1f, 1f, 1f }; rs = new[] { 0f, 0.5f, 0.5f, 0f }; }
                        else
                        {
                            float half = type == PrimitiveType.Capsule ? 0.5f : 0f;
                            var h = new List<float>(); var r = new List<float>();
                            for (int k = 0; k <= 8; k++)
                            {
                                float a = -Mathf.PI / 2f + Mathf.PI * k / 8f, y = Mathf.Sin(a) * 0.5f, rad = Mathf.Cos(a) * 0.5f;
                                if (half > 0f && k == 4) { h.Add(-half); r.Add(rad); h.Add(half); r.Add(rad); continue; }
                                h.Add(y + (k < 4 ? -half : k > 4 ? half : 0f)); r.Add(rad);
                            }
                            hs = h.ToArray(); rs = r.ToArray();
                        }
                        for (int k = 0; k < hs.Length; k++)
                            for (int s = 0; s <= seg; s++)
                            {
                                float a = 2f * Mathf.PI * s / seg;
                                v.Add(new Vector3(Mathf.Cos(a) * rs[k], hs[k], Mathf.Sin(a) * rs[k]));
                                uv.Add(new Vector2((float)s / seg, (float)k / (hs.Length - 1)));
                            }
                        for (int k = 0; k + 1 < hs.Length; k++)
                            for (int s = 0; s < seg; s++)
                            {
                                int a = k * (seg + 1) + s, b = a + seg + 1;
                                t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                            }
                        break;
                    }
            }
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    // A buffer read back from the mesh's GPU side: raw bytes, element count and stride.
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] m_data;
        internal GraphicsBuffer(byte[] data, int count, int stride) { m_data = data; this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        /// <summary>
        /// Both methods do nothing in this stub, unlike Unity, where they free the buffer's GPU
        /// memory.
        /// </summary>
        public void Dispose() { }
        public void Release() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;
    }
}
