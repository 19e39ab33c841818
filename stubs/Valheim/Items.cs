// Stand-in for the game's items, inventories, recipes, pieces and their GUIs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// An item lying in the world; its ItemData is what goes into inventories.
public partial class ItemDrop : MonoBehaviour
{
    private static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        m_itemData.m_stack = GetComponent<ZNetView>()?.GetZDO()?.GetInt("stack", m_itemData.m_stack) ?? m_itemData.m_stack;
    }

    private void OnDestroy() { s_instances.Remove(this); }

    // Takes one off the stack, destroying the drop when it was the last.
    public bool RemoveOne()
    {
        if (m_itemData.m_stack > 1) { GetComponent<ZNetView>()?.GetZDO()?.Set("stack", --m_itemData.m_stack); return true; }
        m_itemData.m_stack = 0;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.GetComponent<ZNetView>()?.GetZDO()?.Set("stack", amount);
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        // A copy of the item (its own custom data, the same shared data as every item of its kind).
        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        /// <summary>
        /// The values here run from 0 to 16 in declaration order, while the game's ItemType has
        /// more members (Hands and Fish among them) and leaves gaps in its numbering, so an item
        /// type stored or cast as an int does not name the same type in this stub and in the game.
        /// </summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food, m_foodStamina, m_foodEitr;
            public float m_maxDurability = 100f;
            public bool m_useDurability, m_canBeReparied = true, m_destroyBroken = true;
            public float m_attackForce = 30f;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
            public Material m_armorMaterial;
            public Attack m_attack = new Attack();
            public HitData.DamageTypes m_damages;
            public float m_aiAttackRange = 2f, m_aiAttackInterval = 2f;
        }
    }
}

// How an item swings.
[Serializable]
public partial class Attack
{
    /// <summary>
    /// Only the animation fields exist in this stub; the game's Attack also holds the attack type,
    /// stamina cost, hit and projectile settings and the code that carries out the swing.
    /// </summary>
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
}

public partial class StatusEffect : ScriptableObject { }

// Items in a width x height grid.
public partial class Inventory
{
    private string m_name;
    private int m_width, m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private IEnumerable<ItemDrop.ItemData> StacksOf(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
            && i.m_stack < i.m_shared.m_maxStackSize);

    // Whether `stack` more of the item (default: its whole stack) fit on its partial stacks and free cells.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max + StacksOf(item).Sum(i => max - i.m_stack);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack);
    }

    // Tops up the stacks of the same kind, then takes a free cell; false (nothing changed) when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData s in StacksOf(item).ToList())
        {
            int n = Mathf.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack <= 0) { Changed(); return true; }
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > 0 && FindEmptySlot(out Vector2i pos))
        {
            ItemDrop.ItemData put = item.m_stack > max ? item.Clone() : item;
            put.m_gridPos = pos;
            m_inventory.Add(put);
            if (put == item) break;
            put.m_stack = max;
            item.m_stack -= max;
        }
        Changed();
        return true;
    }

    // `amount` of a prefab's item, made fresh.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || !CanAddItem(drop.m_itemData, amount)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.m_shared.m_maxDurability;
        return AddItem(item);
    }

    // An item made by name (as ObjectDB knows it) with its quality, variant and crafter; null when it does not fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.m_shared.m_maxDurability;
        if (!FindEmptySlot(out Vector2i pos)) return null;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes `amount` of the items with this shared name, smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    // Every item by its prefab name with its stack, slot, quality, crafter and custom data.
    public void Save(ZPackage pkg)
    {
        List<ItemDrop.ItemData> items = m_inventory.Where(i => i.m_dropPrefab).ToList();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData i in items)
        {
            pkg.Write(i.m_dropPrefab.name);
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos); pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName);
            pkg.Write(i.m_worldLevel); pkg.Write(i.m_cheated);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Replaces the contents with what Save wrote (items whose prefab this world lacks are left out).
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData i = drop ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            i.m_dropPrefab = prefab;
            i.m_stack = pkg.ReadInt(); i.m_durability = pkg.ReadSingle(); i.m_gridPos = pkg.ReadVector2i(); i.m_equipped = pkg.ReadBool();
            i.m_quality = pkg.ReadInt(); i.m_variant = pkg.ReadInt(); i.m_crafterID = pkg.ReadLong(); i.m_crafterName = pkg.ReadString();
            i.m_worldLevel = pkg.ReadInt(); i.m_cheated = pkg.ReadBool();
            i.m_customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (drop) m_inventory.Add(i);
        }
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}

// The item and recipe database.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) && go ? go : null;

    // The recipe that makes this kind of item.
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation : MonoBehaviour
{
    /// <summary>
    /// Only the name is kept in this stub; the game's crafting station also has a build range and a
    /// level raised by its extensions.
    /// </summary>
    public string m_name = "";
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// Something that can be built.
public partial class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // What quality level `qualityLevel` costs: the base amount for level 1, the per-level amount above.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}
