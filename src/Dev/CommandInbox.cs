/*
 * Polls a text file on the server and runs each line in it as a command, so a test server can be
 * driven by dropping a file into its data folder. Tick is the entry point and has to be called
 * repeatedly. It throttles itself to one check every five seconds, reads and deletes the file,
 * then sends each line to a report writer in this class, to another Dev helper, or to the game
 * console. Each report goes to a text file beside commands.txt in Watch.ServerWatch.DataDir and
 * replaces the previous one. The only state kept between calls is the earliest time the next check
 * is allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;


namespace Bellero.Dev
{
    internal static class CommandInbox
    {
        /// <summary>
        /// Stays null until Bind runs, and Tick does nothing while it is null or false.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Dev", "CommandInbox", false,
                "Server: run the console commands written to commands.txt (one per line; 'census' rewrites census.txt). For the test server.");
        }

        /// <summary>
        /// Time.time before which Tick skips the file check; because it starts at zero, the first
        /// eligible call checks at once.
        /// </summary>
        private static float _next;

        public static void Tick()
        {
            // The game's networking and zone system must exist and this instance must be the
            // server before any command can run.
            if (Enabled == null || !Enabled.Value || Time.time < _next
                || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            // The five-second window starts before the file check, so a missing file also waits
            // five seconds before the next look.
            _next = Time.time + 5f;
            string path = Path.Combine(Watch.ServerWatch.DataDir, "commands.txt");
            if (!File.Exists(path)) return;
            string[] lines;
            // Reading and deleting together means each written line runs once. If either step
            // throws, the warning is logged, no line runs, and the file, if still present, is read
            // again on a later check.
            try { lines = File.ReadAllLines(path); File.Delete(path); }
            catch (Exception e) { Plugin.Log.LogWarning("Command inbox: " + e.Message); return; }
            foreach (string raw in lines)
            {
                string cmd = raw.Trim();
                // Blank lines and lines starting with '#' are skipped, so the file can carry
                // notes.
                if (cmd.Length == 0 || cmd.StartsWith("#")) continue;
                Plugin.Log.LogInfo("Command inbox: " + cmd);
                try
                {
                    // Keywords match without regard to case, and a keyword that takes arguments
                    // needs its trailing space. The fixed Substring offsets equal the keyword
                    // length plus that space: 11 for 'prefabinfo ', 10 for 'findnames ' and
                    // 'animposes ', 6 for 'guard ' and 'prune '. For animposes the optional second
                    // word is the count, and it defaults to 12 when absent or not an integer:
                    // 'animposes X 30' passes 30, while 'animposes X' passes 12. A throw from any
                    // handler is logged, and the loop goes on to the next line.
                    if (cmd.Equals("census", StringComparison.OrdinalIgnoreCase)) ZdoCensus.Write();
                    else if (cmd.Equals("biomemap", StringComparison.OrdinalIgnoreCase)) BiomeMap();
                    else if (cmd.StartsWith("prefabinfo ", StringComparison.OrdinalIgnoreCase)) PrefabInfo(cmd.Substring(11).Trim());
                    else if (cmd.StartsWith("findnames ", StringComparison.OrdinalIgnoreCase)) FindNames(cmd.Substring(10).Trim());
                    else if (cmd.StartsWith("exportbody ", StringComparison.OrdinalIgnoreCase)) BodyExport.Creatures(cmd.Substring(11).Trim().Split(' '));
                    else if (cmd.Equals("itemdump", StringComparison.OrdinalIgnoreCase)) ItemDump();
                    else if (cmd.StartsWith("animposes ", StringComparison.OrdinalIgnoreCase)) { var parts = cmd.Substring(10).Trim().Split(' '); BodyExport.AnimPoses(parts[0], parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 12); }
                    else if (cmd.StartsWith("guard ", StringComparison.OrdinalIgnoreCase)) Plugin.Log.LogInfo(LocationGuard.Guard(cmd.Substring(6).Trim()));
                    else if (cmd.StartsWith("prune ", StringComparison.OrdinalIgnoreCase)) Plugin.Log.LogInfo(LocationGuard.Prune(cmd.Substring(6).Trim()));
                    else {
                        // Any other line goes to the in-game console with the cheat flag set
                        // first, so cheat-only commands are accepted too; the flag is not reset
                        // afterwards.
                        Terminal.m_cheat = true;
                        Console.instance?.TryRunCommand(cmd, false, false);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Command inbox: '{cmd}' failed: {e.Message}"); }
            }
        }

        // every item as a table row, with the food recipes it goes into and the creatures that drop it
        private static void ItemDump()
        {
            ObjectDB od = ObjectDB.instance;
            // First pass: maps each ingredient prefab name to the food recipes that use it.
            var foodRecipes = new Dictionary<string, List<string>>();
            foreach (Recipe r in od.m_recipes)
            {
                if (r == null || !r.m_item || r.m_resources == null) continue;
                var sh = r.m_item.m_itemData.m_shared;
                // A recipe counts as food when its product restores health or stamina or is a
                // consumable; all others are left out.
                if (sh.m_food <= 0f && sh.m_foodStamina <= 0f && sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                // The entry reads station:level>product, with 'hand' when no station is set; for
                // example, a level-2 recipe at a station named S that makes P gives 'S:2>P'.
                string entry = (r.m_craftingStation ? r.m_craftingStation.name : "hand") + ":" + r.m_minStationLevel + ">" + r.m_item.name;
                foreach (var req in r.m_resources)
                    if (req?.m_resItem)
                    {
                        string key = req.m_resItem.name;
                        if (!foodRecipes.TryGetValue(key, out List<string> lst)) foodRecipes[key] = lst = new List<string>();
                        lst.Add(entry);
                    }
            }
            // who drops each item, with the dropper's health, whether it is a boss and the drop chance
            var droppers = new Dictionary<string, List<string>>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                Character ch = p ? p.GetComponent<Character>() : null;
                CharacterDrop cd = p ? p.GetComponent<CharacterDrop>() : null;
                // Second pass: only prefabs with both a Character and a CharacterDrop count as
                // droppers.
                if (!ch || !cd) continue;
                foreach (CharacterDrop.Drop d in cd.m_drops)
                {
                    if (d?.m_prefab == null) continue;
                    string key = d.m_prefab.name;
                    if (!droppers.TryGetValue(key, out List<string> lst)) droppers[key] = lst = new List<string>();
                    // The entry reads dropper:health:boss:chance, with the boss field empty for
                    // ordinary creatures; for example, 50 health, not a boss and chance 0.5 gives
                    // 'D:50::0.5'.
                    lst.Add($"{p.name}:{ch.m_health:0}:{(ch.IsBoss() ? "boss" : "")}:{d.m_chance:0.##}");
                }
            }
            // Third pass: one tab-separated row, under this header, for each ObjectDB item that
            // has an ItemDrop.
            var sb = new System.Text.StringBuilder("prefab\tname\ttype\tvalue\tfood\tstamina\tweight\tfoodrecipes\tdroppedby\n");
            foreach (GameObject p in od.m_items)
            {
                ItemDrop drop = p ? p.GetComponent<ItemDrop>() : null;
                if (!drop) continue;
                var sh = drop.m_itemData.m_shared;
                // Items with no recipe or dropper entry leave those columns empty. Distinct
                // removes repeats, such as a recipe that lists the same ingredient twice.
                foodRecipes.TryGetValue(p.name, out List<string> recipes);
                droppers.TryGetValue(p.name, out List<string> foes);
                sb.Append(p.name).Append('\t').Append(Localization.instance.Localize(sh.m_name)).Append('\t')
                  .Append(sh.m_itemType).Append('\t').Append(sh.m_value).Append('\t')
                  .Append(sh.m_food.ToString("0")).Append('\t').Append(sh.m_foodStamina.ToString("0")).Append('\t')
                  .Append(sh.m_weight.ToString("0.##")).Append('\t').Append(recipes == null ? "" : string.Join(",", recipes.Distinct())).Append('\t')
                  .Append(foes == null ? "" : string.Join(",", foes.Distinct()))
                  .Append('\n');
            }
            File.WriteAllText(Path.Combine(Watch.ServerWatch.DataDir, "itemdump.tsv"), sb.ToString());
        }

        // prefabs and locations whose names match a regular expression, with their components
        private static void FindNames(string pattern)
        {
            // An invalid pattern throws here, before the output file is written, and Tick logs the
            // failure.
            var rx = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var sb = new System.Text.StringBuilder();
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (!p || !rx.IsMatch(p.name)) continue;
                // Each matching network prefab is listed with its component type names, with '?'
                // for a component that compares as null.
                sb.AppendLine("prefab " + p.name + ": " + string.Join(", ", Array.ConvertAll(p.GetComponents<Component>(), c => c ? c.GetType().Name : "?")));
            }
            if (ZoneSystem.instance)
                foreach (var loc in ZoneSystem.instance.m_locations)
                {
                    if (loc == null || !rx.IsMatch(loc.m_prefabName ?? "")) continue;
                    // The location's prefab reference is read through reflection from a field
                    // named m_prefab, loaded with a parameterless Load, and unwrapped from an
                    // Asset property or field. A location without these members is skipped or
                    // reported as not loaded.
                    var field = AccessTools.Field(loc.GetType(), "m_prefab");
                    object prefab = field?.GetValue(loc);
                    if (prefab == null) continue;
                    var pt = prefab.GetType();
                    pt.GetMethod("Load", Type.EmptyTypes)?.Invoke(prefab, null);
                    object asset = pt.GetProperty("Asset")?.GetValue(prefab) ?? pt.GetField("Asset")?.GetValue(prefab);
                    var go = asset as GameObject;
                    sb.AppendLine("location " + loc.m_prefabName + ": " + (go ? "loaded" : "not loaded"));
                    if (go)
                        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                        {
                            // A child is listed only when it carries something besides its
                            // Transform, with its position relative to the location root.
                            string[] comps = t.GetComponents<Component>().Where(c => c && c is not Transform).Select(c => c.GetType().Name).ToArray();
                            if (comps.Length > 0) sb.AppendLine($"   {t.name} at {go.transform.InverseTransformPoint(t.position)}: {string.Join(", ", comps)}");
                        }
                }
            File.WriteAllText(Path.Combine(Watch.ServerWatch.DataDir, "findnames.txt"), sb.ToString());
        }

        // a prefab's hierarchy, colliders, animators and creature settings; for a matching location, its offering bowls and item stands
        private static void PrefabInfo(string name)
        {
            GameObject root = ZNetScene.instance.GetPrefab(name);
            var sb = new System.Text.StringBuilder();
            // Locations are searched only when no network prefab has the given name.
            if (!root && ZoneSystem.instance)
                foreach (var loc in ZoneSystem.instance.m_locations)
                {
                    // A location matches by exact name or by containing the name with 'Altar'
                    // removed; for example, 'FooAltar' matches any location whose name contains
                    // 'Foo'.
                    if (loc == null || (loc.m_prefabName != name && !(loc.m_prefabName ?? "").Contains(name.Replace("Altar", "")))) continue;
                    var field = AccessTools.Field(loc.GetType(), "m_prefab");
                    object prefab = field?.GetValue(loc);
                    if (prefab == null) continue;
                    var pt = prefab.GetType();
                    pt.GetMethod("Load", Type.EmptyTypes)?.Invoke(prefab, null);
                    object asset = pt.GetProperty("Asset")?.GetValue(prefab) ?? pt.GetField("Asset")?.GetValue(prefab);
                    var go = asset as GameObject;
                    sb.AppendLine("Location " + loc.m_prefabName + ": " + (go ? "loaded" : "could not load"));
                    if (go)
                    {
                        foreach (OfferingBowl b in go.GetComponentsInChildren<OfferingBowl>(true))
                            sb.AppendLine($"OfferingBowl {b.name} in {loc.m_prefabName}: name={b.m_name} offer={(b.m_bossItem ? b.m_bossItem.name + " (" + b.m_bossItem.m_itemData.m_shared.m_name + ")" : "none")} x{b.m_bossItems}"
                                + $" summons={(b.m_bossPrefab ? b.m_bossPrefab.name : "none")} useItemStands={b.m_useItemStands}");
                        foreach (ItemStand s in go.GetComponentsInChildren<ItemStand>(true))
                            sb.AppendLine("ItemStand " + s.name + ": supported=" + string.Join(",", s.m_supportedItems.ConvertAll(i => i ? i.name : "?")));
                    }
                }
            // With no prefab, the file still gets any location lines found above, followed by the
            // not-found note.
            if (!root) { sb.AppendLine("No prefab " + name); File.WriteAllText(Path.Combine(Watch.ServerWatch.DataDir, "prefabinfo.txt"), sb.ToString()); return; }
            // Positions and forward vectors are given in the prefab root's local space.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                sb.AppendLine($"{t.name} at {root.transform.InverseTransformPoint(t.position)} fwd {root.transform.InverseTransformDirection(t.forward)}: "
                    + string.Join(", ", Array.ConvertAll(t.GetComponents<Component>(), c => c ? c.GetType().Name : "?")));
            }
            // Bounds come from the collider in world axes; only the centre is converted to
            // root-local space, and the size is left as is.
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                sb.AppendLine($"collider {col.name} {col.GetType().Name} bounds centre {root.transform.InverseTransformPoint(col.bounds.center)} size {col.bounds.size}");
            foreach (Animator an in root.GetComponentsInChildren<Animator>(true))
            {
                sb.AppendLine("Animator on " + an.name + ": controller " + (an.runtimeAnimatorController ? an.runtimeAnimatorController.name : "none"));
                if (an.runtimeAnimatorController)
                    sb.AppendLine("  clips: " + string.Join(", ", Array.ConvertAll(an.runtimeAnimatorController.animationClips, c => c.name)));
                // reading the parameters may throw, so a failure is noted instead of ending the dump
                try { sb.AppendLine("  parameters: " + string.Join(", ", Array.ConvertAll(an.parameters, p => p.name + ":" + p.type))); }
                catch (Exception e) { sb.AppendLine("  parameters unreadable: " + e.Message); }
            }
            var mai = root.GetComponent<MonsterAI>();
            if (mai) sb.AppendLine($"MonsterAI: sleeping={mai.m_sleeping} wakeupRange={mai.m_wakeupRange} noiseWakeup={mai.m_noiseWakeup} avoidLand={mai.m_avoidLand} randomMove={mai.m_randomMoveRange}");
            var hum = root.GetComponent<Humanoid>();
            // Default items and random weapons are listed together. Null arrays are treated as
            // empty, and entries without an ItemDrop are skipped.
            if (hum) foreach (GameObject w in (hum.m_defaultItems ?? new GameObject[0]).Concat(hum.m_randomWeapon ?? new GameObject[0]))
            {
                var sh = w ? w.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                if (sh != null) sb.AppendLine($"Attack item {w.name}: animation \"{sh.m_attack?.m_attackAnimation}\" random {sh.m_attack?.m_attackRandomAnimations} chain {sh.m_attack?.m_attackChainLevels} "
                    + $"range {sh.m_aiAttackRange} interval {sh.m_aiAttackInterval} damage {sh.m_damages.GetTotalDamage():0}");
            }
            var tame = root.GetComponent<Tameable>();
            if (tame)
            {
                sb.AppendLine($"Tameable: commandable={tame.m_commandable} tamingTime={tame.m_tamingTime} fedDuration={tame.m_fedDuration} startsTamed={tame.m_startsTamed} "
                    + $"saddleItem={(tame.m_saddleItem ? tame.m_saddleItem.name : "none")} saddle={(tame.m_saddle ? tame.m_saddle.name : "none")} dropSaddleOffset={tame.m_dropSaddleOffset}");
            }
            if (mai) sb.AppendLine("MonsterAI eats: " + string.Join(", ", mai.m_consumeItems.ConvertAll(i => i ? i.name : "?")) + $"  consumeRange={mai.m_consumeRange} searchRange={mai.m_consumeSearchRange} enableHunt={mai.m_enableHuntPlayer} attackPlayerObjects={mai.m_attackPlayerObjects}");
            var ani = root.GetComponent<AnimalAI>();
            if (ani) sb.AppendLine($"AnimalAI: viewRange={ani.m_viewRange} hearRange={ani.m_hearRange} runSpeed? see Character; afraidOfFire={ani.m_afraidOfFire} randomMove={ani.m_randomMoveRange}");
            var ch = root.GetComponent<Character>();
            if (ch)
            {
                sb.AppendLine($"Character {ch.GetType().Name}: name={ch.m_name} health={ch.m_health} walk={ch.m_walkSpeed} run={ch.m_runSpeed} speed={ch.m_speed} faction={ch.m_faction} turn={ch.m_turnSpeed} runTurn={ch.m_runTurnSpeed}");
            }
            var pc = root.GetComponent<Procreation>();
            if (pc) sb.AppendLine($"Procreation: offspring={(pc.m_offspring ? pc.m_offspring.name : "none")} updateInterval={pc.m_updateInterval} totalCheckRange={pc.m_totalCheckRange} maxCreatures={pc.m_maxCreatures} partnerCheckRange={pc.m_partnerCheckRange} pregnancyChance={pc.m_pregnancyChance} pregnancyDuration={pc.m_pregnancyDuration} requiredLovePoints={pc.m_requiredLovePoints}");
            foreach (Sadle sd in root.GetComponentsInChildren<Sadle>(true))
                sb.AppendLine($"Sadle on {sd.name}: attach={(sd.m_attachPoint ? sd.m_attachPoint.name + " at " + root.transform.InverseTransformPoint(sd.m_attachPoint.position) : "none")} "
                    + $"maxUseRange={sd.m_maxUseRange} maxStamina={sd.m_maxStamina} hoverText={sd.m_hoverText} attachAnim={sd.m_attachAnimation}");
            var gr = root.GetComponent<Growup>();
            if (gr) sb.AppendLine($"Growup: time={gr.m_growTime} grownPrefab={(gr.m_grownPrefab ? gr.m_grownPrefab.name : "none")}");
            foreach (OfferingBowl b in root.GetComponentsInChildren<OfferingBowl>(true))
                sb.AppendLine($"OfferingBowl {b.name}: name={b.m_name} offer={(b.m_bossItem ? b.m_bossItem.name + " (" + b.m_bossItem.m_itemData.m_shared.m_name + ")" : "none")} x{b.m_bossItems} "
                    + $"summons={(b.m_bossPrefab ? b.m_bossPrefab.name : "none")} item={(b.m_itemPrefab ? b.m_itemPrefab.name : "none")} useItemStands={b.m_useItemStands}");
            File.WriteAllText(Path.Combine(Watch.ServerWatch.DataDir, "prefabinfo.txt"), sb.ToString());
        }

        // one letter per cell of a 400x400 grid over the world, the biome sampled from WorldGenerator
        private static void BiomeMap()
        {
            // 400 cells span -10500 to 10500 on each axis, so each cell is 52.5 units wide; the
            // header records both values.
            const int N = 400;
            const float ext = 10500f;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"grid {N} {ext}");
            for (int zi = 0; zi < N; zi++)
            {
                // Rows run from the largest z downward, and each sample is the centre of its cell:
                // zi 0 gives z = 10500 - 0.5*52.5 = 10473.75.
                float z = ext - (zi + 0.5f) * 2f * ext / N;
                char[] row = new char[N];
                for (int xi = 0; xi < N; xi++)
                {
                    // Columns run from x = -10473.75 at xi 0 to 10473.75 at xi 399.
                    float x = -ext + (xi + 0.5f) * 2f * ext / N;
                    row[xi] = Letter(WorldGenerator.instance.GetBiome(x, z));
                }
                sb.AppendLine(new string(row));
            }
            File.WriteAllText(Path.Combine(Watch.ServerWatch.DataDir, "biomes.txt"), sb.ToString());
        }

        /// <summary>
        /// Maps a biome to its map letter; Mountain uses 'O' and Mistlands 'L', so neither collides
        /// with Meadows' 'M'.
        /// </summary>
        private static char Letter(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 'M';
                case Heightmap.Biome.BlackForest: return 'B';
                case Heightmap.Biome.Swamp: return 'S';
                case Heightmap.Biome.Mountain: return 'O';
                case Heightmap.Biome.Plains: return 'P';
                case Heightmap.Biome.Mistlands: return 'L';
                case Heightmap.Biome.AshLands: return 'A';
                case Heightmap.Biome.DeepNorth: return 'N';
                // Any value not listed, such as one with several flags set, becomes '.'.
                default: return '.';
            }
        }
    }
}
