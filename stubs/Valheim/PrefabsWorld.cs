// Stand-in for the game's world prefabs: ores and the rocks holding them, trees with drifting leaves, the locations,
// a fire with its smoke, a stone fence whose collision model is not readable, and a slam that shakes the camera.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Biome = Heightmap.Biome;

public partial class VanillaPrefabs
{
    public readonly List<ZoneVegetation> Vegetation = new List<ZoneVegetation>();           // for ZoneSystem
    public readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

    private void MoreWorld()
    {
        Color ore = new Color(0.55f, 0.4f, 0.3f), stone = new Color(0.5f, 0.5f, 0.5f), leaf = new Color(0.3f, 0.55f, 0.2f);
        foreach (var (name, display) in new[] { ("CopperOre", "Copper ore"), ("TinOre", "Tin ore"), ("IronScrap", "Scrap iron"), ("SilverOre", "Silver ore"), ("Obsidian", "Obsidian") })
            if (!Get(name)) Item(name, display, ItemDrop.ItemData.ItemType.Material, 30, 10f, ore);

        Veg("rock1", Biome.Meadows | Biome.BlackForest, 0, 2, stone).AddComponent<MineRock>().m_dropItems = Drops("Stone");
        Veg("MineRock_Copper", Biome.BlackForest, 1, 1, ore).AddComponent<MineRock5>().m_dropItems = Drops("CopperOre", "Stone");
        Veg("MineRock_Tin", Biome.BlackForest, 1, 1, ore).AddComponent<MineRock>().m_dropItems = Drops("TinOre");
        Veg("mudpile", Biome.Swamp, 1, 1, ore).AddComponent<MineRock5>().m_dropItems = Drops("IronScrap");
        Veg("MineRock_Obsidian", Biome.Mountain, 1, 1, Color.black).AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Obsidian");
        GameObject fractured = Veg("silvervein_frac", 0, 0, 0, Color.white);
        fractured.AddComponent<MineRock5>().m_dropItems = Drops("SilverOre", "Stone");
        Veg("silvervein", Biome.Mountain, 1, 1, Color.white).AddComponent<Destructible>().m_spawnWhenDestroyed = fractured;

        // Drifting leaves: the beech's on a child of their own, the oak's on its crown model.
        GameObject beech = Veg("Beech1", Biome.Meadows, 1, 3, leaf);
        beech.AddComponent<TreeBase>();
        Transform leaves = Child(beech.transform, "leaves_falling", new Vector3(0f, 4f, 0f));
        leaves.gameObject.AddComponent<ParticleSystem>();
        leaves.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("leaf_particle", leaf);
        GameObject oak = Veg("Oak1", Biome.Meadows, 0, 1, leaf);
        oak.AddComponent<TreeBase>();
        oak.transform.Find("model").gameObject.AddComponent<ParticleSystem>();

        foreach (var (name, biome, quantity) in new[] { ("StartTemple", Biome.Meadows, 1), ("Crypt2", Biome.BlackForest, 40), ("Crypt3", Biome.BlackForest, 30),
            ("TrollCave02", Biome.BlackForest, 20), ("SunkenCrypt4", Biome.Swamp, 30), ("MountainCave02", Biome.Mountain, 20) })
        {
            GameObject loc = Prefab(name);
            loc.AddComponent<Location>();
            // Each location is a single solid 8x4x8 box. It has no interior and none of the game's
            // location contents.
            Model(loc.transform, "model", stone, new Vector3(8f, 4f, 8f));
            Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_name = name, m_prefab = new AssetReference(loc), m_biome = biome, m_quantity = quantity, m_centerFirst = name == "StartTemple" });
        }

        GameObject smoke = Effect("smoke", new Color(0.3f, 0.3f, 0.3f, 0.5f));
        smoke.AddComponent<Smoke>();
        GameObject fire = Build("fire_pit", "Campfire", Piece.PieceCategory.Misc, null, stone, new Vector3(1.5f, 0.3f, 1.5f), ("Stone", 5), ("Wood", 2));
        fire.GetComponent<Piece>().m_comfort = 1;
        fire.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Fire;
        Child(fire.transform, "SmokeSpawner", new Vector3(0f, 1f, 0f)).gameObject.AddComponent<SmokeSpawner>().m_smokePrefab = smoke;

        GameObject fence = Build("stone_fence", "Stone fence", Piece.PieceCategory.Misc, m_workbench, stone, new Vector3(2f, 1f, 0.2f), ("Stone", 4));
        Child(fence.transform, "collider").gameObject.AddComponent<MeshCollider>().sharedMesh = FenceMesh();

        Effect("fx_groundslam", new Color(0.5f, 0.4f, 0.3f)).AddComponent<CamShaker>();
    }

    // A prefab with a model, growing in the zones of its biomes (none: not vegetation), min to max a zone.
    private GameObject Veg(string name, Biome biome, int min, int max, Color color)
    {
        GameObject go = Prefab(name);
        Model(go.transform, "model", color, new Vector3(1.5f, 1.5f, 1.5f));
        if (biome != 0) Vegetation.Add(new ZoneVegetation { m_name = name, m_prefab = go, m_biome = biome, m_min = min, m_max = max });
        return go;
    }

    /// <summary>
    /// Every drop here is 1 to 3 of each listed item at equal weight. The game's objects use their
    /// own drop tables.
    /// </summary>
    private DropTable Drops(params string[] items) => new DropTable
    {
        m_drops = items.Select(i => new DropTable.DropData { m_item = Get(i), m_stackMin = 1, m_stackMax = 3, m_weight = 1f }).ToList()
    };

    // Two posts (sub-mesh 0) and a rail (sub-mesh 1), sent to the graphics card and no longer readable, as shipped.
    private static Mesh FenceMesh()
    {
        var v = new List<Vector3>();
        var boxes = new List<int[]>();
        foreach (var (c, s) in new[] { (new Vector3(-0.9f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.2f)), (new Vector3(0.9f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.2f)),
            (new Vector3(0f, 0.6f, 0f), new Vector3(2f, 0.3f, 0.1f)) })
        {
            int b = v.Count;
            for (int i = 0; i < 8; i++) v.Add(c + Vector3.Scale(s, new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f)));
            boxes.Add(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }.Select(i => i + b).ToArray());
        }
        var mesh = new Mesh { name = "stone_fence_collision", vertices = v.ToArray() };
        mesh.SetTriangles(boxes[0].Concat(boxes[1]).ToArray(), 0);
        mesh.SetTriangles(boxes[2], 1);
        mesh.RecalculateBounds();
        mesh.UploadMeshData(true);
        return mesh;
    }
}
