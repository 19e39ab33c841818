// Stand-in for the game's wild spawns: every few seconds each player's game tries the spawn lists in its own
// player's zone (biome, day or night, the land's height above the sea, the interval, how many are about, the
// chance) and places a group of each one that passes a little way off. The land stands 30 m above the sea, the
// Ocean 30 m under it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
    }

    // Every list of spawns the world knows; the modding library adds its creatures' here.
    public static readonly List<SpawnData> s_spawners = new List<SpawnData>();
    private readonly Dictionary<(Vector2s, string), double> m_lastSpawn = new Dictionary<(Vector2s, string), double>();
    private float m_nextCheck;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !ZNet.instance || WorldGenerator.instance == null || Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 4f;
        Vector3 me = player.transform.position;
        Vector2s zone = ZoneSystem.GetZone(me);
        float day = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f;
        bool isDay = day >= 0.25f && day <= 0.75f;
        double now = ZNet.instance.GetTimeSeconds();
        foreach (SpawnData s in s_spawners)
        {
            if (!s.m_enabled || !s.m_prefab || (isDay ? !s.m_spawnAtDay : !s.m_spawnAtNight)) continue;
            if (m_lastSpawn.TryGetValue((zone, s.m_name), out double last) && now - last < s.m_spawnInterval) continue;
            m_lastSpawn[(zone, s.m_name)] = now;
            int about = Character.GetAllCharacters().Count(c => c && Utils.GetPrefabName(c.gameObject) == s.m_prefab.name
                && Vector3.Distance(c.transform.position, me) < ZoneSystem.c_ZoneSize);
            if (about >= s.m_maxSpawned || Random.Range(0f, 100f) >= s.m_spawnChance) continue;
            Vector2 way = Random.insideUnitCircle.normalized * (s.m_spawnDistance + s.m_groupRadius);
            Vector3 at = me + new Vector3(way.x, 0f, way.y);
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
            if ((biome & s.m_biome) == 0 || (biome == Heightmap.Biome.Ocean ? -30f : 30f) < s.m_minAltitude) continue;
            for (int n = Random.Range(s.m_groupSizeMin, s.m_groupSizeMax + 1); n > 0; n--)
            {
                Vector2 off = Random.insideUnitCircle * s.m_groupRadius;
                Instantiate(s.m_prefab, at + new Vector3(off.x, 0f, off.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }
    }
}
