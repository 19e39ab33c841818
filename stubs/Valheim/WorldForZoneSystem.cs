// Stand-in for the game's world making: locations laid out over the world once, and each zone near a player made
// (its vegetation and its location) the first time someone comes near; camera shakes from blasts and slams.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZoneSystem
{
    public int m_activeArea = 2;       // zones around each player that exist
    public const float c_WorldRadius = 10000f;
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private bool m_locationsGenerated;

    public partial class ZoneLocation
    {
        public Heightmap.Biome m_biome;
        public int m_quantity = 1;
        public bool m_centerFirst;      // the first one lies in the world's centre zone
    }

    public List<Vector2s> GetGeneratedZones() => m_generatedZones.ToList();

    // The server lays the locations out once, then makes every zone that comes within reach of a player.
    private void Update()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || !ZNetScene.instance) return;
        if (!m_locationsGenerated) GenerateLocations();
        List<Vector3> near = ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList();
        if (Player.m_localPlayer) near.Add(Player.m_localPlayer.transform.position);
        foreach (Vector3 p in near)
        {
            Vector2s c = GetZone(p);
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
                {
                    var zone = new Vector2s(c.x + dx, c.y + dy);
                    if (!m_generatedZones.Add(zone)) continue;
                    PlaceVegetation(zone, null);
                    if (m_locationInstances.TryGetValue(zone, out LocationInstance li) && !li.m_placed) PlaceLocation(zone);
                }
        }
    }

    // Each location m_quantity times in zones of its biome, one location a zone, picked by the world's seed.
    private void GenerateLocations()
    {
        m_locationsGenerated = true;
        var rng = new System.Random(WorldGenerator.instance?.Seed ?? 0);
        foreach (ZoneLocation loc in m_locations)
        {
            int placed = loc.m_centerFirst && Add(loc, new Vector2s(0, 0)) ? 1 : 0;
            for (int tries = 0; placed < loc.m_quantity && tries < 100000; tries++)
            {
                double a = rng.NextDouble() * 2.0 * Math.PI, d = Math.Sqrt(rng.NextDouble()) * c_WorldRadius;
                var p = new Vector3((float)(Math.Cos(a) * d), 0f, (float)(Math.Sin(a) * d));
                if ((WorldGenerator.instance.GetBiome(p) & loc.m_biome) != 0 && Add(loc, GetZone(p))) placed++;
            }
        }
    }

    private bool Add(ZoneLocation loc, Vector2s zone)
    {
        if (m_locationInstances.ContainsKey(zone)) return false;
        m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = GetZonePos(zone) };
        return true;
    }

    // The zone's vegetation of its biome (only the named prefabs when given), each kind at its seeded spots:
    // the same spots every time the zone is made or reset. Returns how many were placed.
    public int PlaceVegetation(Vector2s zone, ICollection<string> only)
    {
        Vector3 centre = GetZonePos(zone);
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(centre) : Heightmap.Biome.Meadows;
        int placed = 0;
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (!veg.m_prefab || (veg.m_biome & biome) == 0 || (only != null && !only.Contains(veg.m_prefab.name))) continue;
            var rng = new System.Random((WorldGenerator.instance?.Seed ?? 0) ^ zone.GetHashCode() * 31 ^ veg.m_prefab.name.GetStableHashCode());
            for (int n = rng.Next(veg.m_min, veg.m_max + 1); n > 0; n--, placed++)
            {
                var at = centre + new Vector3((float)(rng.NextDouble() - 0.5) * c_ZoneSize, 0f, (float)(rng.NextDouble() - 0.5) * c_ZoneSize);
                Instantiate(veg.m_prefab, at, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
            }
        }
        return placed;
    }

    // Builds the zone's location in the world.
    public void PlaceLocation(Vector2s zone)
    {
        LocationInstance li = m_locationInstances[zone];
        li.m_location.m_prefab.Load();
        if (li.m_location.m_prefab.Asset) Instantiate(li.m_location.m_prefab.Asset, li.m_position, Quaternion.identity);
        li.m_placed = true;
        m_locationInstances[zone] = li;
    }
}

public partial class ZoneVegetation
{
    public Heightmap.Biome m_biome;
    public int m_min, m_max = 1;       // how many in each zone of its biome
}

public partial class WorldGenerator
{
    internal int Seed => (int)(m_turn * 1000003.0);
}

public partial class ZDOMan
{
    public List<ZDO> GetObjects() => m_objectsByID.Values.ToList();
}

// Shakes the camera of a player near it when it appears (blasts, slams, quakes).
public partial class CamShaker : MonoBehaviour
{
    public float m_strength = 1f, m_range = 30f;
    private void Start() { if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, m_range, m_strength, false); }
}

public partial class GameCamera
{
    public float GetShake() => m_shake;
}
