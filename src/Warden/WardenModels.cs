/*
 * Bind must run first: it creates a Part with placement settings for each of four keys, and the
 * three look settings that every material reads. Template loads a key's .obj mesh and .png texture
 * once and caches the result, null included, under an inactive holder. Apply, ApplyCentered and
 * PinTo all go through Put, which puts that mesh and material on a new child tagged with
 * ModelPlacer. Place sets a child's transform from its Part's settings, and PlaceAll reapplies
 * them to every active tagged child after a change. ApplyLook rebuilds each texture from the
 * pixels kept in Looks at load, so adjustments never compound.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Bellero.Warden;

/// <summary>
/// The Warden's static models: assets/KEY.obj (triangles) with assets/KEY.png, and how each sits
/// on what carries it (offset, rotation, size and stretch, kept in the config).
/// </summary>
internal static class WardenModels
{
    /// <summary>
    /// One per model key, created by Bind; Place reads the four settings each time it runs, so a
    /// changed setting shows on the next Place or PlaceAll.
    /// </summary>
    public class Part
    {
        public string Key;
        public ConfigEntry<string> Offset;
        public ConfigEntry<float> Size;
        public ConfigEntry<string> Rotation;
        public ConfigEntry<string> Stretch;
        /// <summary>Null until the model has loaded, and for good without one.</summary>
        public Material Material;
        /// <summary>
        /// Name of the child that Put creates; PinTo finds an existing model by this name, so it
        /// has to stay the same for a key.
        /// </summary>
        public string ChildName => "Bellero_" + Key;
    }

    /// <summary>
    /// Filled by Bind with helm, club, notice and office; a key missing here gets no material in
    /// Template and no model from Put.
    /// </summary>
    public static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();
    /// <summary>
    /// Null until Bind has run.
    /// </summary>
    public static Part Helm => Parts.TryGetValue("helm", out Part p) ? p : null;
    public static Part Club => Parts.TryGetValue("club", out Part p) ? p : null;

    public static ConfigEntry<float> Brightness;
    public static ConfigEntry<float> Shine;
    public static ConfigEntry<float> Contrast;

    /// <summary>
    /// Holds the result per key, null included when no mesh loaded, so a missing or faceless .obj
    /// is read only once.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
    // Every material built here, with the texture's pixels as loaded, for ApplyLook.
    private static readonly Dictionary<Material, Color[]> Looks = new Dictionary<Material, Color[]>();

    /// <summary>
    /// Reads Plugin.Instance, so the plug-in instance must be set before any model or icon is
    /// loaded.
    /// </summary>
    private static string AssetsDir => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "assets");

    public static void Bind(ConfigFile cfg)
    {
        foreach (string key in new[] { "helm", "club", "notice", "office" })
        {
            // Capitalises the key for the setting names: helm gives HelmOffset, HelmSize,
            // HelmRotation and HelmStretch.
            string name = char.ToUpperInvariant(key[0]) + key.Substring(1);
            Parts[key] = new Part
            {
                Key = key,
                Offset = cfg.Bind("Realm Warden", name + "Offset", "0,0,0", "Where the " + key + " model sits on what carries it (x,y,z metres)."),
                Size = cfg.Bind("Realm Warden", name + "Size", 1f, "Size of the " + key + " model."),
                Rotation = cfg.Bind("Realm Warden", name + "Rotation", "0,0,0", "Turn of the " + key + " model (x,y,z degrees)."),
                Stretch = cfg.Bind("Realm Warden", name + "Stretch", "1,1,1", "Stretch of the " + key + " model (width,height,depth; 1 = unchanged)."),
            };
        }
        // BuildMaterialFor applies the look at once, so these must be bound before any material is
        // built.
        Brightness = cfg.Bind("Realm Warden", "ModelBrightness", 1f, "Brightness of the Warden models' textures (1 = as textured).");
        Shine = cfg.Bind("Realm Warden", "ModelShine", 1f, "Gloss of the Warden models (1 = as textured).");
        Contrast = cfg.Bind("Realm Warden", "ModelContrast", 1f, "Contrast of the Warden models' textures (1 = as textured).");
    }

    public static Sprite LoadIcon(string name)
    {
        Texture2D tex = LoadTexture(name);
        // Without a readable PNG this gives null; otherwise a sprite covering the whole texture,
        // pivoted at its centre.
        return tex ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : null;
    }

    public static Material BuildMaterialFor(string name)
    {
        // The texture also serves as the emission map with a white emission colour, so it is added
        // as emission on top of the lit shading.
        var mat = new Material(Shader.Find("Standard")) { name = "Bellero_" + name };
        Texture2D tex = LoadTexture(name);
        if (tex)
        {
            mat.mainTexture = tex;
            mat.SetTexture("_EmissionMap", tex);
            // Keeping the pixels as loaded lets ApplyLook always start from the original. A
            // material without a texture is not recorded and only gets its gloss set.
            Looks[mat] = tex.GetPixels();
        }
        mat.EnableKeyword("_EMISSION");
        mat.SetColor("_EmissionColor", Color.white);
        ApplyLook(mat);
        return mat;
    }

    /// <summary>The model of a part, kept under an inactive holder; null when it has no .obj.</summary>
    public static GameObject Template(string key)
    {
        if (Templates.TryGetValue(key, out GameObject t)) return t;
        string path = Path.Combine(AssetsDir, key + ".obj");
        // A missing file and a file without faces both give a null mesh, and that null is cached
        // below.
        Mesh mesh = File.Exists(path) ? LoadObj(path, key) : null;
        if (mesh != null)
        {
            // The holder is inactive, so the template never renders itself, and DontDestroyOnLoad
            // keeps it across scene loads; each key gets its own holder.
            var holder = new GameObject("Bellero_models");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            t = new GameObject(key);
            t.transform.SetParent(holder.transform, false);
            t.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Only keys in Parts get a material; for any other key part is null and the renderer
            // has none.
            if (Parts.TryGetValue(key, out Part part)) part.Material = BuildMaterialFor(key);
            t.AddComponent<MeshRenderer>().sharedMaterial = part?.Material;
        }
        Templates[key] = t;
        return t;
    }

    /// <summary>
    /// Switches off the prefab's own renderers and adds the model as a child placed by the key's
    /// settings.
    /// </summary>
    public static void Apply(GameObject prefab, string key) => Put(prefab.transform, key, false, true);

    /// <summary>Like Apply, with the model's middle on the piece's origin.</summary>
    public static Transform ApplyCentered(GameObject prefab, string key) => Put(prefab.transform, key, true, true);

    /// <summary>Pins the model to a live object (the wearer's head); the same child is reused.</summary>
    public static Transform PinTo(Transform at, string key)
    {
        // For a key not in Parts the lookup is skipped and Put is called, which then gives null.
        Transform existing = Parts.TryGetValue(key, out Part part) ? at.Find(part.ChildName) : null;
        // Reusing the child keeps repeated calls from stacking copies; the live object's own
        // renderers stay on, because replace is false.
        return existing ? existing : Put(at, key, false, false);
    }

    public static void Place(Transform t, Part part)
    {
        // Malformed offset or rotation text falls back to zero, and malformed stretch to one on
        // each axis. For example, Size 2 with Stretch "1,0.5,1" gives scale (2,1,2).
        t.localPosition = Vec(part.Offset.Value, Vector3.zero);
        t.localRotation = Quaternion.Euler(Vec(part.Rotation.Value, Vector3.zero));
        t.localScale = part.Size.Value * Vec(part.Stretch.Value, Vector3.one);
    }

    public static void PlaceAll(Part part)
    {
        // FindObjectsOfType skips inactive objects, so an inactive model keeps its old placement
        // until it is placed again.
        foreach (ModelPlacer placer in Object.FindObjectsOfType<ModelPlacer>())
            if (placer.Key == part.Key) Place(placer.transform, part);
    }

    /// <summary>Reworks every model texture from its loaded pixels with the current look.</summary>
    public static void ApplyLook()
    {
        // Loops over a copy of the keys. Destroyed materials test false and are skipped, but they
        // stay in Looks.
        foreach (Material mat in new List<Material>(Looks.Keys))
            if (mat) ApplyLook(mat);
    }

    private static void ApplyLook(Material mat)
    {
        // Gloss is half the Shine value, clamped to 0–1: Shine 1 gives 0.5, and Shine 2 or more
        // gives 1.
        mat.SetFloat("_Glossiness", Mathf.Clamp01(0.5f * Shine.Value));
        // A material not built here, or one without a texture, stops after the gloss.
        if (!Looks.TryGetValue(mat, out Color[] loaded) || !(mat.mainTexture is Texture2D tex)) return;
        var pixels = new Color[loaded.Length];
        float b = Brightness.Value, c = Contrast.Value;
        for (int i = 0; i < loaded.Length; i++)
        {
            Color p = loaded[i];
            // Contrast scales each channel around mid grey, then brightness multiplies it, and
            // alpha is kept. For example, red 0.8 with c 2 and b 1 gives (0.3*2+0.5) = 1.1,
            // clamped to 1; with c 1 and b 0.5 it gives 0.4.
            pixels[i] = new Color(Mathf.Clamp01(((p.r - 0.5f) * c + 0.5f) * b), Mathf.Clamp01(((p.g - 0.5f) * c + 0.5f) * b),
                Mathf.Clamp01(((p.b - 0.5f) * c + 0.5f) * b), p.a);
        }
        tex.SetPixels(pixels);
        // Uploads the reworked pixels so the renderers show them.
        tex.Apply();
    }

    // The model as child ChildName of the object (a prefab's own renderers switched off); null
    // without a model.
    private static Transform Put(Transform at, string key, bool centred, bool replace)
    {
        GameObject template = Template(key);
        // With no template or an unknown key this returns before anything changes, so a prefab's
        // renderers stay on.
        if (!template || !Parts.TryGetValue(key, out Part part)) return null;
        // Every renderer below the carrier, inactive ones included, is switched off before the
        // model child exists, so the new renderer stays on.
        if (replace) foreach (Renderer r in at.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // Each call adds a new child; only PinTo checks for one already there.
        var go = new GameObject(part.ChildName);
        go.layer = at.gameObject.layer;
        go.transform.SetParent(at, false);
        // The template's mesh is shared with every copy unless it is centred.
        Mesh mesh = template.GetComponent<MeshFilter>().sharedMesh;
        if (centred)
        {
            // Moves every vertex by the bounds centre into a new mesh, leaving the shared mesh
            // untouched; a centre of (0,1,0) moves a vertex at (0,2,0) to (0,1,0). A new mesh is
            // built on every centred call.
            Vector3 middle = mesh.bounds.center;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] -= middle;
            mesh = new Mesh { name = mesh.name, vertices = vertices, uv = mesh.uv, normals = mesh.normals, triangles = mesh.triangles };
            mesh.RecalculateBounds();
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = part.Material;
        // The tag is how PlaceAll finds this child later.
        go.AddComponent<ModelPlacer>().Key = key;
        Place(go.transform, part);
        return go.transform;
    }

    private static Texture2D LoadTexture(string name)
    {
        string path = Path.Combine(AssetsDir, name + ".png");
        if (!File.Exists(path)) return null;
        var tex = new Texture2D(2, 2) { name = name };
        // LoadImage replaces the 2x2 size with the image's own; a file it cannot read gives null.
        return tex.LoadImage(File.ReadAllBytes(path)) ? tex : null;
    }

    // Positions, texture coordinates and normals of each face corner; faces of more than three
    // corners are fanned into triangles.
    private static Mesh LoadObj(string path, string key)
    {
        // v, vt and vn hold the file's own lists. vertices, uvs and normals hold one entry per
        // face corner, so a shared position is repeated and each corner keeps its own uv and
        // normal.
        var v = new List<Vector3>();
        var vt = new List<Vector2>();
        var vn = new List<Vector3>();
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var triangles = new List<int>();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] w = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // Lines with too few values, and every other keyword, are skipped.
            if (w[0] == "v" && w.Length >= 4) v.Add(new Vector3(F(w[1]), F(w[2]), F(w[3])));
            else if (w[0] == "vt" && w.Length >= 3) vt.Add(new Vector2(F(w[1]), F(w[2])));
            else if (w[0] == "vn" && w.Length >= 4) vn.Add(new Vector3(F(w[1]), F(w[2]), F(w[3])));
            else if (w[0] == "f" && w.Length >= 4)
            {
                int first = vertices.Count;
                for (int i = 1; i < w.Length; i++)
                {
                    string[] idx = w[i].Split('/');
                    // A corner is v, v/vt, v//vn or v/vt/vn. A missing vt gives uv zero and a
                    // missing vn the up normal. A non-numeric index or one outside the lists
                    // throws and ends the load.
                    vertices.Add(v[Index(idx[0], v.Count)]);
                    uvs.Add(idx.Length > 1 && idx[1] != "" ? vt[Index(idx[1], vt.Count)] : Vector2.zero);
                    normals.Add(idx.Length > 2 && idx[2] != "" ? vn[Index(idx[2], vn.Count)] : Vector3.up);
                }
                // w.Length - 1 is the corner count. The fan starts at the first corner, so a quad
                // with corners 0..3 gives triangles (0,1,2) and (0,2,3).
                for (int i = 1; i + 1 < w.Length - 1; i++) triangles.AddRange(new[] { first, first + i, first + i + 1 });
            }
        }
        // With no faces the result is null, which Template caches.
        if (triangles.Count == 0) return null;
        var mesh = new Mesh { name = key };
        // 16-bit indices cannot reach past 65535 corners, so 32-bit indices are switched on before
        // the vertices are set.
        if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = vertices.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.normals = normals.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateBounds();
        Plugin.Log.LogInfo($"Warden model {key} loaded ({triangles.Count / 3} triangles).");
        return mesh;
    }

    // OBJ indices count from 1, negative ones from the end.
    private static int Index(string s, int count)
    {
        int i = int.Parse(s, CultureInfo.InvariantCulture);
        // For example, 1 gives 0, and -1 with 10 entries gives 9.
        return i < 0 ? count + i : i - 1;
    }

    /// <summary>
    /// Uses the invariant culture, so a decimal point reads the same on every system; text that is
    /// not a number throws.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Vector3 Vec(string s, Vector3 fallback)
    {
        // Needs exactly three comma-separated numbers, else the fallback is used: "1,2" and
        // "a,0,0" both give the fallback.
        string[] p = (s ?? "").Split(',');
        return p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ? new Vector3(x, y, z) : fallback;
    }
}
