/*
 * When the config option is on, each ZNetScene Awake starts a coroutine on the plugin. The
 * coroutine waits, collects every section into one buffer and writes it to Bellero/dump.txt under
 * BepInEx's config folder. Walk supplies the indented player hierarchy by recursing through child
 * transforms.
 */
using System.Collections;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Dev
{
    // Writes a shader, player hierarchy and armour dump a few seconds after the scene starts.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Diagnostics
    {
        /// <summary>
        /// Read only in Postfix; while it is false, no dump is started.
        /// </summary>
        public static ConfigEntry<bool> DumpOnStart;

        public static void Bind(ConfigFile cfg)
        {
            DumpOnStart = cfg.Bind("Dev", "DumpOnStart", false,
                "Write a list of shaders, bones and armour to dump.txt when the game loads (for development).");
        }

        /// <summary>
        /// Runs after every ZNetScene Awake, so each scene load with the option on starts a new
        /// dump.
        /// </summary>
        private static void Postfix()
        {
            if (DumpOnStart != null && DumpOnStart.Value) Plugin.Instance.StartCoroutine(DumpSoon());
        }

        private static IEnumerator DumpSoon()
        {
            // WaitForSeconds counts scaled game time, so a paused or slowed game delays the dump.
            yield return new WaitForSeconds(5f);
            var sb = new StringBuilder();

            sb.AppendLine("== Shaders");
            // Every loaded shader, including those held only by assets, listed once in name order.
            foreach (string name in Resources.FindObjectsOfTypeAll<Shader>().Select(s => s.name).Distinct().OrderBy(n => n))
                sb.AppendLine("  " + name);

            GameObject player = ZNetScene.instance.GetPrefab("Player");
            sb.AppendLine("== Player hierarchy");
            if (player) Walk(player.transform, 0, sb);

            sb.AppendLine("== Armour items");
            foreach (GameObject item in ObjectDB.instance.m_items.Where(i => i))
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (!drop) continue;
                var type = drop.m_itemData.m_shared.m_itemType;
                // Only chest, legs, helmet, shoulder and utility items are listed, each with its
                // materials and their shaders.
                if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs
                    && type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Shoulder
                    && type != ItemDrop.ItemData.ItemType.Utility) continue;
                string mats = string.Join(" ", item.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.name + "[" + (m.shader ? m.shader.name : "?") + "]").Distinct());
                sb.AppendLine($"  {type,-8} {item.name,-32} {drop.m_itemData.m_shared.m_name,-28} attach:{(drop.m_itemData.m_shared.m_armorMaterial ? drop.m_itemData.m_shared.m_armorMaterial.name : "-")}  {mats}");
            }

            sb.AppendLine("== Club / torch / lantern prefabs");
            foreach (string prefabName in new[] { "Club", "Torch", "Lantern", "SurtlingCore", "piece_groundtorch", "piece_groundtorch_blue", "Wisp", "Demister" })
            {
                // A name found in neither the scene nor the item database is reported as missing,
                // not skipped.
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName) ?? ObjectDB.instance.GetItemPrefab(prefabName);
                if (!prefab) { sb.AppendLine("  " + prefabName + ": missing"); continue; }
                sb.AppendLine("  " + prefabName + ": " + string.Join(" ",
                    prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m)
                        .Select(m => m.name + "[" + (m.shader ? m.shader.name : "?") + "]").Distinct())
                    + " lights:" + prefab.GetComponentsInChildren<Light>(true).Length);
            }

            // The folder is created first, so the write does not fail when it does not yet exist.
            string path = System.IO.Path.Combine(Paths.ConfigPath, "Bellero", "dump.txt");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("Dump written: " + path);
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            // Deeper transforms are left out: depths 0 to 14 give at most 15 levels.
            if (depth > 14) return;
            string comps = string.Join(",", t.GetComponents<Component>().Where(c => c && c is not Transform).Select(c => c.GetType().Name));
            // The indent is two spaces plus two per level, so depth 3 gets 8 spaces; components
            // other than Transform follow in braces.
            sb.AppendLine(new string(' ', 2 + depth * 2) + t.name + (comps.Length > 0 ? "  {" + comps + "}" : ""));
            foreach (Transform child in t) Walk(child, depth + 1, sb);
        }
    }
}
