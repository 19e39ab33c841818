// Stand-in for the game's traders' words and the Bog Witch's camp: a swamp location with her, mossy stumps and the
// Greydwarf George sitting on the nearest one.
using UnityEngine;

public partial class VanillaPrefabs
{
    private void MoreTrade()
    {
        foreach (var (name, start, buy) in new[] { ("Haldor", "Have a look, friend.", "A fine choice!"), ("Hildir", "Take a look, darling.", "That suits you."),
            ("BogWitch", "Looking for something... special?", "Hehe. Use it wisely.") })
        {
            Trader t = Get(name).GetComponent<Trader>();
            t.m_randomStartTrade.Add(start);
            t.m_randomBuy.Add(buy);
        }

        Color moss = new Color(0.3f, 0.4f, 0.2f);
        GameObject camp = Prefab("BogWitch_Camp");
        camp.AddComponent<Location>();
        Object.Instantiate(Get("BogWitch"), camp.transform, false).name = "BogWitch";
        foreach (var (name, at) in new[] { ("BogWitch_Stump1", new Vector3(-5f, 0f, 3f)), ("BogWitch_Stump2", new Vector3(3f, 0f, 1f)) })
            Model(Child(camp.transform, name, at), "stump", moss, new Vector3(0.8f, 0.5f, 0.8f));
        Body(Child(camp.transform, "Menu_greydwarf_george", new Vector3(3f, 0.5f, 1f)).gameObject, BeastBones, moss, 1f);
        Locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = camp.name, m_name = camp.name, m_prefab = new AssetReference(camp), m_biome = Heightmap.Biome.Swamp, m_quantity = 1
        });
    }
}
