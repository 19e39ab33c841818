using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.Building;

// Spots in town where the game's own traders stand and sell, each on their
// own hours (Valheim has no such thing, so the mod reads the day clock).
// Each trader has a waystone, and building their spot with it calls them
// there. The Greydwarf is the odd one out - he sits on his own stump, like
// the one by the Bog Witch's hut, and trades his own junk.
internal static class TravelingTraders
{
    // The traders (and the Greydwarf), their waystone item and the spot
    // built with it.
    internal class Visitor
    {
        public string Key, Display, TraderPrefab, Spot, SpotBase, SpotTitle;
        public string Item, ItemBase, ItemTitle, ItemText;
        // The trader (by prefab name) whose shop lists this waystone.
        public string SoldBy;
        // What the spot tells the player about its visitor.
        public string Story;
        public int DefaultPrice;
        public ConfigEntry<string> Hours;
        public ConfigEntry<string> Arrive, Leave;
        public ConfigEntry<int> Price;
        public ConfigEntry<float> Height;
        // How far up from the spot the visitor stands by default.
        public float DefaultHeight;
        // Where the visitor's own line is spoken, up from their feet.
        public float TalkHeight = 2.6f;
        public string DefaultHours, DefaultArrive, DefaultLeave;
    }

    // The lines inside each config value are separated by '|'.
    internal static readonly Visitor[] All =
    [
        new()
        {
            Key = "Haldor", Display = "Haldor",
            TraderPrefab = "Haldor",
            SoldBy = "Haldor",
            Spot = "BH_Spot_Haldor",
            SpotBase = "rug_Bjorn", SpotTitle = "Haldor's Spot",
            Item = "BH_Invite_Haldor", ItemBase = "Thunderstone",
            ItemTitle = "Haldor's Waystone", DefaultPrice = 2500,
            ItemText = "A humming stone from Haldor's own pack. Build his spot in town with it and he'll make the trip.",
            Story = "A bear rug from Haldor's own camp, pipe ash still in the fur. " +
                    "A waystone hums under it, and when the hour comes the old dwarf " +
                    "follows the hum out of the forest, pack and all, to sell to whoever's waiting.",
            DefaultHours = "6-20",
            DefaultArrive = "Ah, a customer! Haldor has come a long way.|Business is good in your town, ja?|Fresh from the forest, with wares you will like.",
            DefaultLeave = "Haldor must go. The road calls.|Bah, my pack is heavy with your gold. Off I go!|Until tomorrow, friend.",
        },
        new()
        {
            Key = "Hildir", Display = "Hildir",
            TraderPrefab = "Hildir",
            SoldBy = "Hildir",
            Spot = "BH_Spot_Hildir",
            SpotBase = "rug_fur", SpotTitle = "Hildir's Spot",
            Item = "BH_Invite_Hildir", ItemBase = "SilverNecklace",
            ItemTitle = "Hildir's Ribbon", DefaultPrice = 2500,
            ItemText = "A ribbon in Hildir's colours. Build her spot in town with it and she'll bring the shop to you.",
            Story = "A lox fur, brushed until it shines, with Hildir's ribbon pinned to one corner. " +
                    "She says a proper shop needs a proper floor, and she keeps her own hours, darling.",
            DefaultHours = "9-23",
            DefaultArrive = "Hello, darling! Hildir's shop is open!|Still wearing those rags? I can help with that.|Fashion waits for no one, and neither do I.",
            DefaultLeave = "Ta-ta! Mind the chests for me.|Closing up shop, darling!|Hildir has places to be.",
        },
        new()
        {
            Key = "BogWitch", Display = "Bog Witch",
            TraderPrefab = "BogWitch",
            SoldBy = "BogWitch",
            // She stands lower on her spot by default.
            DefaultHeight = -0.7f,
            Spot = "BH_Spot_BogWitch",
            SpotBase = "rug_deer", SpotTitle = "Bog Witch's Spot",
            Item = "BH_Invite_BogWitch", ItemBase = "Pukeberries",
            ItemTitle = "Bog Witch's Charm", DefaultPrice = 2500,
            ItemText = "A knot of swamp berries and string that smells of smoke. Build her spot in town with it and she'll come when the light goes.",
            Story = "A deer hide that smells of swamp water and cauldron smoke. Little green things grow " +
                    "at its edges that shouldn't. She comes when the light goes and leaves before it's back.",
            DefaultHours = "16-6",
            DefaultArrive = "The bog sent me. Mind your step.|Hehe... what's brewing in your village?|The moon is up, and so am I.",
            DefaultLeave = "The swamp misses me.|Back to the mire... back to the mire.|Don't follow me. You won't like it.",
        },
        new()
        {
            // The Greydwarf isn't a trader: he's the little one on the mossy
            // stump by the Bog Witch's hut, brought to town on a stump of his
            // own, sold by the Bog Witch. TraderPrefab is null because he
            // has no trader prefab of his own.
            Key = "Greydwarf", Display = "Greydwarf",
            TraderPrefab = null,
            SoldBy = "BogWitch",
            Spot = "BH_Spot_Greydwarf",
            // The game's own chair piece as the base.
            SpotBase = "piece_chair", SpotTitle = "Greydwarf's Stump",
            Item = "BH_GreydwarfStump", ItemBase = "RoundLog",
            ItemTitle = "Greydwarf's Stump", DefaultPrice = 750,
            ItemText = "A mossy stump from outside the Bog Witch's hut. Place it in town and the little Greydwarf who sits on it comes too.",
            Story = "A mossy stump from the edge of the bog. The little Greydwarf who sits on it buys junk nobody else wants: stone, wood, flint, flowers, seeds. Nobody knows what he does with it.",
            DefaultHours = "4-16", TalkHeight = 1.6f,   // from the top of a mossy stump, not a rug
            DefaultArrive = "Hrrk! Rocks? You have rocks?|Grr... stick. Want stick.|*sniff sniff* Seeds. Smell seeds.",
            DefaultLeave = "Hrrm. Bye-bye.|*scuttles off into the trees*|Too bright. Go now.",
        },
    ];

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<string> GeorgeBuys, GeorgeBuysByHand, GeorgeSells, GreydwarfName;

    private static bool _looked;
    private static Transform _stump;
    private static Transform _george;

    private static readonly AccessTools.FieldRef<Trader, Animator> TraderAnimator =
        AccessTools.FieldRefAccess<Trader, Animator>("m_animator");
    private static readonly Dictionary<string, Trader.TradeItem> Stock = [];

    public static void Bind(ConfigFile cfg)
    {
        // The admin-only mark and "sent to every player" note go on every setting in this section.
        ConfigDescription Synced(string text) => new(text + " Set on the server: sent to every player.", null,
            new ConfigurationManagerAttributes { IsAdminOnly = true });

        Enabled = cfg.Bind("Traveling Traders", "Enabled", true,
            Synced("Traders visit the spots built for them. Off = spots stay empty."));
        foreach (var v in All)
        {
            v.Hours  = cfg.Bind("Traveling Traders", v.Key + "Hours", v.DefaultHours,
                Synced("When " + v.Display + " visits each in-game day: start-end in hours (0-24, 12 = noon; 19-3 runs past midnight; 8.5 = 8:30)."));
            v.Price  = cfg.Bind("Traveling Traders", v.Key + "Price", v.DefaultPrice,
                Synced("What " + v.ItemTitle + " costs, in coins."));
            v.Arrive = cfg.Bind("Traveling Traders", v.Key + "Arrive", v.DefaultArrive,
                Synced("What " + v.Display + " says on arriving (one is picked each day; | between lines)."));
            v.Leave  = cfg.Bind("Traveling Traders", v.Key + "Leave", v.DefaultLeave,
                Synced("What " + v.Display + " says on leaving (| between lines)."));
            v.Height = cfg.Bind("Traveling Traders", v.Key + "Height", v.DefaultHeight,
                Synced("How far up (or down, negative) from the spot " + v.Display + " stands, in metres. Takes effect while they're there."));
        }
        GreydwarfName = cfg.Bind("Traveling Traders", "GreydwarfName", "George",
            Synced("The little Greydwarf's name (on his stump in town and outside the Bog Witch's hut; the game's own files call him George)."));

        // His wares are named after him, and the name can be changed, so the
        // visitor titles follow it.
        var george = All.First(x => x.Key == "Greydwarf");
        // Display is set from the name once here and again whenever the setting changes, so lists
        // and titles show the current name.
        george.Display = GreydwarfName.Value;
        GreydwarfName.SettingChanged += (_, _) => george.Display = GreydwarfName.Value;

        // What George buys as junk: the whole stack goes at once, for a few
        // coins. item(prefab name):how many:coins, comma separated.
        GeorgeBuys = cfg.Bind("Traveling Traders", "GeorgeBuys",
            "Stone:10:1,Wood:10:1,Flint:5:1,Resin:5:1,Dandelion:5:1," +
            "BeechSeeds:10:1,PineCone:5:1,FirCone:5:1,BirchSeeds:5:1,Acorn:5:1," +
            "FineWood:10:2:defeated_eikthyr,RoundLog:10:2:defeated_eikthyr,CarrotSeeds:5:1:defeated_eikthyr," +
            "TurnipSeeds:5:1:defeated_gdking,ElderBark:10:3:defeated_gdking,OnionSeeds:5:1:defeated_bonemass," +
            "Flax:10:3:defeated_dragon,YggdrasilWood:10:4:defeated_goblinking,Blackwood:10:5:defeated_queen",
            Synced("What George buys as junk: Shift+E sells him all of it at once. item:how many:coins[:boss key], comma separated " +
                   "(Stone:10:1 = 1 coin for every 10 stone; FineWood:10:2:defeated_eikthyr = only once Eikthyr is beaten). " +
                   "Boss keys: defeated_eikthyr, defeated_gdking (The Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. " +
                   "Item names are prefab names (as in spawn)."));
        GeorgeBuysByHand = cfg.Bind("Traveling Traders", "GeorgeBuysByHand",
            "Raspberry:4:1,Blueberries:4:1,Honey:4:1,Mushroom:4:1,MushroomYellow:4:1,Thistle:4:1,RawMeat:4:1,DeerMeat:4:1,NeckTail:4:1,Fish1:4:1,GreydwarfEye:4:1," +
            "Carrot:2:1:defeated_eikthyr,BjornMeat:2:1:defeated_eikthyr,BearSteak_TW:2:1:defeated_eikthyr,FoxMeat_TW:2:1:defeated_eikthyr,Fish2:2:1:defeated_eikthyr,Fish4_cave:2:1:defeated_eikthyr," +
            "apple:2:1:defeated_eikthyr,potato:2:1:defeated_eikthyr,corn:2:1:defeated_eikthyr,tomato:2:1:defeated_eikthyr,BCA_Tomato:2:1:defeated_eikthyr,garlic:2:1:defeated_eikthyr,pumpkin:2:1:defeated_eikthyr,pepper:2:1:defeated_eikthyr,BCA_ChiliPepper:2:1:defeated_eikthyr,rice:2:1:defeated_eikthyr,salt:2:1:defeated_eikthyr,BCA_Salt:2:1:defeated_eikthyr,BCA_SaltRock:2:1:defeated_eikthyr,milk_bottle:2:1:defeated_eikthyr,vh_egg:2:1:defeated_eikthyr," +
            "Turnip:1:1:defeated_gdking,Bloodbag:1:1:defeated_gdking,Entrails:1:1:defeated_gdking,Ooze:1:1:defeated_gdking,Fish3:1:1:defeated_gdking,Fish5:1:1:defeated_gdking,Fish6:1:1:defeated_gdking,Fish8:1:1:defeated_gdking," +
            "TF1Amberjack:1:1:defeated_gdking,TF1BlackSpotted:1:1:defeated_gdking,TF1WhiteMullet:1:1:defeated_gdking,TF1YellowBoxfish:1:1:defeated_gdking,TF1Turtle:1:1:defeated_gdking,TF1PicassoTriggerfish:1:1:defeated_gdking,TF1Purplefish:1:1:defeated_gdking,TF1Lionfish:1:1:defeated_gdking,TF1Clownfish:1:1:defeated_gdking,TF1Foureyebutterflyfish:1:1:defeated_gdking,TF1Bluetang:1:1:defeated_gdking,TF1Rainbowcichlid:1:1:defeated_gdking,TF1Trumpetfish:1:1:defeated_gdking," +
            "TF2Boba:1:1:defeated_gdking,TF2BrownTrout:1:1:defeated_gdking,TF2Butterflyfish:1:1:defeated_gdking,TF2Cuttlefish:1:1:defeated_gdking,TF2EmperorAngelfish:1:1:defeated_gdking,TF2Frontosa:1:1:defeated_gdking,TF2GoldCarp:1:1:defeated_gdking,TF2GoldRedeye:1:1:defeated_gdking,TF2LongearSunfish:1:1:defeated_gdking,TF2MoorishIdol:1:1:defeated_gdking,TF2Nimbochromis:1:1:defeated_gdking,TF2OrangespineUnicornfish:1:1:defeated_gdking,TF2Oreochromis:1:1:defeated_gdking," +
            "TF3AtlanticCod:1:1:defeated_gdking,TF3Barracuda:1:1:defeated_gdking,TF3BlueMarlin:1:1:defeated_gdking,TF3Cobia:1:1:defeated_gdking,TF3Corvina:1:1:defeated_gdking,TF3GiantSeaBass:1:1:defeated_gdking,TF3GoliathGrouper:1:1:defeated_gdking,TF3MahiMahi:1:1:defeated_gdking,TF3Stingray:1:1:defeated_gdking,TF3Xip:1:1:defeated_gdking,TF3YellowfinTuna:1:1:defeated_gdking,TF3Starfishblack:1:1:defeated_gdking,TF3Starfishblue:1:1:defeated_gdking,TF3Starfishgreen:1:1:defeated_gdking,TF3Starfishorange:1:1:defeated_gdking,TF3Starfishpurple:1:1:defeated_gdking,TF3Starfishred:1:1:defeated_gdking,TF3Starfishwhite:1:1:defeated_gdking,TFCrab:1:1:defeated_gdking," +
            "Onion:1:2:defeated_bonemass,WolfMeat:1:2:defeated_bonemass,FreezeGland:1:2:defeated_bonemass," +
            "Barley:1:3:defeated_dragon,BarleyFlour:1:3:defeated_dragon,Cloudberry:1:3:defeated_dragon,LoxMeat:1:3:defeated_dragon,ChickenEgg:1:3:defeated_dragon,ChickenMeat:1:3:defeated_dragon,Fish7:1:3:defeated_dragon," +
            "BugMeat:1:4:defeated_goblinking,HareMeat:1:4:defeated_goblinking,MushroomJotunPuffs:1:4:defeated_goblinking,MushroomMagecap:1:4:defeated_goblinking,RoyalJelly:1:4:defeated_goblinking,Sap:1:4:defeated_goblinking,GiantBloodSack:1:4:defeated_goblinking,Fish9:1:4:defeated_goblinking,Fish12:1:4:defeated_goblinking,SharkMeat_TW:1:4:defeated_goblinking,SharkFin_TW:1:4:defeated_goblinking," +
            "AsksvinMeat:1:5:defeated_queen,VoltureMeat:1:5:defeated_queen,VoltureEgg:1:5:defeated_queen,Vineberry:1:5:defeated_queen,Fiddleheadfern:1:5:defeated_queen,MushroomSmokePuff:1:5:defeated_queen,Fish11:1:5:defeated_queen," +
            "Kale:1:6:defeated_fader,Lingonberry:1:6:defeated_fader,MooseMeat:1:6:defeated_fader,Oat:1:6:defeated_fader,OatFlour:1:6:defeated_fader,Poteitr:1:6:defeated_fader,SealBlubber:1:6:defeated_fader,Ice:1:6:defeated_fader,Fish10:1:6:defeated_fader," +
            "LeatherScraps:1:1,DeerHide:1:2,ScaleHide:1:6,FoxPelt_TW:1:3,RazorbackLeather_TW:1:3,RottenPelt_TW:1:5,Feathers:1:2,WolfPelt:1:8,BjornHide:1:8,TrollHide:1:10,GrizzlyBearPelt_TW:1:10,LoxPelt:1:15,SerpentScale:1:12,Carapace:1:10,SealHide:1:10,Chitin:1:8,Leatherstraps:1:12,MooseHide:1:15,AskHide:1:15,BonemawSerpentScale:1:20,CelestialFeather:1:25," +
            "TrophyAbomination:1:80,TrophyAsksvin:1:80,TrophyBarka:1:150,TrophyBjorn:1:50,TrophyBjornUndead:1:120,TrophyBlob:1:15,TrophyBlob_Frost:1:5,TrophyBlob_Lava:1:30,TrophyBlob_Morkhalla:1:15,TrophyBoar:1:3,TrophyBonemawSerpent:1:110,TrophyCharredArcher:1:20,TrophyCharredMage:1:60,TrophyCharredMelee:1:60,TrophyCrawler_TW:1:20,TrophyCultist:1:20,TrophyCultist_Hildir:1:150,TrophyDeathsquito:1:3,TrophyDeer:1:6,TrophyDeerWhite:1:3,TrophyDraugr:1:150,TrophyDraugrElite:1:20,TrophyDraugrFem:1:10,TrophyDvergr:1:150,TrophyElaking:1:35,TrophyFallenValkyrie:1:150,TrophyFenring:1:30,TrophyForestTroll:1:60,TrophyFox_TW:1:3,TrophyFrostTroll:1:60,TrophyGhost:1:6,TrophyGjall:1:150,TrophyGoblin:1:18,TrophyGoblinBrute:1:80,TrophyGoblinBruteBrosBrute:1:150,TrophyGoblinBruteBrosShaman:1:150,TrophyGoblinShaman:1:10,TrophyGreydwarf:1:10,TrophyGreydwarfBrute:1:15,TrophyGreydwarfShaman:1:18,TrophyGrizzlyBear_TW:1:25,TrophyGrowth:1:10,TrophyHare:1:3,TrophyJotunWarrior:1:130,TrophyJotunWitch:1:80,TrophyKvastur:1:70,TrophyLeech:1:6,TrophyLox:1:100,TrophyMole:1:140,TrophyMoose:1:100,TrophyMorgen:1:150,TrophyNeck:1:3,TrophyObsidianGolem_TW:1:60,TrophyProwler_TW:1:34,TrophyRazorback_TW:1:5,TrophyRottingElk_TW:1:14,TrophySeal:1:40,TrophySeeker:1:20,TrophySeekerBrute:1:150,TrophySerpent:1:40,TrophySGolem:1:80,TrophyShark_TW:1:38,TrophySkeleton:1:10,TrophySkeletonHildir:1:120,TrophySkeletonPoison:1:10,TrophySurtling:1:3,TrophyTick:1:5,TrophyUlv:1:5,TrophyVolture:1:20,TrophyWolf:1:8,TrophyWraith:1:10,TrophyWrithan:1:40",
            Synced("What George buys only when handed a stack (a hotbar key while looking at him), never with Shift+E: " +
                   "food ingredients by biome, pelts and hides, trophies (not bosses'). Same form as GeorgeBuys."));
        GeorgeSells = cfg.Bind("Traveling Traders", "GeorgeSells",
            "Wood:20:20,Stone:20:20,Resin:10:10,BeechSeeds:10:20,BirchSeeds:10:20,PineCone:10:20,FirCone:10:20,Acorn:10:20," +
            "FineWood:20:40:defeated_eikthyr,RoundLog:20:40:defeated_eikthyr,BronzeNails:20:40:defeated_gdking,ElderBark:10:50:defeated_gdking,IronNails:20:80:defeated_bonemass,Obsidian:10:60:defeated_bonemass," +
            "Tar:10:80:defeated_dragon,BlackMarble:10:100:defeated_goblinking,YggdrasilWood:10:100:defeated_goblinking,Grausten:10:120:defeated_queen,Blackwood:10:120:defeated_queen",
            Synced("What George sells in his shop: item:stack:price[:boss key], comma separated " +
                   "(Wood:20:20 = 20 wood for 20 coins; a boss key keeps it off his shelf until that boss is beaten). Boss keys as in GeorgeBuys."));
    }


    // Adds each visitor's waystone item and the spot piece that is built
    // with it.
    public static void Add()
    {
        foreach (var v in All)
        {
            // The waystone: sold by a trader, spent to build the spot.
            var item = new CustomItem(v.Item, v.ItemBase);
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_name = v.ItemTitle;
            data.m_description = v.ItemText;
            data.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // The waystone is worth nothing as loot.
            data.m_value = 0;
            // At most 5 fit in one stack.
            data.m_maxStackSize = 5;
            data.m_teleportable = true;
            // No consume effect or food value: it can't be eaten or used up.
            data.m_consumeStatusEffect = null;
            data.m_food = data.m_foodStamina = data.m_foodEitr = 0;
            ItemManager.Instance.AddItem(item);

            var config = new PieceConfig
            {
                Name = v.SpotTitle,
                Description = v.Key == "Greydwarf"
                    ? "His stump, for town. He sits on it in his hours and buys your junk."
                    : "Where " + v.Display + " stands when visiting town. Use it to see everyone's hours.",
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = [new RequirementConfig(v.Item, 1, 0, true)],
            };
            var piece = new CustomPiece(v.Spot, v.SpotBase, config);
            var prefab = piece.PiecePrefab;

            // The base's chairs come off: nobody sits on the spot. The
            // piece's icon is the waystone's.
            foreach (var chair in prefab.GetComponentsInChildren<Chair>(true))
                UnityEngine.Object.DestroyImmediate(chair);

            var spotPiece = prefab.GetComponent<Piece>();
            // The icon is copied only when the waystone item has one. Otherwise the base piece
            // keeps its own.
            if (spotPiece && data.m_icons is { Length: > 0 })
                spotPiece.m_icon = data.m_icons[0];

            prefab.AddComponent<TraderSpot>();
            PieceManager.Instance.AddPiece(piece);
        }

        Plugin.Log.LogInfo("Traveling traders: spots and their items added.");
    }

    // The visitor whose spot this prefab is.
    public static Visitor ForSpot(string prefabName) =>
        All.FirstOrDefault(v => v.Spot == prefabName);

    // Hours are a start-end of hours of the day: "7-19" is 7am to 7pm,
    // "19-3" runs past midnight, "0-24" is always. An unreadable or equal
    // range means "never".
    public static bool ParseHours(string text, out float from, out float to)
    {
        // Both outs are zeroed first so a failed parse leaves 0-0, which InHours treats as never.
        from = to = 0;
        // Splits on every '-', so a value needs exactly one dash to be read. A negative such as
        // "-1-5" gives three parts and is refused.
        var parts = (text ?? "").Split('-');
        return parts.Length == 2
            && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out from)
            && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out to);
    }

    // The hour of the day right now (0-24), from Valheim's day clock; noon
    // when there is no clock yet.
    public static float Hour =>
        EnvMan.instance ? EnvMan.instance.GetDayFraction() * 24f : 12f;

    public static bool InHours(Visitor v, float hour)
    {
        // An unreadable range, or one whose ends are equal as in "6-6", counts as never here, even
        // though HoursText still prints an equal range as a time.
        if (!ParseHours(v.Hours.Value, out var from, out var to) || Mathf.Approximately(from, to))
            return false;
        // When start is below end the window is [from, to). Otherwise it wraps midnight: "16-6" is
        // true at 3 and at 17 but false at 10.
        return from < to
            ? hour >= from && hour < to
            : hour >= from || hour < to;   // wraps midnight
    }

    public static string Clock(float hour)
    {
        // Folds any hour into 0-24 before splitting it, so 25 reads as 1:00 and -1 as 23:00; the
        // double modulo is needed because % keeps the sign of a negative hour.
        hour = (hour % 24 + 24) % 24;   // -1 is 11pm, 24 is midnight
        int h = (int)hour, m = (int)Math.Round((hour - h) * 60);
        // Rounding minutes can reach 60, as with 8.999, which would give "8:60". This carries it
        // to 9:00, and 23.999 wraps to 0:00.
        if (m == 60) { h = (h + 1) % 24; m = 0; }
        return $"{h}:{m:00}";
    }

    public static string HoursText(Visitor v) =>
        ParseHours(v.Hours.Value, out var from, out var to)
            ? Clock(from) + " to " + Clock(to)
            : "never (check the hours setting)";

    // The story of the visitor at that spot, and everyone's hours.
    public static string Schedule(Visitor here)
    {
        // The hour is read once, so every line of the schedule agrees.
        var hour = Hour;
        var sb = new StringBuilder();
        sb.AppendLine(here.Story);
        sb.AppendLine();
        sb.AppendLine("Visiting hours (it is " + Clock(hour) + " now):");
        foreach (var v in All)
            sb.AppendLine($"{v.Display}: {HoursText(v)}{(InHours(v, hour) ? "  (here now)" : "")}");
        if (here.Key == "Greydwarf")
        {
            sb.AppendLine();
            sb.AppendLine(WhatHeBuys());
        }
        return sb.ToString();
    }

    // A visitor's line, picked by day and place, so the same day and spot
    // always say the same thing. Null when there are none.
    public static string Line(Visitor v, bool arriving, Vector3 at)
    {
        // Empty or blank lines between the '|' are dropped. A value of only "|" gives no lines and
        // a null.
        var lines = (arriving ? v.Arrive.Value : v.Leave.Value).Split('|')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        if (lines.Length == 0) return null;
        // Before there is a day clock, every line is picked as if on day 0.
        var day = EnvMan.instance ? EnvMan.instance.GetDay() : 0;
        // The day plus the spot's position rounded to whole metres forms the key. The same spot
        // gives the same line all day, while two spots, or the next day, may differ.
        var key = v.Key + day + Mathf.RoundToInt(at.x) + Mathf.RoundToInt(at.z);
        // The hash can be negative and % keeps that sign. Masking with int.MaxValue keeps the
        // index within 0 to length-1.
        return lines[(key.GetStableHashCode() & int.MaxValue) % lines.Length];
    }

    // An empty key is always unlocked; "defeated_x" means the boss's own key.
    public static bool Unlocked(string key) =>
        string.IsNullOrEmpty(key) ||
        (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key));

    // item:how many:coins[:boss key], comma separated. Only items that exist
    // in this world (a missing mod's items are left out).
    private static IEnumerable<(ItemDrop Item, int Count, int Coins, string BossKey)> Entries(string text)
    {
        foreach (var e in (text ?? "").Split(','))
        {
            var p = e.Split(':');
            // Exactly three or four fields are needed; any other entry is skipped without a
            // warning.
            if (p.Length != 3 && p.Length != 4) continue;
            // Non-numeric, zero or negative counts and prices are skipped. This keeps the division
            // by Per in SellJunk from hitting zero.
            if (!int.TryParse(p[1].Trim(), out var per)
                || !int.TryParse(p[2].Trim(), out var coins)
                || per <= 0 || coins <= 0) continue;
            // Without an ObjectDB, or for a prefab name this world lacks, nothing is returned for
            // the entry. The whole list is therefore empty before the ObjectDB exists.
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(p[0].Trim())?.GetComponent<ItemDrop>() : null;
            // A missing boss key becomes "", which Unlocked always passes.
            if (item) yield return (item, per, coins, p.Length == 4 ? p[3].Trim() : "");
        }
    }

    // What George buys: his junk (Shift+E) and, by hand, food, pelts and
    // trophies, each for so many coins per so many items.
    public class Buy
    {
        public string Prefab, Title, SharedName;
        public int Per, Coins;
    }

    /// <summary>
    /// The by-hand list adds to the junk list rather than replacing it, so handing over a stack
    /// also accepts junk items.
    /// </summary>
    public static List<Buy> Buys(bool byHand = true) =>
        Entries(GeorgeBuys.Value).Concat(byHand ? Entries(GeorgeBuysByHand.Value) : [])
        .Where(e => Unlocked(e.BossKey))
        .Select(e => new Buy
        {
            Prefab = e.Item.name,
            SharedName = e.Item.m_itemData.m_shared.m_name,
            Title = Localization.instance.Localize(e.Item.m_itemData.m_shared.m_name),
            Per = e.Count, Coins = e.Coins,
        }).ToList();

    /// <summary>
    /// Only unlocked junk is listed, so the text grows as bosses fall.
    /// </summary>
    public static string WhatHeBuys() =>
        "Junk he buys (Shift+E sells all of it):\n" +
        string.Join("\n", Buys(byHand: false).Select(b =>
            $"{b.Title}: {b.Coins} coin{(b.Coins == 1 ? "" : "s")} for {b.Per}")) +
        $"\n\nHand him a stack (a hotbar key) for food, pelts and trophies: {Buys().Count - Buys(byHand: false).Count} kinds so far, more as the world beats its bosses.";

    // Opens the stump trader's shop: the game's window, stocked with his
    // wares, himself speaking up while it's open. The stump has no trader of
    // its own, so one is made on a child of his and reused next time.
    public static void OpenShop(GameObject george)
    {
        // Without his object or the store window there is nothing to show, so nothing is made.
        if (!george || !StoreGui.instance) return;
        var holder = george.transform.Find("BH_george_shop");
        if (!holder)
        {
            // Inactive while AddComponent runs, so Awake doesn't run on a
            // bare trader.
            holder = new GameObject("BH_george_shop").transform;
            // The holder is made inactive before the Trader is added so its Awake waits. It is
            // switched back on only after the component is disabled, so Awake runs without Update.
            holder.gameObject.SetActive(false);
            holder.SetParent(george.transform, false);
            var trader = holder.gameObject.AddComponent<Trader>();
            trader.enabled = false;   // its Update/OnDestroy mustn't run bare
            holder.gameObject.SetActive(true);
            // The height suits a stump rather than a standing trader.
            trader.m_dialogHeight = 1.6f;   // the stump is small
            trader.m_randomStartTrade = ["Hrrk! Shinies for sticks!", "Good rocks. Good sticks. You buy?", "*rustles* Look, look."];
            trader.m_randomBuy = ["Hrrm! Good deal.", "Yes, yes. Take.", "*happy creak*"];
            trader.m_randomSell = ["Shiny! Mine now.", "Hrrk. Good trade."];
            trader.m_randomTalk = ["Hrrm."];
            trader.m_randomGreets = ["Hrrk!"];
            trader.m_randomGoodbye = ["Bye-bye."];
            // The Trader's animator field is private and is set through the field ref. It borrows
            // the animator under his object so the trader's animations play on him.
            TraderAnimator(trader) = george.GetComponentInChildren<Animator>();
        }

        // The name and wares are set on every opening, not just when the holder is made. Changes
        // to GreydwarfName or GeorgeSells take effect the next time the shop opens.
        holder.GetComponent<Trader>().m_name = GreydwarfName.Value;
        // The list is built again on each opening. Wares whose prefab is missing in this world are
        // left off.
        holder.GetComponent<Trader>().m_items = Entries(GeorgeSells.Value)
            .Select(e => new Trader.TradeItem
            {
                m_prefab = e.Item, m_stack = e.Count, m_price = e.Coins,
                // An empty key (every wares line without one) means no gate, so
                // it's always in, same as if the key were left out entirely.
                m_requiredGlobalKey = e.BossKey,
                m_tooltip = "", m_name = "", m_buyKey = "", m_incrementKey = "",
            }).ToList();
        StoreGui.instance.Show(holder.GetComponent<Trader>());

        // His opening line, above the stump.
        Chat.instance?.SetNpcText(
            george, Vector3.up * 1.6f, 20f, 4f, "",
            holder.GetComponent<Trader>().m_randomStartTrade[
                UnityEngine.Random.Range(0, holder.GetComponent<Trader>().m_randomStartTrade.Count)],
            false);
    }

    // Sells junk to the stump trader. With an `only` stack (a hotbar key
    // while looking at him) just that stack goes; without one, every pile
    // across the player's bags that he wants does.
    public static string SellJunk(Player player, ItemDrop.ItemData only = null)
    {
        var inv = player.GetInventory();
        var coins = ObjectDB.instance.GetItemPrefab("Coins");
        // The by-hand list is used only when a stack is handed over; Shift+E considers the junk
        // list alone.
        var buys = Buys(byHand: only != null);   // Shift+E sells the junk only

        var sold = new List<(Buy Buy, int Amount)>();
        int coinsOut = 0;
        if (only != null)
        {
            // Items are matched by their shared name token, not by prefab name, since that is what
            // an inventory stack carries.
            var b = buys.FirstOrDefault(x => x.SharedName == only.m_shared.m_name);
            if (b == null) return "*sniffs it* Grr. No want.";
            // Only whole lots are sold and the rest stays in the stack. With 23 stone at 10 per
            // coin, 2 lots go, 20 stone for 2 coins, and 3 stone are kept.
            int units = only.m_stack / b.Per;
            if (units == 0) return $"Hrrm. More. {b.Per} {b.Title}!";
            sold.Add((b, units * b.Per));
            coinsOut = units * b.Coins;
        }
        else
            foreach (var b in buys)
            {
                // Counts every pile of that item in the inventory together, so stacks split across
                // slots add up before the lots are taken.
                int units = inv.CountItems(b.SharedName) / b.Per;
                if (units == 0) continue;
                sold.Add((b, units * b.Per));
                // Coins from each item are added up. 25 wood and 12 flint at Wood:10:1 and
                // Flint:5:1 give 2 + 2 = 4 coins.
                coinsOut += units * b.Coins;
            }
        // Nothing is taken or paid when no whole lot was found.
        if (coinsOut == 0)
        {
            // Shift+E with nothing he'd buy: the windows say so, not just the chat.
            if (only == null)
                TextViewer.instance?.ShowText(TextViewer.Style.Normal, GreydwarfName.Value,
                    "Nothing he wants in your bag.\n\n" + WhatHeBuys(), true);
            return "Hrrk. Nothing good. Bring rocks. Bring sticks.";
        }
        // Room for the coins is checked before anything is removed. When they wouldn't fit, the
        // player keeps every item.
        if (!inv.CanAddItem(coins, coinsOut)) return "Hrrm? No room for shinies. Bag full.";

        foreach (var (b, n) in sold)
        {
            // With a stack in hand only that stack is taken, even if the same item sits elsewhere
            // in the bags.
            if (only != null) inv.RemoveItem(only, n);   // the stack in hand, nothing else
            else inv.RemoveItem(b.SharedName, n);
        }
        inv.AddItem(coins, coinsOut);
        player.Message(MessageHud.MessageType.Center,
            $"{GreydwarfName.Value} takes {string.Join(", ", sold.Select(x => x.Amount + " " + x.Buy.Title))} and gives you {coinsOut} coin{(coinsOut == 1 ? "" : "s")}.");
        // 20 coins or more draws the bigger reaction.
        return coinsOut < 20 ? "Hrrm. Good. Shiny for you." : "Hrrk! So many! Good, good!";
    }

    // Each trader lists the waystones they sell in their own shop, at the
    // price from the config; the item, name, tooltip and icon are the
    // waystone's own.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    private static class SellSpots
    {
        /// <summary>
        /// Runs after the game has built the trader's list and adds waystones to that same list.
        /// </summary>
        private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
        {
            // Without an ObjectDB the waystone prefabs can't be found, so the list is left as it
            // was.
            if (__result == null || !ObjectDB.instance) return;
            var name = Utils.GetPrefabName(__instance.gameObject);
            foreach (var v in All)
            {
                // Matched on the trader's prefab name without case. The Bog Witch's list gets both
                // her charm and the Greydwarf's stump.
                if (!string.Equals(v.SoldBy, name, StringComparison.OrdinalIgnoreCase)) continue;
                // One entry per waystone, kept and reused; the price is set
                // each time from the config.
                if (!Stock.TryGetValue(v.Item, out var entry) || !entry.m_prefab)
                {
                    var item = ObjectDB.instance.GetItemPrefab(v.Item)?.GetComponent<ItemDrop>();
                    if (!item) continue;   // the waystone hasn't been added yet
                    Stock[v.Item] = entry = new Trader.TradeItem { m_prefab = item, m_stack = 1, m_requiredGlobalKey = "", m_tooltip = "", m_name = "", m_buyKey = "", m_incrementKey = "" };
                }
                // The config price is read on every call, so a change shows the next time the shop
                // lists. Zero or negative prices become 1 coin.
                entry.m_price = Mathf.Max(1, v.Price.Value);
                // The same entry object is kept in Stock, so this stops it being listed twice when
                // the list already holds it.
                if (!__result.Contains(entry)) __result.Add(entry);
            }
        }
    }

    // A local copy of a prefab: every network and sync component comes off,
    // so the copy never talks to the server.
    public static GameObject LocalCopy(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        if (!prefab) return null;
        // The parent is inactive, so the copy's Awake waits while the network parts are removed.
        // It runs once the copy is taken out at the end.
        var holder = new GameObject("BH_local");   // inactive while built
        holder.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(prefab, pos, rot, holder.transform);
        // Unity would add "(Clone)"; keeping the prefab name makes name lookups match.
        copy.name = prefab.name;       // no "(Clone)", so old references resolve
        foreach (var z in copy.GetComponentsInChildren<ZSyncTransform>(true))
            UnityEngine.Object.DestroyImmediate(z);
        foreach (var a in copy.GetComponentsInChildren<ZSyncAnimation>(true))
            UnityEngine.Object.DestroyImmediate(a);
        foreach (var s in copy.GetComponentsInChildren<SnapToGround>(true))
            UnityEngine.Object.DestroyImmediate(s);
        // ZNetView is removed after the sync components that sit beside it.
        foreach (var n in copy.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.DestroyImmediate(n);
        // Worldspace is kept while it leaves the holder, so the copy stays at pos and rot and
        // becomes active.
        copy.transform.SetParent(null, true);
        // The holder is empty by now, so destroying it takes nothing else with it.
        UnityEngine.Object.Destroy(holder);
        return copy;
    }

    public static void Poof(Vector3 at, bool small)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(small ? "vfx_spawn_small" : "vfx_spawn") : null;
        // The effect is local, so it is cleaned up after 6 seconds instead of through the network.
        if (prefab) UnityEngine.Object.Destroy(LocalCopy(prefab, at, Quaternion.identity), 6f);
    }

    // The Greydwarf and the stump nearest him in the Bog Witch's camp,
    // looked up once; false when either can't be found.
    public static bool StumpParts(out Transform stump, out Transform george)
    {
        // The lookup is done once. _looked is set before trying, so a failed or thrown search is
        // not retried and later calls return the same result.
        if (!_looked && ZoneSystem.instance)
        {
            _looked = true;
            try
            {
                // Every BogWitch_Camp entry is looked at, and a later match overwrites an earlier
                // one.
                foreach (var location in ZoneSystem.instance.m_locations)
                {
                    if (location == null || location.m_prefabName != "BogWitch_Camp") continue;
                    // The camp's m_prefab is a reference that must be loaded first. It is reached
                    // by reflection, with Load and then Asset tried as a property and as a field.
                    var reference = AccessTools.Field(location.GetType(), "m_prefab")?.GetValue(location);
                    if (reference == null) continue;
                    var type = reference.GetType();
                    type.GetMethod("Load", Type.EmptyTypes)?.Invoke(reference, null);
                    var asset = type.GetProperty("Asset")?.GetValue(reference)
                        ?? type.GetField("Asset")?.GetValue(reference);
                    var camp = asset as GameObject;
                    if (!camp) continue;
                    var parts = camp.GetComponentsInChildren<Transform>(true);
                    _george = parts.FirstOrDefault(x => x.name == "Menu_greydwarf_george");
                    // The stump nearest him in the camp is taken. With no Greydwarf found no stump
                    // is looked for, so both stay null.
                    _stump = _george
                        ? parts.Where(x => x.name.StartsWith("BogWitch_Stump"))
                            .OrderBy(x => Vector3.Distance(x.position, _george.position))
                            .FirstOrDefault()
                        : null;
                }
                Plugin.Log.LogInfo("Traveling traders: Greydwarf's stump " + (_stump ? "found" : "not found") +
                                   ", Greydwarf " + (_george ? "found" : "not found") + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Traveling traders: could not load the Bog Witch's camp: " + e.Message);
            }
        }
        stump = _stump;
        george = _george;
        // True only when both were found; callers can't use just one.
        return stump && george;
    }
}
