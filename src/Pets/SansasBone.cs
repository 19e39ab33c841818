using System;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using Bellero.Warden;
using UI = UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bellero.Pets;

// Sansa's Bone: give it a shake and Sansa Bean comes running for a minute. A workbench
// item (BoneFragments + leather scraps + coins); its cooldown shows in the bone's own
// durability bar.
internal static class SansasBone
{
    public const string ItemName = "BH_SansasBone";
    public const string Prefab = "BH_SansaBone";
    /// <summary>
    /// Hash of Prefab; damage hits are matched on this hash.
    /// </summary>
    private static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(Prefab);
    /// <summary>
    /// Both keys store game time in seconds from ZNet; the ready time is written as an
    /// invariant-culture string.
    /// </summary>
    private const string ReadyKey = "bh_bone_ready";   // player customData: Now, once Sansa may come again
    private const string ExpireKey = "bh_expire";      // her ZDO: Now, when she goes away

    public static ConfigEntry<string> Recipe, BiteByBosses, BiomeBosses;
    public static ConfigEntry<float> Seconds, CooldownMinutes, DistractionBite;

    public static void Bind(ConfigFile cfg)
    {
        Recipe = cfg.Bind("Sansas Bone", "Recipe", "BoneFragments:10,LeatherScraps:4,Coins:25",
            "What the bone costs at a workbench (item:amount, comma separated). Needs a restart.");
        Seconds = cfg.Bind("Sansas Bone", "Seconds", 60f, "How long Sansa stays to fight.");
        CooldownMinutes = cfg.Bind("Sansas Bone", "CooldownMinutes", 20f, "How long before the bone can call her again.");
        BiteByBosses = cfg.Bind("Sansas Bone", "BiteByBosses", "0.5,0.75,1,1.5,2,2.75,3.5,4.5",
            "Her bite as a multiple of a normal wolf's, by how many bosses the world has beaten (0 to 7). Only in biomes the world has opened (BiomeBosses).");
        BiomeBosses = cfg.Bind("Sansas Bone", "BiomeBosses",
            "BlackForest:defeated_eikthyr,Swamp:defeated_gdking,Ocean:defeated_gdking,Mountain:defeated_bonemass,Plains:defeated_dragon,Mistlands:defeated_goblinking,AshLands:defeated_queen,DeepNorth:defeated_fader",
            "Biome:boss key pairs: a biome is open to Sansa once that boss is beaten (Meadows and unlisted biomes are always open). Where the fight is decides.");
        DistractionBite = cfg.Bind("Sansas Bone", "DistractionBite", 0.1f,
            "Her bite in a biome the world hasn't opened yet, as a multiple of a normal wolf's: there she keeps monsters busy rather than killing them.");
    }

    public static void Add()
    {
        var item = new Jotunn.Entities.CustomItem(ItemName, "BoneFragments", new Jotunn.Configs.ItemConfig
        {
            Name = "Sansa's Bone",
            Description = "Give it a shake and Sansa Bean comes running to fight beside you for a minute. She needs a long nap after.",
            CraftingStation = "piece_workbench",
            Requirements = ParseRecipe(Recipe.Value)
        });
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        shared.m_maxStackSize = 1;
        shared.m_useDurability = true;      // durability = how soon she comes again
        shared.m_maxDurability = 100f;
        shared.m_canBeReparied = false;
        shared.m_destroyBroken = false;     // out of battery doesn't un-shake the bone
        shared.m_teleportable = true;
        var icon = WardenModels.LoadIcon("icon_bone");
        if (icon) shared.m_icons = new[] { icon };
        Jotunn.Managers.ItemManager.Instance.AddItem(item);

        // the creature: a cloned wolf, tame from the start, not commandable, no drops, no
        // breeding, not saved with the world, and a bit smaller
        var prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(Prefab, "Wolf");
        if (!prefab)
        {
            Plugin.Log.LogWarning("Sansa's Bone: could not clone the wolf.");
            return;
        }
        var ch = prefab.GetComponent<Character>();
        if (ch) ch.m_name = Sansa.DisplayName;
        foreach (var drop in prefab.GetComponents<CharacterDrop>()) Object.DestroyImmediate(drop);
        foreach (var breed in prefab.GetComponents<Procreation>()) Object.DestroyImmediate(breed);   // and she is not for it
        var tame = prefab.GetComponent<Tameable>();
        if (tame) { tame.m_startsTamed = true; tame.m_commandable = false; }
        var ai = prefab.GetComponent<BaseAI>();
        if (ai) ai.m_afraidOfFire = false;   // she sits in a campfire's light without a word
        var nv = prefab.GetComponent<ZNetView>();
        if (nv) nv.m_persistent = false;
        prefab.transform.localScale = Vector3.one * Sansa.Scale;
        // her lantern and barks, and the clock that sends her home
        prefab.AddComponent<SansaFX>();
        prefab.AddComponent<BoneSansa>();
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
    }

    /// <summary>
    /// Entries that are not "name:integer" are silently dropped; an entirely bad string yields an
    /// empty recipe.
    /// </summary>
    private static Jotunn.Configs.RequirementConfig[] ParseRecipe(string text) =>
        text.Split(',')
            .Select(p => p.Split(':'))
            .Where(p => p.Length == 2 && int.TryParse(p[1].Trim(), out _))
            .Select(p => new Jotunn.Configs.RequirementConfig(p[0].Trim(), int.Parse(p[1].Trim()), 0, true))
            .ToArray();

    /// <summary>
    /// Clones are named after the prefab with a suffix, hence the prefix match.
    /// </summary>
    private static bool IsBoneSansa(Component c) => c && c.gameObject.name.StartsWith(Prefab);

    /// <summary>
    /// 0 without a ZNet, which makes every cooldown look already over.
    /// </summary>
    private static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;

    private static void Use(Player p)
    {
        double ready = p.m_customData.TryGetValue(ReadyKey, out var s)
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        // A missing or unreadable ready time reads as 0, i.e. ready; so does one beyond a whole
        // cooldown from now, which was set by another world's clock.
        if (Now < ready && ready - Now <= CooldownMinutes.Value * 60f)
        {
            var left = TimeSpan.FromSeconds(ready - Now);
            p.Message(MessageHud.MessageType.Center,
                $"Sansa is napping. Try again in {(int)left.TotalMinutes}:{left.Seconds:00}.");
            return;
        }
        if (BossNear(p.transform.position))
        {
            p.Message(MessageHud.MessageType.Center, "Sansa won't come anywhere near a boss.");
            return;
        }
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Prefab) : null;
        if (!prefab) return;
        // She appears two metres behind the player and slightly above the ground.
        var pos = p.transform.position - p.transform.forward * 2f + Vector3.up * 0.3f;
        var go = Object.Instantiate(prefab, pos, p.transform.rotation);
        // The expiry is stored on her ZDO so whichever client owns her can send her away.
        go.GetComponent<ZNetView>()?.GetZDO()?.Set(ExpireKey, (float)(Now + Seconds.Value));
        go.GetComponent<Character>()?.SetTamed(true);
        go.GetComponent<MonsterAI>()?.SetFollowTarget(p.gameObject);
        go.GetComponent<SansaFX>()?.HappyBark();
        // The cooldown starts now; 20 minutes gives Now + 1200.
        p.m_customData[ReadyKey] = (Now + CooldownMinutes.Value * 60f)
            .ToString(CultureInfo.InvariantCulture);
        p.Message(MessageHud.MessageType.Center, Opened(p.transform.position)
            ? "Sansa Bean comes running!"
            : "Sansa Bean comes running! She's out of her depth here: she'll keep them busy.");
    }

    // Sansa does not tangle with a boss: she won't come, and she leaves when one is near.
    private const float BossRange = 80f;
    private static bool BossNear(Vector3 point) =>
        Character.GetAllCharacters().Any(c => c && c.IsBoss() && !c.IsDead()
                                           && Vector3.Distance(c.transform.position, point) < BossRange);

    // the readiness bar: a full durability bar is "ready", an empty one is "her cooldown"
    private static float _nextTick;
    public static void Tick()
    {
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + 0.5f;
        var me = Player.m_localPlayer;
        if (!me || !ZNet.instance) return;
        var ready = me.m_customData.TryGetValue(ReadyKey, out var s)
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        float cooldown = CooldownMinutes.Value * 60f;
        // A full bar means ready; e.g. 300 s left of a 1200 s cooldown gives 0.75, i.e. 75
        // durability. A cooldown of zero or less, or a ready time from another world's clock
        // (beyond a whole cooldown), always shows full.
        float frac = ready <= Now || ready - Now > cooldown ? 1f : Mathf.Clamp01(1f - (float)(ready - Now) / cooldown);
        foreach (var item in me.GetInventory().GetAllItems())
            if (item.m_dropPrefab && item.m_dropPrefab.name == ItemName)
                item.m_durability = frac * item.m_shared.m_maxDurability;
    }

    // the bosses counted for her bite (BiteByBosses)
    private static readonly string[] BossKeys =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader",
    };

    // the fine print behind "BiomeBosses": biome names are Heightmap.Biome values
    private static string KeyFor(Heightmap.Biome biome)
    {
        foreach (var pair in BiomeBosses.Value.Split(','))
        {
            var parts = pair.Split(':');
            // Biome names compare case-insensitively; the first matching pair wins.
            if (parts.Length == 2 && string.Equals(parts[0].Trim(), biome.ToString(), StringComparison.OrdinalIgnoreCase))
                return parts[1].Trim();
        }
        return null;
    }

    private static bool Opened(Vector3 at)
    {
        if (WorldGenerator.instance == null || !ZoneSystem.instance) return true;   // truth unknown: bite wins
        var key = KeyFor(WorldGenerator.instance.GetBiome(at));
        return key == null || ZoneSystem.instance.GetGlobalKey(key);                // unlisted biomes are open
    }

    private static float BiteAt(Vector3 at) => Opened(at) ? BiteFactor() : DistractionBite.Value;

    private static float BiteFactor()
    {
        // The count indexes BiteByBosses, clamped to the list's last entry; an unparsable entry
        // gives 1.
        int beaten = ZoneSystem.instance ? BossKeys.Count(k => ZoneSystem.instance.GetGlobalKey(k)) : 0;
        var bites = BiteByBosses.Value.Split(',');
        return float.TryParse(bites[Mathf.Clamp(beaten, 0, bites.Length - 1)].Trim(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out float bite) ? bite : 1f;
    }

    // using the bone calls her instead of consuming it
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    private static class UseTheBone
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Only this item is intercepted; every other item runs the normal UseItem.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != ItemName) return true;
            // A non-local or non-player user still has the use blocked but calls nothing.
            if (__instance is Player p && p == Player.m_localPlayer) Use(p);
            return false;   // the bone is consumed by having been shaken, not by use
        }
    }

    // she takes no damage, and her hits are scaled by where the fight is and the world's progress
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class HerBiteAndHerHide
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Skipping the original means she never takes damage at all.
            if (IsBoneSansa(__instance)) return false;
            if (hit == null || hit.m_attacker.IsNone()) return true;
            var zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
            // The attacker is matched by prefab hash, so every copy of her is scaled, on whichever
            // client processes the hit.
            if (zdo != null && zdo.GetPrefab() == PrefabHash)
                hit.m_damage.Modify(BiteAt(__instance.transform.position));
            return true;
        }
    }

    // sends her home, on the owner, once her time is up or a boss is near
    internal class BoneSansa : MonoBehaviour
    {
        private ZNetView _nview;
        private float _nextCheck;
        private void Awake() => _nview = GetComponent<ZNetView>();
        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;
            // Checked once a second, and only by the owner, so only one client destroys her.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            float expire = _nview.GetZDO().GetFloat(ExpireKey, 0f);
            bool boss = BossNear(transform.position);
            // With no expiry stored (0) she leaves at once.
            if (!boss && expire > 0 && Now < expire) return;
            if (boss) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "A boss! Sansa bolts for home.");
            GetComponent<SansaFX>()?.HappyBark();
            GetComponent<Tameable>()?.m_sootheEffect?.Create(transform.position, transform.rotation);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
