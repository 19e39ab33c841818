// Stand-in for the Upgrade World mod's parts Bellero uses: its player-base filter and its vegetation and location resets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace UpgradeWorld
{
    /// <summary>
    /// Registers two console commands that take optional comma-separated prefab ids and the word
    /// start, and that reset vegetation or placed locations in generated zones. Each command skips
    /// every zone within the Safe zones setting of a zone holding a ZDO with a nonzero creator.
    /// Without start, a command only logs what it would do. With start, Remove claims each matching
    /// ZDO, destroys it through its scene instance when one exists, and the zone system then places
    /// vegetation or locations again.
    /// </summary>
    [BepInPlugin(Guid, "Upgrade World", "1.0.0")]
    public class UpgradeWorldPlugin : BaseUnityPlugin
    {
        public const string Guid = "upgrade_world";
        private static ConfigEntry<int> s_safeZones;
        private static ManualLogSource s_log;

        private void Awake()
        {
            s_log = Logger;
            s_safeZones = Config.Bind("Filter", "Safe zones", 1, "Zones around each zone with a player's build that the commands leave alone (0 = only that zone).");
            new Terminal.ConsoleCommand("vegetation_reset", "[id1,id2,...] [start] - removes the vegetation and places it again, away from player bases",
                args => Run("vegetation_reset", args, ResetVegetation), true);
            new Terminal.ConsoleCommand("locations_reset", "[id1,id2,...] [start] - builds the locations again, away from player bases",
                args => Run("locations_reset", args, ResetLocations), true);
        }

        // The ids (comma separated, none = all) and "start"; without it only tells what it would do.
        private static void Run(string command, string[] args, Func<HashSet<string>, HashSet<Vector2s>, bool, string> reset)
        {
            if (!ZoneSystem.instance || ZDOMan.instance == null) return;
            var ids = new HashSet<string>(args.Where(a => !a.Equals("start", StringComparison.OrdinalIgnoreCase))
                .SelectMany(a => a.Split(',')).Select(s => s.Trim()).Where(s => s.Length > 0));
            bool start = args.Any(a => a.Equals("start", StringComparison.OrdinalIgnoreCase));
            string done = reset(ids, PlayerBaseFilterer.CalculateExcluded(s_safeZones.Value), start);
            s_log.LogInfo(command + ": " + done + (start ? "" : " Add start to do it."));
        }

        private static string ResetVegetation(HashSet<string> ids, HashSet<Vector2s> excluded, bool start)
        {
            ZoneSystem zs = ZoneSystem.instance;
            List<string> known = zs.m_vegetation.Where(v => v.m_prefab && (ids.Count == 0 || ids.Contains(v.m_prefab.name))).Select(v => v.m_prefab.name).Distinct().ToList();
            List<Vector2s> zones = zs.GetGeneratedZones();
            var targets = new HashSet<Vector2s>(zones.Where(z => !excluded.Contains(z)));
            string what = known.Count > 0 ? string.Join(", ", known) : "no known vegetation";
            if (!start || known.Count == 0) return $"{what} would be reset in {targets.Count} zones; {zones.Count - targets.Count} zones left alone.";
            int removed = Remove(new HashSet<string>(known), targets);
            int placed = targets.Sum(z => zs.PlaceVegetation(z, known));
            return $"removed {removed} and placed {placed} of {what} in {targets.Count} zones; {zones.Count - targets.Count} zones left alone.";
        }

        private static string ResetLocations(HashSet<string> ids, HashSet<Vector2s> excluded, bool start)
        {
            ZoneSystem zs = ZoneSystem.instance;
            var placed = zs.m_locationInstances.Where(kv => kv.Value.m_placed && (ids.Count == 0 || ids.Contains(kv.Value.m_location.m_prefabName))).ToList();
            var targets = placed.Where(kv => !excluded.Contains(kv.Key)).ToList();
            if (start)
            {
                Remove(new HashSet<string>(targets.Select(kv => kv.Value.m_location.m_prefabName)), new HashSet<Vector2s>(targets.Select(kv => kv.Key)));
                foreach (var kv in targets) zs.PlaceLocation(kv.Key);
            }
            string names = string.Join(", ", targets.Select(kv => $"{kv.Value.m_location.m_prefabName} at ({kv.Value.m_position.x:0}, {kv.Value.m_position.z:0})"));
            return $"{(start ? "rebuilt" : "would rebuild")} {targets.Count} placed locations{(targets.Count > 0 ? " (" + names + ")" : "")}; {placed.Count - targets.Count} left alone.";
        }

        // Takes the named objects out of the zones, for everybody.
        private static int Remove(HashSet<string> prefabs, HashSet<Vector2s> zones)
        {
            var hashes = new HashSet<int>(prefabs.Select(p => p.GetStableHashCode()));
            int n = 0;
            foreach (ZDO zdo in ZDOMan.instance.GetObjects().Where(z => hashes.Contains(z.GetPrefab()) && zones.Contains(ZoneSystem.GetZone(z.GetPosition()))))
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                if (go) ZNetScene.instance.Destroy(go);
                else ZDOMan.instance.DestroyZDO(zdo);
                n++;
            }
            return n;
        }
    }

    public static class PlayerBaseFilterer
    {
        // Every zone within `size` zones of a zone that holds something a player built.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HashSet<Vector2s> CalculateExcluded(int size)
        {
            var excluded = new HashSet<Vector2s>();
            foreach (Vector2s b in ZDOMan.instance.GetObjects().Where(z => z.GetLong(ZDOVars.s_creator) != 0L).Select(z => ZoneSystem.GetZone(z.GetPosition())).Distinct())
                for (int dx = -size; dx <= size; dx++)
                    for (int dy = -size; dy <= size; dy++)
                        excluded.Add(new Vector2s(b.x + dx, b.y + dy));
            return excluded;
        }
    }
}
