// Stand-in for the engine's rendering side: shaders and materials as property bags, renderers, lights and cameras.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Models rendering objects as plain property holders with no GPU behind them: shaders carry
    /// fixed property lists, materials keep their values in dictionaries and are copied on the
    /// first per-renderer access, renderer and collider bounds come from meshes and shape sizes
    /// through one world-space helper, and BakeMesh skins vertices on the CPU.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        (string name, ShaderPropertyType type)[] m_props;

        // The shaders the game ships are all present: each name gives one shared shader with its declared properties.
        public static Shader Find(string name)
        {
            // Any non-empty name gives a shader here, with one of three fixed property lists
            // chosen by the name's prefix, unlike Unity, where a name that matches no shader gives
            // null.
            if (string.IsNullOrEmpty(name)) return null;
            if (s_loaded.TryGetValue(name, out Shader s) && s) return s;
            var color = (name: "_Color", type: ShaderPropertyType.Color); var main = (name: "_MainTex", type: ShaderPropertyType.Texture);
            var props = name == "Unlit/Color" ? new[] { color }
                : name.StartsWith("Sprites/") || name.StartsWith("UI/") || name.StartsWith("Unlit/") ? new[] { main, color }
                : new[] { color, main, ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture) };
            return s_loaded[name] = new Shader { name = name, m_props = props };
        }
        public int GetPropertyCount() => m_props.Length;
        public string GetPropertyName(int index) => m_props[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_props[index].type;
        internal int FindPropertyIndex(string propertyName) => Array.FindIndex(m_props, p => p.name == propertyName);
    }

    public class Material : Object
    {
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_floats = new Dictionary<string, float>();
        Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); name = source.name; }
        void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            m_colors = new Dictionary<string, Color>(mat.m_colors); m_floats = new Dictionary<string, float>(mat.m_floats);
            m_textures = new Dictionary<string, Texture>(mat.m_textures); m_keywords = new HashSet<string>(mat.m_keywords);
        }

        public bool HasProperty(string name) => shader && shader.FindPropertyIndex(name) >= 0;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : Color.black;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        [NonSerialized] bool[] m_instanced = new bool[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) sharedMaterials = new[] { value }; else { m_materials[0] = value; m_instanced[0] = false; } }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); m_instanced = new bool[m_materials.Length]; }
        }
        // The first read gives this renderer its own copies of its materials, as the engine does.
        public Material material { get => Instanced(0); set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Instanced(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        Material Instanced(int i)
        {
            if (m_instanced.Length != m_materials.Length) m_instanced = new bool[m_materials.Length];
            if (i >= m_materials.Length || !m_materials[i]) return null;
            if (!m_instanced[i]) { m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" }; m_instanced[i] = true; }
            return m_materials[i];
        }
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
        public Bounds bounds => WorldBounds(transform, LocalBounds);
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds => localBounds.size != Vector3.zero ? localBounds : sharedMesh ? sharedMesh.bounds : default;

        // Poses the mesh by its bones into this renderer's space (without its scale), on the CPU.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh || mesh == null) return;
            Vector3[] v = sharedMesh.vertices, n = sharedMesh.normals;
            BoneWeight[] w = sharedMesh.boneWeights;
            Matrix4x4[] bind = sharedMesh.bindposes;
            Matrix4x4 toLocal = (useScale ? transform.localToWorldMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one)).inverse;
            var skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) skin[i] = bones[i] && i < bind.Length ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
            var ov = new Vector3[v.Length]; var on = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (w.Length != v.Length || skin.Length == 0) { ov[i] = v[i]; if (i < n.Length) on[i] = n[i]; continue; }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                void Add(int bi, float wt) { if (wt == 0f || bi < 0 || bi >= skin.Length) return; p += skin[bi].MultiplyPoint3x4(v[i]) * wt; if (i < n.Length) q += skin[bi].MultiplyVector(n[i]) * wt; }
                Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                ov[i] = p; if (i < n.Length) on[i] = q.normalized;
            }
            mesh.Clear();
            mesh.vertices = ov; mesh.normals = on; mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetIndices(sharedMesh.GetIndices(s), sharedMesh.GetTopology(s), s);
            mesh.RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        [NonSerialized] bool m_instanced;
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_instanced = false; } }
        // The first read gives this filter its own copy of the mesh, as the engine does.
        public Mesh mesh
        {
            get { if (m_mesh && !m_instanced) { string n = m_mesh.name; m_mesh = Instantiate(m_mesh); m_mesh.name = n + " Instance"; m_instanced = true; } return m_mesh; }
            set => sharedMesh = value;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => default;
        /// <summary>
        /// Bounds here are computed whether or not the collider is enabled, unlike Unity, which
        /// gives an empty box for a disabled collider or one on an inactive object.
        /// </summary>
        public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds { get { Vector3 s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); } }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
    }

    // Holds the body's state; there is no physics step that moves it.
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        // No scene is drawn: rendering clears the target to the background colour.
        public void Render()
        {
            if (targetTexture == null) return;
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) targetTexture.Fill(backgroundColor);
            else targetTexture.Create();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
