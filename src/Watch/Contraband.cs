using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Bellero.Watch;

// Gear a world has no business owning yet. Each boss unlocks a set of materials; an item crafted from a
// material is gated behind the latest boss among its ingredients. Whether a boss is beaten is read from
// the world's global keys, so the check needs nothing from the player.
internal static class Contraband
{
    // In progression order. The flag is the global key set when the boss dies.
    public static readonly (string Flag, string Boss)[] Bosses =
    {
        ("defeated_eikthyr", "Eikthyr"), ("defeated_gdking", "The Elder"), ("defeated_bonemass", "Bonemass"),
        ("defeated_dragon", "Moder"), ("defeated_goblinking", "Yagluth"), ("defeated_queen", "The Queen"),
        ("defeated_fader", "Fader"),
    };

    /// <summary>
    /// These materials are written to the file the first time, and are also used when the file
    /// cannot be read.
    /// </summary>
    private static readonly Dictionary<string, string[]> Defaults = new()
    {
        ["defeated_eikthyr"] = new[] { "HardAntler" },
        ["defeated_gdking"] = new[] { "Iron", "IronScrap", "IronOre", "CryptKey" },
        ["defeated_bonemass"] = new[] { "Silver", "SilverOre", "Wishbone" },
        ["defeated_dragon"] = new[] { "DragonTear", "BlackMetal", "LinenThread" },
        ["defeated_goblinking"] = new[] { "YagluthDrop", "Wisp", "Eitr", "BlackCore" },
        ["defeated_queen"] = new[] { "QueenDrop", "FlametalNew", "FlametalOreNew", "Flametal", "FlametalOre" },
        ["defeated_fader"] = new[] { "FaderDrop" },
    };

    private static Dictionary<string, int> _tier;

    private static string FilePath => Path.Combine(ServerWatch.DataDir, "contraband.json");

    private static Dictionary<string, string[]> LoadTable()
    {
        // Written out the first time so the defaults are something an admin can actually edit.
        if (!File.Exists(FilePath))
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Defaults, Formatting.Indented));
        try { return JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(FilePath)) ?? Defaults; }
        catch { return Defaults; }
    }

    private static void Build()
    {
        _tier = new Dictionary<string, int>();
        var materialsByFlag = LoadTable();
        // A material listed under more than one boss keeps the later one in progression order.
        for (var i = 0; i < Bosses.Length; i++)
            if (materialsByFlag.TryGetValue(Bosses[i].Flag, out var materials))
                foreach (var m in materials) _tier[m] = i;

        var recipes = ObjectDB.instance
            ? ObjectDB.instance.m_recipes.Where(r => r && r.m_item).ToList()
            : new List<Recipe>();

        var changed = true;
        // Each pass passes gating on by one more crafting step. The tier of an item only ever
        // rises, so the passes settle. Twenty passes is the limit for very long crafting chains.
        // For example, iron at tier 1 makes an iron item tier 1, and anything crafted from that
        // item becomes tier 1 as well.
        for (var pass = 0; changed && pass < 20; pass++)
        {
            changed = false;
            foreach (var recipe in recipes)
            {
                var cost = -1;
                foreach (var req in recipe.m_resources ?? new Piece.Requirement[0])
                    if (req?.m_resItem && _tier.TryGetValue(req.m_resItem.gameObject.name, out var t) && t > cost) cost = t;
                if (cost < 0) continue;
                var name = recipe.m_item.gameObject.name;
                if (!_tier.TryGetValue(name, out var have) || cost > have) { _tier[name] = cost; changed = true; }
            }
        }
        Plugin.Log.LogInfo($"Contraband table: {_tier.Count} gated items.");
    }

    public static string BossNeeded(string item)
    {
        // The table is built on first use, and built again after Reset. It needs the ObjectDB to
        // be loaded so recipes can be read.
        if (_tier == null) Build();
        if (!_tier.TryGetValue(item, out var tier)) return null;
        var zs = ZoneSystem.instance;
        // With no zone system, no boss counts as beaten, so every gated item is reported.
        if (zs != null && zs.GetGlobalKey(Bosses[tier].Flag)) return null;
        return Bosses[tier].Boss;
    }

    public static void Reset() { _tier = null; }

    // Logs which bosses are beaten and which items are contraband right now, grouped by the boss they wait on.
    public static void LogSummary()
    {
        if (_tier == null) Build();
        var contrabandNow = _tier.Keys.Select(i => (Item: i, Boss: BossNeeded(i))).Where(x => x.Boss != null).ToList();
        var beaten = Bosses.Where(b => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(b.Flag)).Select(b => b.Boss).ToList();
        Plugin.Log.LogInfo($"Contraband: bosses beaten: {string.Join(", ", beaten)}. {contrabandNow.Count} items are contraband right now.");
        foreach (var g in contrabandNow.GroupBy(x => x.Boss))
            Plugin.Log.LogInfo($"  waits on {g.Key} ({g.Count()}): {string.Join(", ", g.Select(x => x.Item).OrderBy(x => x).Take(25))}" +
                (g.Count() > 25 ? ", ..." : ""));
    }
}
