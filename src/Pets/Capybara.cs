using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Bellero.Warden;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.Pets;

/// <summary>
/// The Capybara: a boar cloned with a new mesh and joined to us.
///  - wild packs lope through the Plains, easygoing; tossed Barley wins them over
///  - tamed, they follow and can be saddled and ridden
///  - nobody rides the wild ones or marches off with them; tame one with Barley first
/// </summary>
internal static class Capybara
{
    public const string Prefab = "BH_Capybara";
    public const string DisplayName = "Capybara";

    // config, [Capybara] section (everything but the Dev debug switch)
    public static ConfigEntry<float> Scale, SpawnChance, BarleyInterest, BarleyTame, FriendlyChance, FriendlyTame,
        DamageFactor, CalmDown;
    public static ConfigEntry<int> Health, MinGroup, MaxGroup, MaxSpawned;
    public static ConfigEntry<bool> Debug, Enabled;
    public static ConfigEntry<string> SaddleRecipe, RiderOffset, Attacks;

    private static int PrefabHash => Prefab.GetStableHashCode();

    // the seat a tame capybara puts its rider at, in its own frame: up on the back,
    // stepped back a touch - moved by the RiderOffset knob (right,up,forward in metres)
    private static readonly Vector3 Seat = new(0f, 0.9f, -0.1f);

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind(DisplayName, "Enabled", true, new ConfigDescription(
            "Wild capybaras spawn in the Plains. Off = no wild ones (any that appear go at once); " +
            "tamed ones stay. Set on the server: it is sent to every player.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Scale = cfg.Bind(DisplayName, "BoarScale", 2.5f,
            "Size compared with a boar (the capybara model is fitted to the boar).");
        Health = cfg.Bind(DisplayName, "Health", 600, "Health of a capybara (a Lox has 1000).");
        DamageFactor = cfg.Bind(DisplayName, "BoarDamage", 5f,
            "Their attacks compared with a boar's (a boar's tusk is about 10).");
        SpawnChance = cfg.Bind(DisplayName, "SpawnChance", 15f,
            "Chance (percent) each spawn check in the Plains places a pack.");
        MinGroup = cfg.Bind(DisplayName, "PackMin", 4, "Smallest pack.");
        MaxGroup = cfg.Bind(DisplayName, "PackMax", 6, "Largest pack.");
        MaxSpawned = cfg.Bind(DisplayName, "MaxNearby", 6,
            "No new pack spawns while this many capybaras are already around.");
        BarleyInterest = cfg.Bind(DisplayName, "BarleyInterest", 10f,
            "Chance (percent) a capybara that ate tossed Barley gets interested in you.");
        BarleyTame = cfg.Bind(DisplayName, "InterestedTame", 20f,
            "Chance (percent) hand-feeding an interested one tames it (two tries).");
        CalmDown = cfg.Bind(DisplayName, "CalmDownSeconds", 20f,
            "An angry pack calms down after you have stayed away this long without hitting them.");
        FriendlyChance = cfg.Bind(DisplayName, "FriendlyChance", 5f,
            "Chance (percent) each capybara is friendly when you approach.");
        Debug = cfg.Bind("Dev", "CapybaraDebug", false,
            "Log what each capybara makes of Barley on the ground (for tuning).");
        FriendlyTame = cfg.Bind(DisplayName, "FriendlyTame", 40f,
            "Chance (percent) hand-feeding a friendly one tames it (two tries).");
        SaddleRecipe = cfg.Bind(DisplayName, "SaddleRecipe", "LeatherScraps:10,DeerHide:4,LinenThread:10,BronzeNails:10",
            "What the Capybara Saddle costs at a workbench (item:amount, comma separated). Needs a restart.");
        RiderOffset = cfg.Bind(DisplayName, "RiderOffset", "0,0,0",
            "Where the rider sits, moved from the saddle's seat: right,up,forward in metres " +
            "(e.g. 0,-0.1,0.05). Needs a restart.");
        Attacks = cfg.Bind(DisplayName, "Attacks", "Bite",
            "Which of the boar's attack animations a capybara uses (parts of their names: Bite, Fangs 1, " +
            "Fangs 2, Fangs Front, comma separated). The tusk ones rear up.");
    }

    // ---------------------------------------------------------------- the saddle

    public const string SaddleItem = "BH_CapybaraSaddle";

    private static ItemDrop AddSaddleItem()
    {
        // The recipe string is read once, here, so a change needs a restart; a pair with no colon
        // or a non-numeric amount is dropped without a warning.
        CustomItem saddle = new(SaddleItem, "SaddleLox", new ItemConfig
        {
            Name = "Capybara Saddle",
            Description = "A saddle with bags and a bedroll, cut for a capybara's broad back. " +
                          "Put it on a tame capybara and ride.",
            CraftingStation = "piece_workbench",
            Requirements = SaddleRecipe.Value.Split(',')
                .Select(p => p.Split(':'))
                .Where(p => p.Length == 2 && int.TryParse(p[1].Trim(), out _))
                .Select(p => new RequirementConfig(p[0].Trim(), int.Parse(p[1].Trim()), 0, true))
                .ToArray()
        });
        Sprite icon = WardenModels.LoadIcon("icon_capybara_saddle");
        // Without the icon the saddle keeps the Lox saddle's icons.
        if (icon) saddle.ItemDrop.m_itemData.m_shared.m_icons = new Sprite[] { icon };
        ItemManager.Instance.AddItem(saddle);
        return saddle.ItemDrop;
    }

    /// <summary>
    /// Hang the saddle on the cloned capybara: the Lox's saddle is lifted off its own model,
    /// seated on the back, and given an attach point your legs sit on.
    /// </summary>
    private static void AddSaddle(GameObject go, Tameable tame, ItemDrop saddleItem)
    {
        GameObject loxPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Lox");
        Sadle loxSadle = loxPrefab ? loxPrefab.GetComponentInChildren<Sadle>(true) : null;
        Tameable loxTame = loxPrefab ? loxPrefab.GetComponent<Tameable>() : null;
        Transform spine = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Spine1");
        if (!loxSadle || !tame || !spine || !saddleItem)
        {
            Plugin.Log.LogWarning("Capybara: saddle parts not found - not rideable.");
            return;
        }

        Transform root = go.transform;
        // The copy starts under the creature's root so Seat applies in its frame, then moves under
        // Spine1 with its world pose kept, so it goes with the body as the animation bends it.
        GameObject copy = UnityEngine.Object.Instantiate(loxSadle.gameObject, root, false);
        copy.name = "Saddle";
        copy.transform.localPosition = Seat;
        copy.transform.localRotation = Quaternion.identity;
        Vector3 loxScale = loxSadle.transform.lossyScale, boarScale = root.lossyScale;
        // The Lox saddle's world size is divided by the clone's scale so the root's scale doesn't
        // grow it again; with a Lox scale of 1 on each axis and BoarScale 2.5 it comes to 0.4 ×
        // 0.7 = 0.28 per axis.
        copy.transform.localScale = new Vector3(loxScale.x / boarScale.x, loxScale.y / boarScale.y, loxScale.z / boarScale.z) * 0.7f;
        // Every renderer is switched off, so the copy is never drawn; it holds the Sadle component
        // and the rider's seat.
        foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        copy.transform.SetParent(spine, true);

        // the RiderOffset knob moves where the rider sits, in metres
        float[] offset = RiderOffset.Value.Split(',')
            .Select(s => float.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 0f).ToArray();
        // Anything but exactly three numbers leaves the rider where Seat puts them, and a number
        // that won't parse counts as 0.
        Vector3 move = offset.Length == 3 ? new Vector3(offset[0], offset[1], offset[2]) : Vector3.zero;
        Transform attach = new GameObject("attachpoint").transform;
        attach.SetParent(root, false);
        // The offset is in metres but the attach point sits under the scaled root, so each part is
        // divided by that scale; 0.05 forward at a scale of 2.5 becomes 0.02 locally.
        attach.localPosition = Seat + new Vector3(move.x / boarScale.x, move.y / boarScale.y, move.z / boarScale.z);
        attach.localRotation = Quaternion.identity;
        // The rider's seat also follows Spine1, keeping its world position.
        attach.SetParent(spine, true);

        Sadle sadle = copy.GetComponent<Sadle>();
        sadle.m_attachPoint = attach;
        sadle.m_hoverText = DisplayName + " Saddle";
        tame.m_saddle = sadle;
        tame.m_saddleItem = saddleItem;
        tame.m_dropSaddleOnDeath = true;
        if (loxTame) tame.m_dropSaddleOffset = loxTame.m_dropSaddleOffset;
        // It is off in the prefab, so every spawned clone starts with no saddle.
        copy.SetActive(false);   // shown once a saddle is put on
    }

    // ---------------------------------------------------------------- the prefab

    public static void AddPrefab()
    {
        GameObject go = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Boar");
        if (!go)
        {
            Plugin.Log.LogWarning("Capybara: could not clone the boar.");
            return;
        }

        Character character = go.GetComponent<Character>();
        if (character)
        {
            character.m_name = DisplayName;
            character.m_health = Health.Value;
        }

        // no breeding, ever: long-lived pets, their own spawns only
        foreach (Procreation p in go.GetComponents<Procreation>())
            UnityEngine.Object.DestroyImmediate(p);

        // tamed, it takes commands
        Tameable tame = go.GetComponent<Tameable>();
        if (tame)
        {
            tame.m_commandable = true;
            // 1e9 seconds of feeding time is never reached in play, so taming only happens through
            // the Barley rolls in CapybaraMood and the HandFeed patch.
            tame.m_tamingTime = 1e9f;  // a wild one never tames to you on its own
        }

        // wild, it reacts to a hit as a pack, in the Retaliate patch below
        MonsterAI monster = go.GetComponent<MonsterAI>();
        if (monster)
        {
            monster.m_fleeIfLowHealth = 0;
            monster.m_fleeIfNotAlerted = false;   // no fleeing
            // munching Barley from the ground is its thing
            ItemDrop barley = PrefabManager.Cache.GetPrefab<GameObject>("Barley")?.GetComponent<ItemDrop>();
            // The list holds only Barley when it is found, and is empty otherwise, so nothing else
            // on the ground draws a tame one.
            monster.m_consumeItems = barley ? new List<ItemDrop> { barley } : new List<ItemDrop>();
        }

        // it drops what a Lox drops
        CharacterDrop drops = go.GetComponent<CharacterDrop>();
        CharacterDrop loxDrops = PrefabManager.Cache.GetPrefab<GameObject>("Lox")?.GetComponent<CharacterDrop>();
        if (drops && loxDrops)
            drops.m_drops = loxDrops.m_drops.Select(d => new CharacterDrop.Drop
            {
                m_prefab = d.m_prefab, m_amountMin = d.m_amountMin, m_amountMax = d.m_amountMax,
                m_chance = d.m_chance, m_onePerPlayer = d.m_onePerPlayer,
                m_levelMultiplier = d.m_levelMultiplier, m_dontScale = d.m_dontScale
            }).ToList();

        // tune it before Awake reads character.m_name and the rest
        go.transform.localScale = Vector3.one * Scale.Value;
        // its own mood and pack behaviour
        go.AddComponent<CapybaraMood>();
        // AddSaddle divides by the root's lossyScale, so it must run after the scale above is set.
        AddSaddle(go, tame, AddSaddleItem());

        // packs in the Plains, by day, above the waterline
        CreatureConfig config = new()
        {
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    Name = "BH_CapybaraPack",
                    Biome = Heightmap.Biome.Plains,
                    SpawnChance = SpawnChance.Value,
                    SpawnInterval = 600f,
                    MaxSpawned = MaxSpawned.Value,
                    MinGroupSize = MinGroup.Value, MaxGroupSize = MaxGroup.Value,
                    GroupRadius = 8f,
                    SpawnAtDay = true, SpawnAtNight = false,
                    MinAltitude = 1f
                }
            }
        };
        CreatureManager.Instance.AddCreature(new CustomCreature(go, false, config));
        Plugin.Log.LogInfo("Capybara: creature ready");
    }

    // ---------------------------------------------------------------- the brain

    // a capybara, told by its object's name
    internal static bool IsCapybara(Component c) =>
        c && c.gameObject.name.StartsWith(Prefab) && !c.gameObject.name.StartsWith(Prefab + "_");

    /// this one's pack mates nearby, for spooking as a unit
    internal static IEnumerable<CapybaraMood> PackOf(CapybaraMood me) =>
        Character.GetAllCharacters()
            .Where(IsCapybara)
            .Select(c => c.GetComponent<CapybaraMood>())
            .Where(m => m && m.Pack != 0 && m.Pack == me.Pack &&
                        Vector3.Distance(m.transform.position, me.transform.position) < PackRadius);

    /// <summary>
    /// UnityEngine.Random.value lies in [0,1], so 0 never passes, 100 nearly always does, and 12
    /// passes about one roll in eight.
    /// </summary>
    internal static bool Roll(float percent) => UnityEngine.Random.value * 100f < percent;

    /// how far apart pack mates may be and still count as one pack
    private const float PackRadius = 60f;

    // the capybara's own mood takes over the AI tick when it wants to
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class Brain
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // The patch runs for every MonsterAI in the game, so anything that isn't a capybara
            // goes straight to the original tick.
            if (!IsCapybara(__instance)) return true;
            CapybaraMood mood = __instance.GetComponent<CapybaraMood>();
            // When TakeOver returns true, the boar's tick is skipped for this frame and reported
            // as handled.
            if (!mood || !mood.TakeOver(__instance, dt)) return true;
            __result = true;
            return false;
        }
    }

    // wild ones don't go for food on the ground the boar's way - only tamed ones do
    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    private static class NoFreeLunch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // Tamed capybaras keep the boar's own search for dropped food; wild ones get a false
            // result and the original is skipped.
            if (!IsCapybara(__instance) || __instance.GetComponent<Character>().IsTamed()) return true;
            __result = false;
            return false;
        }
    }

    // a capybara only takes revenge by calling the whole pack down on its attacker
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    private static class Retaliate
    {
        private static void Postfix(MonsterAI __instance, Character attacker)
        {
            // A hit from another capybara never sets the pack on it, and a hit with no attacker
            // sets off nothing.
            if (!IsCapybara(__instance) || !attacker || IsCapybara(attacker)) return;
            if (__instance.GetComponent<Character>().IsTamed()) return;
            __instance.GetComponent<CapybaraMood>()?.PackAngry(attacker);
        }
    }

    // a capybara's hits are the boar's, scaled by BoarDamage
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class ScaledBite
    {
        private static void Prefix(HitData hit)
        {
            // The hit is scaled before RPC_Damage applies it, and only when the attacker's ZDO
            // prefab hash is the capybara's, so a DamageFactor of 5 turns a bite of 10 into 50.
            if (hit == null || hit.m_attacker.IsNone()) return;
            // who by: the attacker's prefab
            ZDO zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
            if (zdo != null && zdo.GetPrefab() == PrefabHash) hit.m_damage.Modify(DamageFactor.Value);
        }
    }

    // hand feeding a wild capybara: barley is met here before Tameable.UseItem -
    // taken if its mood allows, otherwise refused
    [HarmonyPatch(typeof(Tameable), "UseItem")]
    private static class HandFeed
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only wild capybaras and players are met here; tame ones, and anyone who isn't a
            // player, go to the boar's own UseItem.
            if (!IsCapybara(__instance) || __instance.GetComponent<Character>().IsTamed() ||
                user is not Player player) return true;
            if (item?.m_dropPrefab?.name != "Barley") return true;   // only barley makes one stop and eat
            CapybaraMood m = __instance.GetComponent<CapybaraMood>();
            if (m && m.TryHandFeed(player, item)) { __result = true; return false; }
            // refused: toss it instead
            player.Message(MessageHud.MessageType.Center,
                "The capybara won't take food from your hand. Toss some barley and step back.");
            // The refusal still reports the use as handled, so the original UseItem never takes
            // the item.
            __result = true;
            return false;
        }
    }

    // the rare haughty reply to a hand from a tame one
    [HarmonyPatch(typeof(Tameable), "Interact")]
    private static class Sass
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, ref bool __result)
        {
            // A hold-interaction always passes through; a plain tap on a tame one is taken over
            // about one time in eight.
            if (hold || !IsCapybara(__instance) || !__instance.GetComponent<Character>().IsTamed() ||
                !Roll(12f))
                return true;
            if (user is not null) user.Message(MessageHud.MessageType.Center, Lines.Pick(Lines.Ignore));
            __instance.GetComponent<CapybaraMood>()?.Say(Lines.Pick(Lines.Huff));
            __result = true;
            return false;
        }
    }
}
