// Stand-in for the game's built pieces, containers, wards, beds, tombstones, traders, their GUIs and effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// The ZDO of a networked component's object (null when it has none or it is not live).
internal static class NetOf
{
    public static ZDO Zdo(Component c, ref ZNetView nview)
    {
        if (!nview && c) nview = c.GetComponentInParent<ZNetView>(true);
        return nview && nview.IsValid() ? nview.GetZDO() : null;
    }
}

// A built piece's health (kept in the ZDO); at zero it breaks.
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    private ZNetView m_nview;
    private float m_healthNow = -1f;

    public float GetHealth()
    {
        ZDO zdo = NetOf.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetFloat("health", m_health) : m_healthNow < 0f ? m_health : m_healthNow;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null) return;
        // Only the hit's raw total is taken from health in this stub; the game first scales each
        // damage type by the piece's damage modifiers.
        float left = GetHealth() - hit.GetTotalDamage();
        ZDO zdo = NetOf.Zdo(this, ref m_nview);
        if (zdo != null) zdo.Set("health", left); else m_healthNow = left;
        if (left > 0f) return;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

// A chest: its inventory lives in the ZDO ("items") so every process sees the same contents.
public partial class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 4, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private string m_loaded;
    private bool m_loading, m_inUse;

    private void Awake() { GetInventory(); }

    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(m_name, null, m_width, m_height);
            m_inventory.m_onChanged += Save;
        }
        string data = NetOf.Zdo(this, ref m_nview)?.GetString("items", "");
        if (!string.IsNullOrEmpty(data) && data != m_loaded)
        {
            m_loaded = data;
            m_loading = true;
            try { m_inventory.Load(new ZPackage(Convert.FromBase64String(data))); } finally { m_loading = false; }
        }
        return m_inventory;
    }

    private void Save()
    {
        ZDO zdo = NetOf.Zdo(this, ref m_nview);
        if (m_loading || zdo == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set("items", m_loaded = Convert.ToBase64String(pkg.GetArray()));
    }

    public bool IsInUse() => m_inUse || (NetOf.Zdo(this, ref m_nview)?.GetBool("InUse") ?? false);

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        NetOf.Zdo(this, ref m_nview)?.Set("InUse", inUse);
    }

    // A private chest opens only for whoever built it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        long creator = NetOf.Zdo(this, ref m_nview)?.GetLong(ZDOVars.s_creator) ?? 0L;
        return m_privacy != PrivacySetting.Private || creator == 0L || creator == playerID;
    }
}

// A ward: while enabled, only its creator and the permitted may build or open things within its radius.
public partial class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public MeshRenderer m_model;
    public GameObject m_connectEffect;
    private ZNetView m_nview;
    private bool m_enabledLocal = true;
    private string m_permittedLocal = "";

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    private ZDO Zdo => NetOf.Zdo(this, ref m_nview);
    private bool IsEnabled() => Zdo?.GetBool("enabled", m_enabledLocal) ?? m_enabledLocal;
    public void SetEnabled(bool on) { m_enabledLocal = on; Zdo?.Set("enabled", on); }
    public long GetCreator() => Zdo?.GetLong(ZDOVars.s_creator, 0L) ?? 0L;
    // Placed: on, and naming who built it.
    public void Setup(string creatorName) { Zdo?.Set("creatorName", creatorName); SetEnabled(true); }
    private string Permitted => Zdo?.GetString("permitted", m_permittedLocal) ?? m_permittedLocal;
    public bool IsPermitted(long playerID) => Permitted.Split(',').Contains(playerID.ToString());

    public void AddPermitted(long playerID)
    {
        if (IsPermitted(playerID)) return;
        m_permittedLocal = Permitted.Length == 0 ? playerID.ToString() : Permitted + "," + playerID;
        Zdo?.Set("permitted", m_permittedLocal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocalAccess()
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return me != 0L && (me == GetCreator() || IsPermitted(me));
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(point, transform.position) < m_radius + radius;

    // False when an enabled ward covers the point and the local player has no access to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a && a.IsEnabled() && a.IsInside(point, radius) && !a.HaveLocalAccess());
}

// A bed: the first to use it owns it; its owner's use sets the spawn point there.
public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;
    private long m_ownerLocal;
    private string m_ownerNameLocal = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public Vector3 GetSpawnPoint() => m_spawnPoint ? m_spawnPoint.position : transform.position;
    private long GetOwner() => NetOf.Zdo(this, ref m_nview)?.GetLong("owner", m_ownerLocal) ?? m_ownerLocal;
    private string GetOwnerName() => NetOf.Zdo(this, ref m_nview)?.GetString("ownerName", m_ownerNameLocal) ?? m_ownerNameLocal;

    public void SetOwner(long uid, string name)
    {
        m_ownerLocal = uid;
        m_ownerNameLocal = name ?? "";
        ZDO zdo = NetOf.Zdo(this, ref m_nview);
        if (zdo == null) return;
        zdo.Set("owner", uid);
        zdo.Set("ownerName", m_ownerNameLocal);
    }

    /// <summary>
    /// In this stub the exposure, fire and wet checks always pass; the game refuses sleep when the
    /// bed lacks a roof, no fire is near, or the player is wet.
    /// </summary>
    private bool CheckExposure(Player human) => true;
    private bool CheckEnemies(Player human) => !Character.GetAllCharacters().Any(c => c && c.m_faction == Character.Faction.Monsters && !c.IsTamed()
        && Vector3.Distance(c.transform.position, transform.position) < 10f) || Refuse(human, "$msg_bedenemiesnearby");
    private bool CheckFire(Player human) => true;
    private bool CheckWet(Player human) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => (GetOwner() == 0L ? "" : GetOwnerName() + "'s ") + "$piece_bed";
    public string GetHoverName() => "$piece_bed";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player)) return false;
        if (GetOwner() == 0L) SetOwner(player.GetPlayerID(), player.GetPlayerName());
        if (GetOwner() != player.GetPlayerID()) return Refuse(player, "$msg_notyourbed");
        return IsCurrent() ? Sleep(player) : SetSpawn(player);
    }
}

// What a dead player leaves: a container that remembers its owner.
public partial class TombStone : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView m_nview;
    private long m_ownerLocal;
    private string m_ownerNameLocal = "";

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private long GetOwner() => NetOf.Zdo(this, ref m_nview)?.GetLong("owner", m_ownerLocal) ?? m_ownerLocal;
    public string GetOwnerName() => NetOf.Zdo(this, ref m_nview)?.GetString("ownerName", m_ownerNameLocal) ?? m_ownerNameLocal;
    public string GetHoverText() => GetOwnerName();
    public string GetHoverName() => GetOwnerName();
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerLocal = ownerUID;
        m_ownerNameLocal = ownerName ?? "";
        ZDO zdo = NetOf.Zdo(this, ref m_nview);
        if (zdo == null) return;
        zdo.Set("owner", ownerUID);
        zdo.Set("ownerName", m_ownerNameLocal);
    }

    // Opens the tomb's container for the user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Container c = GetComponent<Container>();
        if (hold || !c || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(c, 1);
        return true;
    }
}

public partial class Trader : MonoBehaviour
{
    public string m_name = "";
    public float m_dialogHeight = 2f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomStartTrade = new List<string>(), m_randomBuy = new List<string>(), m_randomSell = new List<string>(),
        m_randomTalk = new List<string>(), m_randomGreets = new List<string>(), m_randomGoodbye = new List<string>();
    public EffectList m_randomGreetFX = new EffectList(), m_randomGoodbyeFX = new EffectList();
    private Animator m_animator;

    // The wares whose global key (if any) the world has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey))).ToList();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_tooltip = "", m_name = "", m_buyKey = "", m_incrementKey = "";
    }
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private Trader m_trader;
    private void Awake() { instance = this; }
    public void Show(Trader trader) { m_trader = trader; FillList(); }
    public void Hide() => m_trader = null;
    public bool IsOpen() => m_trader;
}

// The inventory window (with the opened container) and crafting.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    public void SetCraftRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem) { m_craftRecipe = recipe; m_craftUpgradeItem = upgradeItem; }

    // Crafts the selected recipe: takes its resources and adds the item, made by the player (or raises the upgrade item's quality).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe r = m_craftRecipe;
        if (!r || !r.m_item || player == null) return;
        Inventory inv = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (r.m_resources.Any(q => q.m_resItem && inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) < q.GetAmount(quality))) return;
        foreach (Piece.Requirement q in r.m_resources)
            if (q.m_resItem) inv.RemoveItem(q.m_resItem.m_itemData.m_shared.m_name, q.GetAmount(quality));
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else inv.AddItem(r.m_item.name, r.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
    }
}

public partial class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public string m_name = "Sign";
    public string m_defaultText = "";
    public int m_characterLimit = 50;
    public TMPro.TMP_Text m_textWidget;
    private ZNetView m_nview;
    private string m_textLocal;

    public string GetText() => NetOf.Zdo(this, ref m_nview)?.GetString("text", m_textLocal ?? m_defaultText) ?? m_textLocal ?? m_defaultText;

    public void SetText(string text)
    {
        if (m_characterLimit > 0 && text != null && text.Length > m_characterLimit) text = text.Substring(0, m_characterLimit);
        m_textLocal = text;
        NetOf.Zdo(this, ref m_nview)?.Set("text", text);
        if (m_textWidget) m_textWidget.text = text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    // Asks for the sign's new text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !TextInput.instance) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => m_name;
}

public partial class TextViewer : MonoBehaviour
{
    public enum Style { Normal, Intro, Rune }
    public static TextViewer instance;
    private string m_topic, m_text;
    private Style m_style;
    private void Awake() { instance = this; }
    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_style = style; m_topic = topic; m_text = text;
        // The text only goes to the console in this stub, and autoHide is ignored; the game shows
        // it in an on-screen panel.
        System.Console.WriteLine("[" + style + "] " + Localization.instance.Localize(topic) + "\n" + Localization.instance.Localize(text));
    }
    public bool IsVisible() => m_text != null;
    public void Hide() => m_text = null;
}

// The text box that asks for a sign's (or board's) text.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queue;
    private string m_topic;
    private int m_charLimit;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_queue != null;
    /// <summary>
    /// This stub only records the request and shows nothing; the game opens an input field whose
    /// result goes back to the receiver.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queue = sign; m_topic = topic; m_charLimit = charLimit; }
}

public partial class Incinerator : MonoBehaviour
{
    public Container m_container;
    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public ItemDrop m_defaultResult;
    public EffectList m_leverEffects = new EffectList();
    public float m_effectDelayMin = 1f, m_effectDelayMax = 2f;
    public GameObject m_lightingAOEs;
    private bool isInUse;

    // Burns the container's items into their conversions (the rest into the default result).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestIncinerate(long uid)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        if (isInUse || !m_container || m_container.IsInUse()) { m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", 0); return; }
        Inventory inv = m_container.GetInventory();
        if (inv.NrOfItems() == 0) { m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", 3); return; }
        var results = new List<(GameObject, int)>();
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            IncineratorConversion c = m_conversions.FirstOrDefault(k => k.m_requirements.Any(q => q.m_resItem && q.m_resItem.m_itemData.m_shared.m_name == item.m_shared.m_name));
            if (c != null && c.m_result) results.Add((c.m_result.gameObject, c.m_resultAmount * item.m_stack));
            else if (m_defaultResult) results.Add((m_defaultResult.gameObject, item.m_stack));
        }
        inv.RemoveAll();
        foreach ((GameObject prefab, int n) in results) inv.AddItem(prefab, n);
        m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", 1);
    }

    [Serializable]
    public class IncineratorConversion
    {
        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
        public int m_priority;
        public bool m_requireOnlyOneIngredient;
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

// A smoke puff: lives m_ttl seconds, fading in its last m_fadetime.
public partial class Smoke : MonoBehaviour
{
    private static List<Smoke> s_smoke = new List<Smoke>();
    public float m_ttl = 10f;
    public float m_fadetime = 3f;
    private float m_time;
    private bool m_fadeTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { s_smoke.Add(this); }
    private void OnDestroy() { s_smoke.Remove(this); }

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time > m_ttl) Destroy(gameObject);
    }

    public static int GetTotalSmoke() => s_smoke.Count;

    // Starts the fade of the oldest puff not already fading.
    public static void FadeOldest()
    {
        Smoke oldest = s_smoke.Where(s => s && !s.m_fadeTimer).OrderByDescending(s => s.m_time).FirstOrDefault();
        if (oldest) oldest.StartFadeOut();
    }

    public void StartFadeOut()
    {
        m_fadeTimer = true;
        m_time = Mathf.Max(m_time, m_ttl - m_fadetime);
    }
}

// Puffs a smoke prefab every m_interval seconds.
public partial class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    private float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_time = 0f; }

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time > m_interval) { m_time = 0f; Spawn(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        if (m_smokePrefab) Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}

// Prefabs (sounds, particles) made together at a spot.
[Serializable]
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes each enabled effect (of the variant, if one is given) at the spot; a lifetime above 0 removes them after it.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, float lifetime = 0f) =>
        m_effectPrefabs.Where(e => e != null && e.m_enabled && e.m_prefab && (variant < 0 || e.m_variant < 0 || e.m_variant == variant))
            .Select(e => Instantiate(e, basePos, baseRot, baseParent, scale, lifetime)).ToArray();

    private static GameObject Instantiate(EffectData e, Vector3 pos, Quaternion rot, Transform parent, float scale, float lifetime)
    {
        GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, pos, rot);
        if (parent && e.m_attach) go.transform.SetParent(parent, true);
        if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
        if (lifetime > 0f) UnityEngine.Object.Destroy(go, lifetime);
        return go;
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }
}

// What a destroyed thing drops: each entry with its weight and stack range.
[Serializable]
public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }
}

public partial class TreeBase : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public partial class MineRock5 : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public partial class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public partial class Destructible : MonoBehaviour { public GameObject m_spawnWhenDestroyed; }
public partial class Chair : MonoBehaviour { }
public partial class ItemStand : MonoBehaviour { public List<ItemDrop> m_supportedItems = new List<ItemDrop>(); }

// Where an offering (boss items) summons a boss.
public partial class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public ItemDrop m_itemPrefab;
    public bool m_useItemStands;
}

// The in-game menu (Escape).
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

// Keeps a placed object on the ground (no terrain here, so it stays where it is put).
public partial class SnapToGround : MonoBehaviour { }
