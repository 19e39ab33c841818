/*
 * Writes a one-off server diagnostic report, census.txt and damaged.csv, by reading the object
 * manager's private table of objects through a field reference. Tick is polled; on a server with
 * CensusOnStart on, it arms a timer on its first qualifying call and calls Write once a minute
 * later, and never again after that. Write takes one snapshot of all non-null objects and builds
 * every section from that same list: busiest zones, the common prefabs around them, frame-rate
 * suspects, matching locations, pieces with unreadable meshes, wards, and damaged pieces near
 * Bastion Wards. Tick does nothing until Bind has set CensusOnStart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Bellero.Watch;
using Object = UnityEngine.Object;

namespace Bellero.Dev
{
    /// <summary>Counts the world's zone-system objects per area, busiest first, for hunting frame-rate problems.</summary>
    internal static class ZdoCensus
    {
        public static ConfigEntry<bool> CensusOnStart;
        public static ConfigEntry<string> CensusAround;
        public static ConfigEntry<string> CensusLocations;
        /// <summary>
        /// Negative means not armed yet. Once armed, it holds the Time.time at which the census is
        /// due.
        /// </summary>
        private static float _writeAt = -1f;
        /// <summary>
        /// Set before Write runs, so if Write throws, the census is not retried on every following
        /// tick.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Gives Write direct access to the manager's private dictionary of objects keyed by id.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        public static void Bind(ConfigFile cfg)
        {
            CensusOnStart = cfg.Bind("Dev", "CensusOnStart", false,
                "Server: a minute after starting, write object counts per area (busiest areas first) to census.txt (for lag hunting).");
        }

        /// <summary>
        /// The two options bound here are only read inside Write. Write copes with them being
        /// unbound: CensusLocations falls back to the default pattern and CensusAround is skipped.
        /// </summary>
        public static void BindAround(ConfigFile cfg)
        {
            CensusAround = cfg.Bind("Dev", "CensusAround", "",
                "Server: with CensusOnStart, also list every object within 40 m of this point (x,z) in census.txt.");
            CensusLocations = cfg.Bind("Dev", "CensusLocations", "Vendor|Hildir|BogWitch",
                "Server: with CensusOnStart, list the world's locations whose name matches this (regex), with where they are and whether they have been reached.");
        }

        public static void Tick()
        {
            // Clients, disabled configs and the time before the managers exist all return here on
            // every tick, without arming the timer.
            if (_done || CensusOnStart == null || !CensusOnStart.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            // Arm at the first tick made on the world scene, then wait a minute for the world to settle.
            if (_writeAt < 0f)
            {
                // Time.time is in seconds, so if the census is armed at 300 s it is written at the
                // first tick at or after 360 s.
                _writeAt = Time.time + 60f;
            }
            if (Time.time < _writeAt)
            {
                return;
            }
            _done = true;
            Write();
        }

        /// <summary>
        /// Falls back to the raw hash as text when there is no scene or the hash is not a known
        /// prefab.
        /// </summary>
        private static string Name(int hash)
        {
            var p = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            return p ? p.name : hash.ToString();
        }

        internal static void Write()
        {
            // Every section below reads this one list, so the counts in different sections agree
            // with each other.
            var all = Objects(ZDOMan.instance).Values.Where(z => z != null).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Census {0:yyyy-MM-dd HH:mm}: {1} objects in the world.", DateTime.Now, all.Count));
            // Groups every object by its zone and keeps the twelve zones with the most objects.
            // The later sections use the first five of these, and the very first.
            var zones = all.GroupBy(z => ZoneSystem.GetZone(z.GetPosition())).ToDictionary(g => g.Key, g => g.ToList()).OrderByDescending(kv => kv.Value.Count).Take(12).ToList();
            sb.AppendLine("Busiest zones (64 m squares): zone, centre in metres, objects");
            foreach (var kv in zones)
            {
                // The metre figure is the zone index times 64. For example, zone 3,-2 prints
                // (192,-128).
                sb.AppendLine(string.Format("  {0},{1}  ({2},{3})  {4}", kv.Key.x, kv.Key.y, kv.Key.x * 64, kv.Key.y * 64, kv.Value.Count));
            }
            // And the commonest prefabs in each of the busiest, with a 3x3 neighbourhood either side,
            // because the trouble can cross a zone boundary.
            foreach (var kv in zones.Take(5))
            {
                var c = kv.Key;
                // The neighbourhood test is |dx| ≤ 1 and |dy| ≤ 1, so zone 3,-2 takes zones x 2..4
                // and y -3..-1. The whole list is scanned again for each zone.
                var near = all.Where(z => { var zid = ZoneSystem.GetZone(z.GetPosition()); return Mathf.Abs(zid.x - c.x) <= 1 && Mathf.Abs(zid.y - c.y) <= 1; }).ToList();
                sb.AppendLine();
                sb.AppendLine(string.Format("== Around zone {0},{1} (3x3 zones, {2} objects): most common", c.x, c.y, near.Count));
                foreach (var g in near.GroupBy(z => z.GetPrefab()).OrderByDescending(g => g.Count()).Take(45))
                {
                    sb.AppendLine(string.Format("  {0,6}  {1}", g.Count(), Name(g.Key)));
                }
            }
            // Frame rate has also been blamed on: lots of pieces, lights, smoke makers, particle
            // effects, items dropped on the ground, creatures and containers.
            if (zones.Count > 0)
            {
                var c = zones[0].Key;
                // Only the busiest zone gets this wider 5x5 scan: |dx| ≤ 2 and |dy| ≤ 2.
                var near = all.Where(z => { var zid = ZoneSystem.GetZone(z.GetPosition()); return Mathf.Abs(zid.x - c.x) <= 2 && Mathf.Abs(zid.y - c.y) <= 2; }).ToList();
                sb.AppendLine();
                sb.AppendLine(string.Format("== Frame-rate suspects within 5x5 zones of {0},{1} ({2} objects)", c.x, c.y, near.Count));
                void Group(string title, Func<GameObject, bool> test)
                {
                    // Object types whose prefab the scene cannot find are dropped here, so they
                    // count in no group. A prefab that passes several tests is counted in each of
                    // those groups.
                    var counts = near.GroupBy(z => z.GetPrefab()).Select(g => (p: ZNetScene.instance.GetPrefab(g.Key), n: g.Count())).Where(x => x.p && test(x.p)).OrderByDescending(x => x.n).ToList();
                    sb.AppendLine(string.Format("  {0}: {1}", title, counts.Sum(x => x.n)));
                    // Cap the names per type at twelve, but count them all in the total above.
                    foreach (var x in counts.Take(12))
                    {
                        sb.AppendLine(string.Format("    {0,6}  {1}", x.n, x.p.name));
                    }
                }
                Group("Pieces (anything built)", p => p.GetComponent<Piece>());
                Group("Lights", p => p.GetComponentInChildren<Light>(true));
                Group("Smoke makers", p => p.GetComponentInChildren<SmokeSpawner>(true));
                // Prefabs that also carry a Light are left out of this group, so they are counted
                // only under Lights.
                Group("Particle effects", p => p.GetComponentInChildren<ParticleSystem>(true) && !p.GetComponentInChildren<Light>(true));
                Group("Items lying on the ground", p => p.GetComponent<ItemDrop>());
                Group("Creatures", p => p.GetComponent<Character>());
                Group("Containers", p => p.GetComponent<Container>());
            }
            // And whether the configured locations exist in this world at all, and where.
            sb.AppendLine();
            sb.AppendLine("== Locations matching " + CensusLocations?.Value);
            // A blank or missing setting falls back to the same default pattern, matched without
            // regard to case. A pattern that is not a valid regex throws here, before either file
            // is written.
            var rx = new System.Text.RegularExpressions.Regex(string.IsNullOrWhiteSpace(CensusLocations?.Value) ? "Vendor|Hildir|BogWitch" : CensusLocations.Value, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var li in ZoneSystem.instance.m_locationInstances)
            {
                var loc = li.Value.m_location;
                // Uses the location's name, then its prefab name, then an empty string.
                var lname = !string.IsNullOrEmpty(loc?.m_name) ? loc.m_name : (loc?.m_prefabName ?? "");
                if (rx.IsMatch(lname))
                {
                    var p = li.Value.m_position;
                    // The distance is the horizontal length from the origin. For example, a
                    // location at (3000, 4000) prints 5000 m.
                    sb.AppendLine(string.Format("  {0,-24} at ({1:0}, {2:0}), {3:0} m from the world centre, placed={4}", lname, p.x, p.z, Mathf.Sqrt(p.x * p.x + p.z * p.z), li.Value.m_placed));
                }
            }
            // And the pieces whose models have unreadable meshes, which the navmesh builder cannot bake.
            sb.AppendLine();
            sb.AppendLine("== Pieces with unreadable models (RuntimeNavMeshBuilder errors)");
            // Counts objects per prefab hash. These counts are looked up by the stable hash of
            // each piece prefab's name below.
            var countByPrefab = all.GroupBy(z => z.GetPrefab()).ToDictionary(g => g.Key, g => g.Count());
            foreach (var p in ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Piece>()))
            {
                // Checks both render meshes and collider meshes, including inactive children.
                // Distinct removes a mesh that is listed twice with the same kind and name.
                var bad = p.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh && !m.sharedMesh.isReadable).Select(m => "filter " + m.sharedMesh.name)
                    .Concat(p.GetComponentsInChildren<MeshCollider>(true).Where(m => m.sharedMesh && !m.sharedMesh.isReadable).Select(m => "collider " + m.sharedMesh.name)).Distinct().ToList();
                if (bad.Count > 0)
                {
                    // A piece with no objects in the world leaves n at 0, so it is still listed
                    // with a count of zero.
                    countByPrefab.TryGetValue(p.name.GetStableHashCode(), out var n);
                    var pc = p.GetComponent<Piece>();
                    sb.AppendLine(string.Format("  {0,5} in world  {1} ({2})  {3}", n, p.name, pc.m_name, string.Join("; ", bad)));
                }
            }
            // And the wards themselves.
            var wardHash = "guard_stone".GetStableHashCode();
            var bastionHash = "BH_BastionWard".GetStableHashCode();
            // Both ward prefabs are included, ordered by the stored creator name, with a missing
            // name sorting as empty.
            var wards = all.Where(z => z.GetPrefab() == wardHash || z.GetPrefab() == bastionHash).OrderBy(z => z.GetString("creatorName", "")).ToList();
            sb.AppendLine();
            sb.AppendLine(string.Format("== Wards ({0})", wards.Count));
            foreach (var w in wards)
            {
                var p = w.GetPosition();
                // "on " carries a trailing space so that it lines up with "OFF".
                sb.AppendLine(string.Format("  {0,-8} {1}  ({2:0},{3:0})  owner {4}", w.GetPrefab() == bastionHash ? "BASTION" : "regular", w.GetBool("enabled", false) ? "on " : "OFF", p.x, p.z, w.GetString("creatorName", "")));
            }
            // And, for each Bastion Ward, how many pieces are inside its bubble and how many of those are
            // below full health. The bubble is the piece's own radius, or 32 m if that is not known.
            var bastion = ZNetScene.instance.GetPrefab(bastionHash);
            // Uses the radius from the Bastion prefab's PrivateArea when the prefab and that
            // component exist.
            var radius = bastion && bastion.GetComponent<PrivateArea>() ? bastion.GetComponent<PrivateArea>().m_radius : 32f;
            var healthHash = "health".GetStableHashCode();
            foreach (var b in wards.Where(z => z.GetPrefab() == bastionHash))
            {
                var bp = b.GetPosition();
                int inside = 0, insideHurt = 0, near = 0, nearHurt = 0;
                var hurtIn = new List<string>();
                foreach (var z in all)
                {
                    var d = Utils.DistanceXZ(z.GetPosition(), bp);
                    // Objects farther than the bubble plus 40 m are skipped. With the 32 m
                    // fallback, that limit is 72 m.
                    if (d > radius + 40f)
                    {
                        continue;
                    }
                    var pr = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    var wn = pr ? pr.GetComponent<WearNTear>() : null;
                    // Only objects whose prefab has both WearNTear and Piece count as pieces here.
                    if (!wn || !pr.GetComponent<Piece>())
                    {
                        continue;
                    }
                    var inBubble = d < radius;
                    if (inBubble) inside++; else near++;
                    // A missing health value is read as full health. A piece counts as damaged
                    // only when it is more than 0.5 below its maximum: with a maximum of 400,
                    // 399.6 is not damaged but 399 is.
                    var hp = z.GetFloat(healthHash, wn.m_health);
                    if (hp < wn.m_health - 0.5f)
                    {
                        if (inBubble) insideHurt++; else nearHurt++;
                        // Only the list of lines is capped at 25. The four counters still count
                        // every piece.
                        if (hurtIn.Count < 25)
                        {
                            hurtIn.Add(string.Format("    {0} at ({1:0},{2:0}) {3:0} m from the ward, {4:0}/{5:0} hp{6}", pr.name, z.GetPosition().x, z.GetPosition().z, d, hp, wn.m_health, inBubble ? "  INSIDE" : ""));
                        }
                    }
                }
                sb.AppendLine();
                sb.AppendLine(string.Format("== Bastion Ward at ({0:0},{1:0}), bubble {2:0} m, owner {3}, {4}", bp.x, bp.z, radius, b.GetString("creatorName", ""), b.GetBool("enabled", false) ? "on" : "OFF"));
                sb.AppendLine(string.Format("  pieces inside the bubble: {0} ({1} damaged); within 40 m outside it: {2} ({3} damaged)", inside, insideHurt, near, nearHurt));
                foreach (var hline in hurtIn)
                {
                    sb.AppendLine(hline);
                }
            }
            // And every damaged piece within 80 m of a Bastion Ward, with the nearest one and
            // whether the piece is inside its bubble.
            var dmg = new StringBuilder("id,prefab,x,z,hp,max,nearestBastion,distance,inside\n");
            foreach (var z in all)
            {
                var pr = ZNetScene.instance.GetPrefab(z.GetPrefab());
                var wn = pr ? pr.GetComponent<WearNTear>() : null;
                if (!wn || !pr.GetComponent<Piece>())
                {
                    continue;
                }
                var hp = z.GetFloat(healthHash, wn.m_health);
                if (hp >= wn.m_health - 0.5f)
                {
                    continue;
                }
                // Finds the nearest Bastion Ward separately for each damaged piece. A world with
                // none skips every row, leaving only the header.
                var bw = wards.Where(w => w.GetPrefab() == bastionHash).OrderBy(w => Utils.DistanceXZ(w.GetPosition(), z.GetPosition())).FirstOrDefault();
                if (bw == null)
                {
                    continue;
                }
                var dist = Utils.DistanceXZ(bw.GetPosition(), z.GetPosition());
                // This cut-off is a fixed 80 m, unlike the bubble-plus-40 m reach of the summary
                // above.
                if (dist > 80f)
                {
                    continue;
                }
                // The ward position is written as x/z in one field, so the commas still separate
                // exactly nine columns.
                dmg.Append(string.Format("{0},{1},{2:0.0},{3:0.0},{4:0},{5:0},{6:0}/{7:0},{8:0},{9}\n", z.m_uid, pr.name, z.GetPosition().x, z.GetPosition().z, hp, wn.m_health, bw.GetPosition().x, bw.GetPosition().z, dist, dist < radius ? "yes" : "no"));
            }
            // damaged.csv is written before the optional section and before census.txt, replacing
            // any earlier file.
            File.WriteAllText(Path.Combine(ServerWatch.DataDir, "damaged.csv"), dmg.ToString());
            if (CensusAround != null && !string.IsNullOrWhiteSpace(CensusAround.Value))
            {
                var xy = CensusAround.Value.Split(',');
                // The value must have exactly two comma-separated parts, parsed with the current
                // culture's number format. Anything else silently leaves this section out.
                if (xy.Length == 2 && float.TryParse(xy[0], out var ax) && float.TryParse(xy[1], out var az))
                {
                    var at = new Vector3(ax, 0f, az);
                    sb.AppendLine();
                    sb.AppendLine(string.Format("== Everything within 40 m of ({0:0},{1:0})", ax, az));
                    // Distance ignores height, though height is printed. The results are ordered
                    // nearest first.
                    foreach (var z in all.Where(z => Utils.DistanceXZ(z.GetPosition(), at) < 40f).OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)))
                    {
                        var p = z.GetPosition();
                        sb.AppendLine(string.Format("  {0,5:0.0} m  {1}  at ({2:0.0}, {3:0.0}, {4:0.0})", Utils.DistanceXZ(p, at), Name(z.GetPrefab()), p.x, p.y, p.z));
                    }
                }
            }
            var path = Path.Combine(ServerWatch.DataDir, "census.txt");
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("Census written to " + path);
        }
    }
}
