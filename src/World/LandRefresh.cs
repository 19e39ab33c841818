/*
 * Records which zones players have been near and, on command, starts Upgrade World's vegetation
 * and location resets with those zones added to its exclusions. On the server, Tick loads saved
 * visits once, then every 20 seconds stamps the 5 by 5 block of zones around each peer with the
 * current time, and at most every 5 minutes writes changes to visits.txt. Run finds Upgrade
 * World's PlayerBaseFilterer by name, hooks a postfix onto its CalculateExcluded the first time,
 * and either reports what would happen or issues the reset commands. The regrowing rocks come from
 * OreList, which scans the world's vegetation for ore, scrap or obsidian drops unless ids are
 * configured.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bellero.World
{
    /// <summary>
    /// Help an old save's land come back: the ore rocks that were mined away, and the crypts
    /// and caves. It is Upgrade World's ordinary rebuild, filtered to also exclude every zone a
    /// player has been in recently (collected from the server's player positions).
    /// Requires Upgrade World on the server.
    /// </summary>
    internal static class LandRefresh
    {
        /// <summary>
        /// Compared against real UTC time, not in-game days.
        /// </summary>
        public static ConfigEntry<float> SkipVisitedDays;
        public static ConfigEntry<string> Dungeons;   // comma-separated Upgrade World ids
        public static ConfigEntry<string> OreIds;      // comma-separated vegetation ids, or "auto"
        public static ConfigEntry<string> Announcement;

        private const float ZoneSize = 64f;
        /// <summary>
        /// Covers offsets -2 to 2 on each axis: 25 zones per player, a 320 m square.
        /// </summary>
        private const int VisitRadius = 2; // zones around a player counted as "been there"

        /// <summary>
        /// Latest visit per zone in UTC; shared by Tick, Load, Save and RecentZones, and the only
        /// source AddRecent draws on.
        /// </summary>
        private static readonly Dictionary<Vector2s, DateTime> Visits = new Dictionary<Vector2s, DateTime>();
        private static readonly Regex OreDrop = new Regex("Ore|Scrap|Obsidian", RegexOptions.IgnoreCase);
        /// <summary>
        /// Both start at 0, so the first server Tick samples at once and, if anyone is online,
        /// saves at once.
        /// </summary>
        private static float _nextSample, _nextSave;
        /// <summary>
        /// _loaded is set before reading, so a failed load is not retried; _patched keeps the
        /// Upgrade World hook from being applied twice.
        /// </summary>
        private static bool _loaded, _dirty, _patched;

        private static string VisitsFile => Path.Combine(Watch.ServerWatch.DataDir, "visits.txt");

        public static void Bind(ConfigFile cfg)
        {
            SkipVisitedDays = cfg.Bind("Land refresh", "SkipVisitedDays", 3f,
                "Server: areas a player has been in during the last this many (real) days are not refreshed.");
            Dungeons = cfg.Bind("Land refresh", "Dungeons", "Crypt2,Crypt3,Crypt4,SunkenCrypt4,TrollCave02,MountainCave02,Mistlands_DvergrTownEntrance1,Mistlands_DvergrTownEntrance2",
                "Server: the locations rebuilt by the refresh (Upgrade World location ids; unknown ids are ignored).");
            OreIds = cfg.Bind("Land refresh", "OreIds", "auto",
                "Server: what regrows. 'auto' = every rock in the world's vegetation that drops ore, scrap or obsidian; or a list of ids.");
            Announcement = cfg.Bind("Land refresh", "Announcement", "The land stirs. Ore and crypts are returning to the wilds...",
                "Server: shown to everyone online when a refresh starts.");
            CommandManager.Instance.AddConsoleCommand(new RefreshCommand());
        }

        public static void Tick()
        {
            // Clients do nothing here; visits are kept only where the server runs.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
                return;
            if (!_loaded)
            {
                Load();
                Plugin.Log.LogInfo($"Land refresh: ore that would regrow: {string.Join(", ", OreList())}");
            }
            if (Time.time >= _nextSample)
            {
                _nextSample = Time.time + 20f;
                var now = DateTime.UtcNow;
                foreach (var peer in ZNet.instance.GetPeers())
                    for (int dx = -VisitRadius; dx <= VisitRadius; dx++)
                        for (int dz = -VisitRadius; dz <= VisitRadius; dz++)
                        {
                            // Each zone in the block gets the same timestamp, overwriting an older
                            // one; with no peers online nothing is stamped and _dirty stays
                            // unchanged.
                            Visits[ZoneSystem.GetZone(peer.m_refPos + new Vector3(dx * ZoneSize, 0f, dz * ZoneSize))] = now;
                            _dirty = true;
                        }
            }
            if (_dirty && Time.time >= _nextSave)
            {
                // Changes made since the last save are lost if the server stops before the next
                // one.
                _nextSave = Time.time + 300f;
                Save();
            }
        }

        private static void Load()
        {
            _loaded = true;
            try
            {
                if (!File.Exists(VisitsFile))
                    return;
                foreach (var line in File.ReadAllLines(VisitsFile))
                {
                    var parts = line.Split(',');
                    // Lines that are not three comma-separated numbers are skipped without a
                    // warning.
                    if (parts.Length == 3 && int.TryParse(parts[0], out int zx) && int.TryParse(parts[1], out int zz)
                        && long.TryParse(parts[2], out var ticks))
                        Visits[ZoneSystem.GetZone(new Vector3(zx * ZoneSize, 0f, zz * ZoneSize))] = new DateTime(ticks, DateTimeKind.Utc);
                }
                Plugin.Log.LogInfo($"Land refresh: {Visits.Count} visited zones remembered.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Land refresh: could not read visits.txt: {e.Message}");
            }
        }

        private static void Save()
        {
            _dirty = false;
            try
            {
                // Keep a generous window so a refresh scheduled days later still remembers.
                var cutoff = DateTime.UtcNow.AddDays(-Math.Max(30f, SkipVisitedDays.Value * 2f));
                // Pruning happens only when saving. Example: SkipVisitedDays 3 keeps 30 days; 20
                // keeps 40.
                foreach (var old in Visits.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                    Visits.Remove(old);
                // One line per zone as x,y,ticks, the format Load parses back; the whole file is
                // rewritten each time.
                File.WriteAllLines(VisitsFile, Visits.Select(kv => $"{kv.Key.x},{kv.Key.y},{kv.Value.Ticks}"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Land refresh: could not write visits.txt: {e.Message}");
            }
        }

        private static HashSet<Vector2s> RecentZones()
        {
            // Example: with the default 3, a zone last stamped 4 days ago is no longer excluded.
            var cutoff = DateTime.UtcNow.AddDays(-SkipVisitedDays.Value);
            return new HashSet<Vector2s>(Visits.Where(kv => kv.Value >= cutoff).Select(kv => kv.Key));
        }

        public static string Run(bool start)
        {
            // Found by name at run time, so the mod loads without Upgrade World; the hook is
            // applied on first use.
            var filterer = AccessTools.TypeByName("UpgradeWorld.PlayerBaseFilterer");
            if (filterer == null || Console.instance == null)
                return "The land refresh needs Upgrade World installed on the server.";
            // A failed hook leaves _patched false, so the next Run tries again.
            if (!_patched && !Patch(filterer))
                return "Could not hook into Upgrade World (has it changed?). Nothing was refreshed.";
            // Tick samples positions if a sample is due, and Save writes them out before the
            // report and the reset read the visits.
            Tick();
            Save();
            var ore = OreList();
            // Empty entries from stray commas are dropped; the ids themselves are passed on
            // unchecked.
            var dungeons = Dungeons.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Only the count is reported here; the zones themselves reach Upgrade World through
            // AddRecent when it calculates its exclusions.
            int recent = RecentZones().Count;
            var report = $"Land refresh{(start ? " started" : " (preview)")}:\n"
                + $"- Ore regrows: {(ore.Count > 0 ? string.Join(", ", ore) : "nothing found")}\n"
                + $"- Rebuilt: {string.Join(", ", dungeons)}\n"
                + $"- Left alone: areas near player bases, and {recent} zones visited in the last {SkipVisitedDays.Value:0.#} days.";
            if (!start)
                return report + "\nType blyssrefresh start to do it. Back up the world first.";
            // Upgrade World's reset commands are cheat commands, so they will not run without this
            // flag; it is put back as it was once they have started.
            bool cheat = Terminal.m_cheat;
            Terminal.m_cheat = true;
            // Each reset is issued only when its list is non-empty, so finding no ore skips the
            // vegetation reset.
            if (ore.Count > 0)
                Console.instance.TryRunCommand($"vegetation_reset {string.Join(",", ore)} start", false, false);
            if (dungeons.Count > 0)
                Console.instance.TryRunCommand($"locations_reset {string.Join(",", dungeons)} start", false, false);
            Terminal.m_cheat = cheat;
            Plugin.Log.LogInfo($"Land refresh: {report.Replace("\n", " ")}");
            if (!string.IsNullOrEmpty(Announcement.Value))
                MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, Announcement.Value);
            return report + "\nUpgrade World is working through it now; the server log shows when each part is done.";
        }

        /// <summary>
        /// The rocks in the world's own vegetation that drop something worth digging up.
        /// </summary>
        private static List<string> OreList()
        {
            // Anything other than 'auto' is taken as the literal id list, with no scan of the
            // world.
            if (!OreIds.Value.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
                return OreIds.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            var found = new List<string>();
            foreach (var prefab in ZoneSystem.instance.m_vegetation.Where(v => v.m_prefab).Select(v => v.m_prefab).Distinct())
            {
                // The vegetation prefab's own name is what gets added, even when the ore comes
                // from a rock it spawns when broken.
                var ore = OreIn(prefab, 0);
                if (ore != null) Plugin.Log.LogInfo($"Land refresh: {prefab.name} gives {ore}");
                if (ore != null) found.Add(prefab.name);
            }
            return found.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// What a rock drops: MineRock5's or MineRock's own table, else its DropOnDestroyed;
        /// breakable clutter spawns a child rock named in Destructible.m_spawnWhenDestroyed.
        /// </summary>
        private static string OreIn(GameObject prefab, int depth)
        {
            // Depths 0 to 2 are searched, so at most two spawn-when-destroyed steps are followed;
            // this also ends any chain of prefabs spawning each other.
            if (!prefab || depth > 2)
                return null;
            // Gives the name of the first drop whose item name matches OreDrop, or null when the
            // table or its drop list is missing.
            string Drops(DropTable t) => t?.m_drops?.Where(d => d.m_item && OreDrop.IsMatch(d.m_item.name))
                .Select(d => d.m_item.name).FirstOrDefault();
            string ore = Drops(prefab.GetComponentInChildren<MineRock5>(true)?.m_dropItems)
                ?? Drops(prefab.GetComponentInChildren<MineRock>(true)?.m_dropItems)
                ?? Drops(prefab.GetComponentInChildren<DropOnDestroyed>(true)?.m_dropWhenDestroyed);
            if (ore != null) return ore;
            var destructible = prefab.GetComponentInChildren<Destructible>(true);
            // No drop table matched, so what the Destructible spawns when broken is checked one
            // level deeper.
            return destructible ? OreIn(destructible.m_spawnWhenDestroyed, depth + 1) : null;
        }

        private static bool Patch(Type filterer)
        {
            // Only the overload taking a single int is hooked; without it nothing is patched.
            var target = AccessTools.Method(filterer, "CalculateExcluded", new[] { typeof(int) });
            if (target == null)
                return false;
            new Harmony("quanerio.bellero.landrefresh").Patch(target,
                postfix: new HarmonyMethod(typeof(LandRefresh), nameof(AddRecent)));
            _patched = true;
            return true;
        }

        /// <summary>
        /// Adds the recently visited zones to the zones Upgrade World leaves alone.
        /// </summary>
        private static void AddRecent(HashSet<Vector2s> __result)
        {
            // __result is the set CalculateExcluded returns, so adding to it in place widens what
            // the reset skips.
            if (__result != null)
                __result.UnionWith(RecentZones());
        }

        /// <summary>Asks the server to run the refresh.</summary>
        private class RefreshCommand : ConsoleCommand
        {
            public override string Name => "blyssrefresh";

            public override string Help => "Admins: regrow ore and rebuild crypts away from bases and recently visited areas. Shows what it would do; add 'start' to do it.";

            public override void Run(string[] args)
            {
                // The word start among the arguments, in any case, sends 1 for a real run;
                // otherwise 0 asks for a preview.
                Warden.WardenNet.AskServer("refresh", args.Any(a => a.Equals("start", StringComparison.OrdinalIgnoreCase)) ? 1f : 0f);
            }
        }
    }
}
