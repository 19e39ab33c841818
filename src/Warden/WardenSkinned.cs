/*
 * Loads bone-weighted meshes from binary .bhs files in the plugin's assets folder and hangs them
 * on a body as extra skinned renderers that share its bones, so they move with the wearer's
 * animation. Attach takes the body model from VisEquipment; AttachTo first looks for a sibling it
 * made earlier, otherwise it gets the mesh from Load and a material from the Materials cache. Load
 * caches one mesh per asset together with the bindposes it was built with. Has only checks that
 * the file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bellero.Warden;

// Warden regalia pieces loaded from .bhs files in the plugin's assets folder:
// bone-weighted triangles skinned to the wearer's own skeleton.
internal static class WardenSkinned
{
  public const string Coat   = "warden_coat";
  public const string Pants  = "warden_pants";

  // Loaded meshes and their materials, cached per piece.
  private static readonly Dictionary<string, UnityEngine.Mesh> Meshes = new Dictionary<string, UnityEngine.Mesh>();
  public static readonly Dictionary<string, UnityEngine.Material> Materials = new Dictionary<string, UnityEngine.Material>();

  private static string AssetsDir
  {
    get
    {
      string dir = System.IO.Path.GetDirectoryName(Plugin.Instance.Info.Location);
      return System.IO.Path.Combine(dir, "assets");
    }
  }

  public static bool Has(string asset)
  {
    return System.IO.File.Exists(System.IO.Path.Combine(AssetsDir, asset + ".bhs"));
  }

  public static UnityEngine.GameObject Attach(VisEquipment vis, string asset)
  {
    return AttachTo(vis ? vis.m_bodyModel : null, asset);
  }

  // Attach a regalia piece to any skinned body.
  public static UnityEngine.GameObject AttachTo(UnityEngine.SkinnedMeshRenderer body, string asset)
  {
    if (!body || !body.sharedMesh) return null;
    string id = "Bellero_" + asset;
    // Looking up the named sibling makes repeated calls return the same object instead of stacking
    // duplicate pieces on one body.
    Transform existing = body.transform.parent.Find(id);
    if (existing != null) return existing.gameObject;

    // The bone indices in the file refer to the order of body.bones, so the mesh takes the body's
    // own bindposes to line up with that skeleton.
    var mesh = Load(asset, body.sharedMesh.bindposes);
    if (mesh == null) return null;

    UnityEngine.Material mat;
    if (!Materials.TryGetValue(asset, out mat))
      Materials[asset] = mat = WardenModels.BuildMaterialFor(asset);

    var go = new UnityEngine.GameObject(id);
    go.layer = body.gameObject.layer;
    // Copying the body's local transform under the same parent puts the piece in the body's space,
    // which the shared bones and bindposes expect.
    go.transform.SetParent(body.transform.parent, false);
    go.transform.localPosition = body.transform.localPosition;
    go.transform.localRotation = body.transform.localRotation;
    go.transform.localScale = body.transform.localScale;
    var renderer = go.AddComponent<UnityEngine.SkinnedMeshRenderer>();
    renderer.sharedMesh = mesh;
    renderer.bones = body.bones;
    renderer.rootBone = body.rootBone;
    renderer.sharedMaterial = mat;
    // Bounds are then recomputed from the animated bones every frame, so the piece is not culled
    // by its rest-pose bounds.
    renderer.updateWhenOffscreen = true;
    return go;
  }

  // The triangles, bone-weighted and carrying the body's binds, built once per piece.
  private static UnityEngine.Mesh Load(string asset, UnityEngine.Matrix4x4[] bindposes)
  {
    UnityEngine.Mesh cached;
    // The cached mesh serves only a body with the same bindposes; another body gets the piece
    // loaded anew with its own.
    if (Meshes.TryGetValue(asset, out cached) && System.Linq.Enumerable.SequenceEqual(cached.bindposes, bindposes)) return cached;
    string path = System.IO.Path.Combine(AssetsDir, asset + ".bhs");
    if (!System.IO.File.Exists(path)) return null;

    using (var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
    {
      // Layout: four magic characters, the vertex count, the index count, then per-vertex
      // positions, normals and UVs, then four bone indices and four weights per vertex, then the
      // triangle indices.
      string magic = new string(r.ReadChars(4));
      if (magic != "BHS1") return null;
      int vertexCount = r.ReadInt32();
      UnityEngine.Vector3[] ReadVector3s() { var a = new UnityEngine.Vector3[vertexCount]; for (int i = 0; i < vertexCount; i++) a[i] = new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); return a; }
      int indexCount = r.ReadInt32();
      var verts = ReadVector3s();
      var norms = ReadVector3s();
      var uvs = new UnityEngine.Vector2[vertexCount];
      for (int i = 0; i < vertexCount; i++) uvs[i] = new UnityEngine.Vector2(r.ReadSingle(), r.ReadSingle());
      // Four influences per vertex are stored flat, so vertex 2 uses entries 8 to 11.
      var boneIndices = new int[vertexCount * 4];
      for (int i = 0; i < boneIndices.Length; i++) boneIndices[i] = r.ReadInt32();
      var weights = new float[vertexCount * 4];
      for (int i = 0; i < weights.Length; i++) weights[i] = r.ReadSingle();
      var tris = new int[indexCount];
      for (int i = 0; i < indexCount; i++) tris[i] = r.ReadInt32();

      var boneWeights = new UnityEngine.BoneWeight[vertexCount];
      for (int i = 0; i < vertexCount; i++)
      {
        boneWeights[i] = new UnityEngine.BoneWeight
        {
          boneIndex0 = boneIndices[i * 4 + 0], weight0 = weights[i * 4 + 0],
          boneIndex1 = boneIndices[i * 4 + 1], weight1 = weights[i * 4 + 1],
          boneIndex2 = boneIndices[i * 4 + 2], weight2 = weights[i * 4 + 2],
          boneIndex3 = boneIndices[i * 4 + 3], weight3 = weights[i * 4 + 3],
        };
      }

      var mesh = new UnityEngine.Mesh();
      mesh.name = asset;
      // Sixteen-bit indices reach only 65535, so larger meshes switch formats before the triangles
      // are assigned.
      if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      mesh.vertices = verts;
      mesh.normals = norms;
      mesh.uv = uvs;
      mesh.triangles = tris;
      mesh.boneWeights = boneWeights;
      mesh.bindposes = bindposes;
      mesh.RecalculateBounds();
      mesh.RecalculateTangents();
      // A body with different bindposes replaces this entry, so two such bodies keep reloading the
      // file.
      Meshes[asset] = mesh;
      // For example, 3000 indices give 1000 triangles.
      Plugin.Log.LogInfo($"Skinned model {asset} loaded ({indexCount / 3} triangles).");
      return mesh;
    }
  }
}
