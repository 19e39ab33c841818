// Stand-in for the game's own prefabs: items with their recipes, build pieces and effects, built in code under an inactive holder.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public partial class VanillaPrefabs
{
    public readonly List<GameObject> Prefabs = new List<GameObject>();   // every prefab the network knows (ZNetScene)
    public readonly List<GameObject> Items = new List<GameObject>();     // the item database (ObjectDB)
    public readonly List<Recipe> Recipes = new List<Recipe>();
    private readonly Dictionary<string, GameObject> m_named = new Dictionary<string, GameObject>();
    private readonly Transform m_holder;
    private PieceTable m_hammerTable;
    private CraftingStation m_workbench, m_forge;

    private VanillaPrefabs()
    {
        var holder = new GameObject("VanillaPrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        m_holder = holder.transform;
    }

    // Builds them all; the host hands them to ZNetScene and ObjectDB.
    public static VanillaPrefabs Create()
    {
        var v = new VanillaPrefabs();
        v.AddItems();
        v.AddPieces();
        v.AddRecipes();
        v.AddCreatures();
        v.AddTraders();
        v.AddPlayer();
        // Other parts of this class add theirs in methods named More<Area>, in name order.
        foreach (var m in typeof(VanillaPrefabs).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Where(m => m.Name.StartsWith("More") && m.GetParameters().Length == 0).OrderBy(m => m.Name, System.StringComparer.Ordinal))
            m.Invoke(v, null);
        return v;
    }

    public GameObject Get(string name) => m_named.TryGetValue(name, out GameObject go) ? go : null;
    private ItemDrop Drop(string name) => Get(name)?.GetComponent<ItemDrop>();

    // A prefab root under the holder (never awake), with its network view unless it is an effect.
    private GameObject Prefab(string name, bool net = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_holder, false);
        if (net) go.AddComponent<ZNetView>();
        m_named[name] = go;
        Prefabs.Add(go);
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 at = default)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    // A visible part: a box with its own material in the colour, and (optionally) its collider.
    private static MeshRenderer Model(Transform parent, string name, Color color, Vector3 size, bool collider = true)
    {
        // Every visible part is one primitive cube in a flat colour. The game's prefabs carry
        // their own meshes and materials instead.
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent, false);
        box.transform.localScale = size;
        box.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
        if (!collider) Object.DestroyImmediate(box.GetComponent<Collider>());
        var r = box.GetComponent<MeshRenderer>();
        r.sharedMaterial = Mat(name, color);
        return r;
    }

    private static Material Mat(string name, Color color) => new Material(Shader.Find("Standard")) { name = name, color = color };

    // A small plain icon in the item's colour.
    private static Sprite Icon(string name, Color color)
    {
        // The icon is a 4x4 texture of a single colour. It takes the place of the game's drawn
        // item icons.
        var tex = new Texture2D(4, 4) { name = "icon_" + name };
        tex.SetPixels(Enumerable.Repeat(color, 16).ToArray());
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
    }

    // "$key" shows as the text.
    private static string Word(string key, string text)
    {
        Localization.instance.AddWord(key, text);
        return "$" + key;
    }

    // An item: a networked drop with its shared data (name, type, stack, weight, icon).
    private ItemDrop.ItemData.SharedData Item(string name, string display, Type type, int stack, float weight, Color color)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        Model(go.transform, "model", color, Vector3.one * 0.3f);
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        string key = "item_" + name.ToLowerInvariant();
        s.m_name = Word(key, display);
        s.m_description = Word(key + "_description", display + ".");
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { Icon(name, color) };
        s.m_useDurability = type >= Type.OneHandedWeapon && type != Type.Ammo && type != Type.Trophy && type != Type.Misc;
        Items.Add(go);
        return s;
    }

    private void Armour(string name, string display, Type type, Color color)
    {
        var s = Item(name, display, type, 1, 10f, color);
        s.m_armorMaterial = Mat(name + "_armor", color);
        s.m_setName = "carapace";
        s.m_setSize = 3;
        s.m_maxDurability = 1000f;
        s.m_maxQuality = 4;
    }

    private void AddItems()
    {
        Color wood = new Color(0.55f, 0.38f, 0.2f), grey = new Color(0.5f, 0.5f, 0.5f), red = new Color(0.6f, 0.15f, 0.1f);
        Color hide = new Color(0.6f, 0.45f, 0.3f), blue = new Color(0.2f, 0.3f, 0.7f), gold = new Color(0.9f, 0.75f, 0.2f), green = new Color(0.3f, 0.6f, 0.2f);
        foreach (var (name, display, color) in new[]
        {
            ("Wood", "Wood", wood), ("RoundLog", "Core wood", wood), ("FineWood", "Fine wood", wood), ("Stone", "Stone", grey),
            ("Flint", "Flint", grey), ("Resin", "Resin", gold), ("Coal", "Coal", Color.black), ("Iron", "Iron", grey),
            ("BronzeNails", "Bronze nails", gold), ("SurtlingCore", "Surtling core", red), ("LeatherScraps", "Leather scraps", hide),
            ("DeerHide", "Deer hide", hide), ("WolfPelt", "Wolf pelt", Color.white), ("WolfFang", "Wolf fang", Color.white),
            ("LoxPelt", "Lox pelt", hide), ("LinenThread", "Linen thread", Color.white), ("BoneFragments", "Bone fragments", Color.white),
            ("Carapace", "Carapace", blue), ("Thunderstone", "Thunder stone", new Color(0.4f, 0.8f, 0.9f)), ("Barley", "Barley", gold),
        })
            Item(name, display, Type.Material, 50, 1f, color);
        Item("Coins", "Coins", Type.Material, 999, 0.01f, gold);
        Item("SilverNecklace", "Silver necklace", Type.Misc, 50, 0.1f, Color.white).m_value = 30;
        foreach (var (name, display, color) in new[]
        {
            ("RawMeat", "Boar meat", red), ("DeerMeat", "Deer meat", red), ("LoxMeat", "Lox meat", red), ("Pukeberries", "Pukeberries", new Color(0.7f, 0.2f, 0.6f)),
            ("Blueberries", "Blueberries", blue), ("Raspberry", "Raspberries", red), ("Carrot", "Carrot", gold),
            ("Mushroom", "Mushroom", red), ("MushroomYellow", "Yellow mushroom", gold),
        })
        {
            var food = Item(name, display, Type.Consumable, 20, 0.5f, color);
            food.m_food = 10f;
            food.m_foodStamina = 10f;
        }
        foreach (string t in new[] { "Eikthyr", "Boar", "Wolf", "Deer", "Lox" })
            Item("Trophy" + t, t + " trophy", Type.Trophy, 20, 2f, hide);

        var club = Item("Club", "Club", Type.OneHandedWeapon, 1, 2f, wood);
        club.m_damages = new HitData.DamageTypes { m_blunt = 12f };
        club.m_attackForce = 50f;
        club.m_attack.m_attackAnimation = "swing_axe";
        var hammer = Item("Hammer", "Hammer", Type.Tool, 1, 2f, wood);
        m_hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        m_hammerTable.transform.SetParent(m_holder, false);
        hammer.m_buildPieces = m_hammerTable;
        Armour("ArmorCarapaceChest", "Carapace breastplate", Type.Chest, blue);
        Armour("ArmorCarapaceLegs", "Carapace greaves", Type.Legs, blue);
        Armour("HelmetCarapace", "Carapace helmet", Type.Helmet, blue);
        Item("SaddleLox", "Lox saddle", Type.Utility, 1, 15f, hide).m_useDurability = false;
    }

    /// <summary>
    /// The per-level upgrade cost is derived here as half the base amount, never less than 1,
    /// rather than set per recipe as in the game's data. For example, 14 Carapace gives 7 per
    /// level, and 1 Wood gives 1. A named item that has not been built yet is silently left out of
    /// the cost.
    /// </summary>
    private Piece.Requirement[] Cost(params (string item, int amount)[] req) =>
        req.Select(r => new Piece.Requirement { m_resItem = Drop(r.item), m_amount = r.amount, m_amountPerLevel = Mathf.Max(1, r.amount / 2) })
            .Where(r => r.m_resItem).ToArray();

    private void Recipe(string item, CraftingStation station, params (string, int)[] req)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Drop(item);
        r.m_craftingStation = r.m_repairStation = station;
        r.m_resources = Cost(req);
        Recipes.Add(r);
    }

    private void AddRecipes()
    {
        Recipe("Club", m_workbench, ("Wood", 6));
        Recipe("Hammer", null, ("Wood", 3), ("Stone", 2));
        Recipe("ArmorCarapaceChest", m_forge, ("Carapace", 14), ("Iron", 2), ("LeatherScraps", 4));
        Recipe("ArmorCarapaceLegs", m_forge, ("Carapace", 14), ("Iron", 2), ("LeatherScraps", 4));
        Recipe("HelmetCarapace", m_forge, ("Carapace", 16), ("Iron", 2));
        Recipe("SaddleLox", m_workbench, ("LoxPelt", 10), ("LinenThread", 10));
    }

    // A build piece on the hammer's table: its piece data, health and a model.
    private GameObject Build(string name, string display, Piece.PieceCategory category, CraftingStation station, Color color, Vector3 size, params (string, int)[] req)
    {
        GameObject go = Prefab(name);
        Piece p = go.AddComponent<Piece>();
        p.m_name = Word((name.StartsWith("piece_") ? "" : "piece_") + name.ToLowerInvariant(), display);
        p.m_description = "";
        p.m_icon = Icon(name, color);
        p.m_category = category;
        p.m_craftingStation = station;
        p.m_resources = Cost(req);
        go.AddComponent<WearNTear>();
        Model(go.transform, "model", color, size);
        m_hammerTable.m_pieces.Add(go);
        return go;
    }

    // A one-shot effect (particles), not networked.
    private GameObject Effect(string name, Color color)
    {
        GameObject go = Prefab(name, false);
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name, color);
        return go;
    }

    private EffectList Effects(params string[] names) =>
        new EffectList { m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = Get(n) }).ToArray() };

    private void AddPieces()
    {
        Color wood = new Color(0.55f, 0.38f, 0.2f), stone = new Color(0.5f, 0.5f, 0.5f), fur = new Color(0.45f, 0.3f, 0.2f);
        foreach (string fx in new[] { "vfx_spawn", "vfx_spawn_small", "vfx_guardstone_connect", "vfx_creature_soothed", "fx_creature_tamed", "vfx_pet", "sfx_lever" })
            Effect(fx, Color.white);

        m_workbench = Build("piece_workbench", "Workbench", Piece.PieceCategory.Crafting, null, wood, new Vector3(2f, 1f, 1f), ("Wood", 10))
            .AddComponent<CraftingStation>();
        m_workbench.m_name = "$piece_workbench";
        m_forge = Build("forge", "Forge", Piece.PieceCategory.Crafting, m_workbench, stone, new Vector3(2f, 1.5f, 2f), ("Stone", 4), ("Coal", 4), ("Wood", 10))
            .AddComponent<CraftingStation>();
        m_forge.m_name = "$piece_forge";
    
        GameObject chest = Build("piece_chest_wood", "Chest", Piece.PieceCategory.Furniture, m_workbench, wood, new Vector3(1.5f, 0.8f, 0.8f), ("Wood", 10));
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chest_wood";
        box.m_width = 5; box.m_height = 2;

        GameObject sign = Build("sign", "Sign", Piece.PieceCategory.Furniture, m_workbench, wood, new Vector3(1f, 0.5f, 0.05f), ("Wood", 1));
        Transform canvas = Child(sign.transform, "Canvas", new Vector3(0f, 0.25f, 0.03f));
        canvas.gameObject.AddComponent<Canvas>();
        Sign s = sign.AddComponent<Sign>();
        s.m_name = "$piece_sign";
        s.m_textWidget = Child(canvas, "Text").gameObject.AddComponent<TMPro.TMP_Text>();

        GameObject ward = Build("guard_stone", "Ward", Piece.PieceCategory.Misc, m_workbench, stone, new Vector3(0.6f, 1.6f, 0.6f), ("FineWood", 5), ("Resin", 5));
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_name = "$piece_guard_stone";
        area.m_radius = 32f;
        area.m_model = ward.transform.Find("model").GetComponent<MeshRenderer>();
        area.m_connectEffect = Get("vfx_guardstone_connect");

        GameObject burner = Build("incinerator", "Obliterator", Piece.PieceCategory.Crafting, m_forge, stone, new Vector3(1.5f, 2f, 1.5f), ("Stone", 20), ("Iron", 5));
        Container inside = Child(burner.transform, "container").gameObject.AddComponent<Container>();
        inside.m_name = "$piece_incinerator";
        inside.m_width = 4; inside.m_height = 3;
        Incinerator inc = burner.AddComponent<Incinerator>();
        inc.m_container = inside;
        inc.m_defaultResult = Drop("Coal");
        inc.m_leverEffects = Effects("sfx_lever");
        inc.m_conversions.Add(new Incinerator.IncineratorConversion
        {
            m_requirements = { new Incinerator.Requirement { m_resItem = Drop("Wood") } }, m_result = Drop("Coal"), m_resultAmount = 1
        });

        foreach (var (name, display) in new[] { ("rug_Bjorn", "Bear rug"), ("rug_fur", "Lox rug"), ("rug_deer", "Deer rug") })
        {
            Piece rug = Build(name, display, Piece.PieceCategory.Furniture, m_workbench, fur, new Vector3(2f, 0.05f, 3f), ("DeerHide", 4)).GetComponent<Piece>();
            rug.m_comfort = 1;
            rug.m_comfortGroup = Piece.ComfortGroup.Carpet;
        }
        GameObject chair = Build("piece_chair", "Stool", Piece.PieceCategory.Furniture, m_workbench, wood, new Vector3(0.5f, 0.5f, 0.5f), ("Wood", 4));
        chair.GetComponent<Piece>().m_comfort = 1;
        chair.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Chair;
        Child(chair.transform, "sit", new Vector3(0f, 0.5f, 0f)).gameObject.AddComponent<Chair>();
        GameObject bed = Build("bed", "Bed", Piece.PieceCategory.Furniture, m_workbench, wood, new Vector3(1.2f, 0.5f, 2.2f), ("Wood", 8));
        bed.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Bed;
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed.transform, "spawnpoint", new Vector3(1.2f, 0f, 0f));
    }
}
