using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bellero.Dev
{
    // GuardArea <x,z> [meters] marks the zones around a point, and around every built piece or terrain
    // change, as off limits, and adds them to the zones Upgrade World's player base filter excludes.
    // Prune removes unspawned locations matching a pattern from those zones.
    internal static class LocationGuard
    {
        private static readonly HashSet<Vector2s> OffLimits = new HashSet<Vector2s>();
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        private static bool _patched;

        public static string Guard(string args)
        {
            string[] argv = args.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string[] xz = argv[0].Split(',');
            Vector3 p = new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f,
                float.Parse(xz[1], CultureInfo.InvariantCulture));
            float radius = argv.Length > 1 ? float.Parse(argv[1], CultureInfo.InvariantCulture) : 500f;
            // Each run replaces the previous set, so an earlier guard point stops being protected.
            OffLimits.Clear();

            // Every zone whose center lies within the radius, with a 46 m margin.
            int reach = Mathf.CeilToInt(radius / 64f) + 1;
            Vector2s center = ZoneSystem.GetZone(p);
            for (int dx = -reach; dx <= reach; dx++)
                for (int dy = -reach; dy <= reach; dy++)
                {
                    Vector2s id = new Vector2s(center.x + dx, center.y + dy);
                    if (Vector3.Distance(ZoneSystem.GetZonePos(id), p) <= radius + 46f)
                        OffLimits.Add(id);
                }
            // Counted before the structure zones are added, so the message can tell the two
            // sources apart.
            int inRadius = OffLimits.Count;

            // Plus the whole 3x3 of every zone that holds a built piece or a terrain change.
            int structures = 0;
            // Terrain changes are matched by this prefab hash; built pieces are matched by a
            // nonzero creator id instead.
            int terrainCompilerHash = "_TerrainCompiler".GetStableHashCode();
            foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
                if (zdo != null && (zdo.GetPrefab() == terrainCompilerHash || zdo.GetLong(ZDOVars.s_creator, 0L) != 0))
                {
                    structures++;
                    Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
                    // Each hit adds its own zone and the eight around it, so a base near a zone
                    // edge keeps its neighbours too.
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            OffLimits.Add(new Vector2s(zone.x + dx, zone.y + dy));
                }

            // Patched once as a postfix; Guard can be re-run to refresh the zones.
            if (!_patched)
            {
                MethodInfo target = AccessTools.Method(AccessTools.TypeByName("UpgradeWorld.PlayerBaseFilterer"),
                    "CalculateExcluded", new[] { typeof(int) });
                // Without the filter type or method nothing gets patched, and _patched stays false
                // so a later run tries again.
                if (target == null)
                    return "Guard: Upgrade World's player base filter not found; nothing is protected.";
                new Harmony("modauthor.bellero.locationguard").Patch(
                    original: target,
                    postfix: new HarmonyMethod(typeof(LocationGuard), nameof(AddOffLimits)));
                _patched = true;
            }
            return $"Guard: {OffLimits.Count} zones off limits ({inRadius} within {radius:0} m of {p.x:0},{p.z:0}; the rest around {structures} built pieces and terrain changes).";
        }

        // Adds the protected zones to the set of excluded zones Upgrade World calculates.
        private static void AddOffLimits(HashSet<Vector2s> __result)
        {
            // The postfix adds to the set Upgrade World returns, so this does nothing if that
            // result is null.
            if (__result != null)
                __result.UnionWith(OffLimits);
        }

        public static string Prune(string pattern)
        {
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);
            ZoneSystem zs = ZoneSystem.instance;
            int removed = 0;
            List<string> spared = new List<string>();
            // The dictionary is copied first because entries are removed while iterating.
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in zs.m_locationInstances.ToList())
            {
                ZoneSystem.ZoneLocation loc = kv.Value.m_location;
                string name = !string.IsNullOrEmpty(loc?.m_prefabName) ? loc.m_prefabName : loc?.m_name ?? "";
                // Names come from the prefab name, else the location name, else an empty string,
                // so a pattern that matches empty text also catches entries with no location at
                // all.
                if (!re.IsMatch(name) || !OffLimits.Contains(kv.Key)) continue;
                // Placed locations already exist in the world and are only reported; just unplaced
                // instances are removed from the dictionary.
                if (kv.Value.m_placed)
                    spared.Add($"{name} at ({kv.Value.m_position.x:0}, {kv.Value.m_position.z:0})");
                else
                {
                    zs.m_locationInstances.Remove(kv.Key);
                    removed++;
                }
            }
            return $"Prune: dropped {removed} unspawned locations in off-limits zones."
                + (spared.Count > 0 ? " Spawned there anyway: " + string.Join("; ", spared)
                                    : " None were spawned there.");
        }
    }
}
