/*
 * Two Harmony postfixes on ZNetScene.Awake check their own Dev config flag and, when it is on,
 * start a delayed coroutine on Plugin.Instance that dumps game data under BepInEx's config folder
 * in Bellero. BodyExport writes skinned-mesh JSON for the player body, three armor items and three
 * creatures, and also offers AnimPoses, which samples every animation clip of a prefab copy into
 * one JSON file. ComfortDump maps each build piece to the tools whose piece tables list it, then
 * writes comfort.csv and recipes.csv. Bind must run before ZNetScene.Awake, or the postfix sees a
 * null entry and does nothing.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellero.Dev
{
    // Dev util: on game load, writes the player body (skinned mesh, bind poses, bone hierarchy) to
    // <config>/Bellero/body/player_body.json, plus a few armor pieces and creatures.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class BodyExport
    {
        /// <summary>
        /// Stays null until Bind is called; Postfix treats null the same as false.
        /// </summary>
        public static ConfigEntry<bool> ExportBody;

        public static void Bind(ConfigFile cfg) =>
            ExportBody = cfg.Bind("Dev", "ExportBody", false,
                "Export the player body and skeleton to body/*.json when the game loads (for development).");

        /// <summary>
        /// Runs after every ZNetScene.Awake, so each scene load with the flag on starts another
        /// export.
        /// </summary>
        static void Postfix()
        {
            if (ExportBody != null && ExportBody.Value) Plugin.Instance.StartCoroutine(Run());
        }

        static System.Collections.IEnumerator Run()
        {
            yield return new WaitForSeconds(6f);
            var dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Bellero", "body");
            System.IO.Directory.CreateDirectory(dir);
            var player = ZNetScene.instance.GetPrefab("Player");
            var ve = player ? player.GetComponent<VisEquipment>() : null;
            // Unity's bool conversion is false for missing and destroyed objects, so nothing is
            // written unless the player prefab and its body model both exist.
            if (!ve || !ve.m_bodyModel) { Plugin.Log.LogWarning("BodyExport: no player body."); yield break; }
            Write(System.IO.Path.Combine(dir, "player_body.json"), ve.m_bodyModel, player.transform);
            foreach (var name in new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorWolfChest" })
            {
                var item = ObjectDB.instance.GetItemPrefab(name);
                // Searches inactive children too and takes only the first skinned renderer; when
                // there is none, every transform name is logged so the item's hierarchy can be
                // inspected.
                var smr = item ? item.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault() : null;
                if (smr) Write(System.IO.Path.Combine(dir, name + ".json"), smr, item.transform);
                else Plugin.Log.LogInfo("BodyExport: " + name + " has no skinned mesh (" + (item ? string.Join(",", item.GetComponentsInChildren<Transform>(true).Select(t => t.name)) : "") + ")");
            }
            // Writes into the same body directory that Run has just created.
            Creatures("Wolf", "Lox", "Boar");
            Plugin.Log.LogInfo("BodyExport written: " + dir);
        }

        public static void Creatures(params string[] names)
        {
            var dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Bellero", "body");
            System.IO.Directory.CreateDirectory(dir);
            foreach (var name in names)
            {
                // Guards against a missing ZNetScene so it can also be called outside Run; an
                // unknown prefab is logged and skipped.
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (!prefab) { Plugin.Log.LogInfo("BodyExport: no prefab " + name); continue; }
                // Drops renderers without a shared mesh and sorts by vertex count, descending. For
                // example, meshes with 5000 and 300 vertices on Wolf are written as
                // wolf_0_<name>.json and wolf_1_<name>.json.
                var smrs = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.sharedMesh).OrderByDescending(s => s.sharedMesh.vertexCount).ToList();
                Plugin.Log.LogInfo("BodyExport: " + name + " skinned meshes: " + string.Join(", ", smrs.Select(s => string.Format("{0}({1} verts, {2} bones, readable={3})", s.name, s.sharedMesh.vertexCount, s.bones.Length, s.sharedMesh.isReadable))));
                // every skinned mesh, largest first
                for (var i = 0; i < smrs.Count; i++)
                    Write(System.IO.Path.Combine(dir, name.ToLowerInvariant() + "_" + i + "_" + smrs[i].name + ".json"), smrs[i], prefab.transform);
            }
        }

        // samples each clip over its duration, recording every bone matrix relative to the root
        public static void AnimPoses(string name, int samples)
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab) { Plugin.Log.LogInfo("AnimPoses: no prefab " + name); return; }
            // The holder is inactive, so the copy instantiated under it never becomes active and
            // its components do not start; it is also placed far below the world at y = -4000.
            var holder = new GameObject("BH_animposes");
            holder.SetActive(false);
            var go = Object.Instantiate(prefab, new Vector3(0f, -4000f, 0f), Quaternion.identity, holder.transform);
            // Unity refuses to destroy a component that another component still requires, so
            // repeating four passes lets such components go once their dependents are gone.
            for (var pass = 0; pass < 4; pass++)
                foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                    Object.DestroyImmediate(b);
            // Removes any ZNetView still present after the passes.
            foreach (var v in go.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(v);
            var anim = go.GetComponentInChildren<Animator>(true);
            var smr = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.sharedMesh).OrderByDescending(s => s.sharedMesh.vertexCount).FirstOrDefault();
            if (!anim || !smr || !anim.runtimeAnimatorController) { Plugin.Log.LogInfo("AnimPoses: " + name + " has no animator or body"); Object.Destroy(holder); return; }
            // With the animator disabled it cannot overwrite the bone transforms that
            // SampleAnimation writes directly.
            anim.enabled = false;
            var root = go.transform;
            // Each bone becomes 16 floats of its matrix in the prefab root's space. A missing bone
            // yields null, so indices stay aligned with smr.bones and the paths array.
            object Bones() => smr.bones.Select(b => !b ? null : Pose(root.worldToLocalMatrix * b.localToWorldMatrix)).ToArray();
            // rest pose, captured once
            var rest = Bones();
            // A controller can list the same clip more than once; grouping by name keeps only the
            // first clip of each name.
            var clips = anim.runtimeAnimatorController.animationClips.GroupBy(c => c.name).Select(g => g.First()).Select(clip =>
            {
                var samplesOut = Enumerable.Range(0, samples).Select(i =>
                {
                    // Samples are evenly spaced and stop before the end. For example, a 2 s clip
                    // with samples = 4 gives t = 0, 0.5, 1.0 and 1.5; samples = 0 gives an empty
                    // array.
                    var t = clip.length * i / samples;
                    clip.SampleAnimation(anim.gameObject, t);
                    return new { t, bones = Bones() };
                }).ToArray();
                return new { name = clip.name, duration = clip.length, looping = clip.isLooping, samples = samplesOut };
            }).ToArray();
            var baseDir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Bellero", "body");
            System.IO.Directory.CreateDirectory(baseDir);
            var path = System.IO.Path.Combine(baseDir, "anim_" + name.ToLowerInvariant() + ".json");
            // Paths hold only bone names, with null for missing bones, index-matched to rest and
            // to every sample's bones.
            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new { name, paths = smr.bones.Select(b => b ? b.name : null).ToArray(), rest, clips }));
            Plugin.Log.LogInfo(string.Format("AnimPoses: {0}: {1} clips x {2} poses ({3})", System.IO.Path.GetFileName(path), clips.Length, samples, string.Join(", ", clips.Select(c => c.name))));
            // Destroying the holder also removes the stripped copy beneath it.
            Object.Destroy(holder);
        }

        /// <summary>
        /// Writes one renderer as JSON. Bones keep smr.bones order, and a missing bone becomes
        /// null. Vertex, normal, UV, triangle and weight arrays are filled only when the mesh is
        /// readable and are null otherwise, while vertexCount is always written. Each weight is an
        /// 8-element array of bone-index and weight pairs.
        /// </summary>
        static void Write(string path, SkinnedMeshRenderer smr, Transform root)
        {
            var mesh = smr.sharedMesh;
            var data = new
            {
                name = smr.name,
                readable = mesh.isReadable,
                rootBone = smr.rootBone ? smr.rootBone.name : null,
                bones = smr.bones.Select(b => b ? new
                {
                    name = b.name,
                    parent = b.parent ? b.parent.name : null,
                    localToWorld = Flatten(b.localToWorldMatrix),
                    localPos = new[] { b.localPosition.x, b.localPosition.y, b.localPosition.z },
                    localRot = new[] { b.localRotation.x, b.localRotation.y, b.localRotation.z, b.localRotation.w },
                    localScale = new[] { b.localScale.x, b.localScale.y, b.localScale.z },
                } : null).ToArray(),
                bindposes = mesh.bindposes.Select(Flatten).ToArray(),
                rendererLocal = Flatten(smr.transform.localToWorldMatrix),
                rootLocal = Flatten(root.localToWorldMatrix),
                vertexCount = mesh.vertexCount,
                vertices = mesh.isReadable ? mesh.vertices.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray() : null,
                normals = mesh.isReadable ? mesh.normals.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray() : null,
                uv = mesh.isReadable ? mesh.uv.SelectMany(v => new[] { v.x, v.y }).ToArray() : null,
                triangles = mesh.isReadable ? mesh.triangles : null,
                weights = mesh.isReadable ? mesh.boneWeights.Select(w => new object[] { w.boneIndex0, w.weight0, w.boneIndex1, w.weight1, w.boneIndex2, w.weight2, w.boneIndex3, w.weight3 }).ToArray() : null,
            };
            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(data));
            Plugin.Log.LogInfo(string.Format("BodyExport: {0} verts={1} bones={2} readable={3}", System.IO.Path.GetFileName(path), mesh.vertexCount, smr.bones.Length, mesh.isReadable));
        }

        /// <summary>
        /// Flattens in column-major order: i = 0..3 are rows 0..3 of column 0, and i = 4 starts
        /// column 1. Flatten below produces the same layout.
        /// </summary>
        internal static object Pose(Matrix4x4 m) => Enumerable.Range(0, 16).Select(i => m[i % 4, i / 4]).ToArray();
        internal static object Flatten(Matrix4x4 m) => Enumerable.Range(0, 16).Select(i => m[i % 4, i / 4]).ToArray();
    }

    // Development helper: writes every comfort-giving buildable piece and its requirements to comfort.csv
    // and every enabled recipe to recipes.csv on game load; enabled via the Dev setting DumpComfort.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ComfortDump
    {
        public static ConfigEntry<bool> DumpComfort;
        public static void Bind(ConfigFile cfg) =>
            DumpComfort = cfg.Bind("Dev", "DumpComfort", false, "Write every comfort-giving buildable piece to comfort.csv when the game loads (for development).");

        static void Postfix()
        {
            if (DumpComfort != null && DumpComfort.Value) Plugin.Instance.StartCoroutine(Run());
        }

        static System.Collections.IEnumerator Run()
        {
            yield return new WaitForSeconds(10f);
            // Keyed by Piece component, so a piece reachable from several tools collects each tool
            // name once.
            var byPiece = new Dictionary<Piece, List<string>>();
            foreach (var item in ObjectDB.instance.m_items)
            {
                // Null-conditionals walk from the item to its build-piece table; items without one
                // are skipped.
                var pt = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (!pt) continue;
                foreach (var prefab in pt.m_pieces)
                {
                    var piece = prefab ? prefab.GetComponent<Piece>() : null;
                    if (!piece) continue;
                    if (!byPiece.TryGetValue(piece, out var tools)) byPiece[piece] = tools = new List<string>();
                    if (!tools.Contains(item.name)) tools.Add(item.name);
                }
            }

            // Localizes a token when Localization is available and otherwise returns it unchanged.
            string T(string s) => Localization.instance == null ? s : Localization.instance.Localize(s);
            // Wraps a field in double quotes and turns inner double quotes into single ones, so a
            // value like Bob "big" becomes "Bob 'big'"; null becomes "".
            string Q(string s) => "\"" + (s ?? "").Replace("\"", "'") + "\"";
            var rows = new List<string> { "prefab,name,comfort,group,tools,station,cost" };
            // Keeps only pieces with positive comfort, ordered by comfort group name and then by
            // highest comfort first.
            foreach (var kv in byPiece.Where(k => k.Key.m_comfort > 0).OrderBy(k => k.Key.m_comfortGroup.ToString()).ThenByDescending(k => k.Key.m_comfort))
            {
                var p = kv.Key;
                // Requirements without a resource item are skipped, and a null resource list gives
                // an empty cost. A result looks like "2 Wood + 1 Stone".
                var cost = string.Join(" + ", (p.m_resources ?? new Piece.Requirement[0]).Where(r => r.m_resItem).Select(r => $"{r.m_amount} {T(r.m_resItem.m_itemData.m_shared.m_name)}"));
                rows.Add(string.Join(",", new object[] { Q(p.name), Q(T(p.m_name)), p.m_comfort, p.m_comfortGroup, Q(string.Join(" / ", kv.Value)), Q(p.m_craftingStation ? T(p.m_craftingStation.m_name) : "none"), Q(cost) }));
            }
            var path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Bellero", "comfort.csv");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllLines(path, rows);
            // The count subtracts the header row.
            Plugin.Log.LogInfo($"ComfortDump: {rows.Count - 1} comfort pieces written to {path}");

            // every enabled recipe with its station, level, amount and cost
            var recipes = new List<string> { "prefab,name,station,level,amount,cost" };
            // Skips null recipes, recipes without an item and disabled recipes.
            foreach (var r in ObjectDB.instance.m_recipes.Where(r => r && r.m_item && r.m_enabled))
            {
                var cost = string.Join(" + ", (r.m_resources ?? new Piece.Requirement[0]).Where(q => q.m_resItem).Select(q => $"{q.m_amount} {T(q.m_resItem.m_itemData.m_shared.m_name)}"));
                recipes.Add(string.Join(",", new object[] { Q(r.m_item.name), Q(T(r.m_item.m_itemData.m_shared.m_name)), Q(r.m_craftingStation ? T(r.m_craftingStation.m_name) : "none"), r.m_minStationLevel, r.m_amount, Q(cost) }));
            }
            // Written beside comfort.csv in the directory created above.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "recipes.csv"), recipes);
            Plugin.Log.LogInfo($"ComfortDump: {recipes.Count - 1} recipes written");
        }
    }
}
