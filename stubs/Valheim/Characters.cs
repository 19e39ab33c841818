// Stand-in for the game's characters, creatures, AI, equipment and damage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }

// A living thing: health, level and tameness live in its ZDO (or locally without one); moves by its move direction.
public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, Animals, Monsters, Bosses }
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.Animals;
    public bool m_boss;
    public float m_health = 10f, m_walkSpeed = 2f, m_speed = 4f, m_runSpeed = 7f, m_turnSpeed = 300f, m_runTurnSpeed = 300f;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    private Rigidbody m_body;
    private HitData m_lastHit;
    private Vector3 m_moveDir;
    private bool m_run;
    private float m_staggerTimer;
    private float m_localHealth = -1f;
    private int m_localLevel = 1;
    private bool m_localTamed;

    protected ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    protected bool Owned => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
        if (m_nview == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<Vector3>("Stagger", RPC_Stagger);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public float GetMaxHealth() => m_health;
    public float GetHealth() { ZDO z = Zdo; return z != null ? z.GetFloat("health", m_health) : m_localHealth < 0f ? m_health : m_localHealth; }
    public void SetHealth(float health) { health = Mathf.Max(0f, health); ZDO z = Zdo; if (z != null) z.Set("health", health); else m_localHealth = health; }
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public bool IsDead() => GetHealth() <= 0f;
    public int GetLevel() { ZDO z = Zdo; return z != null ? z.GetInt("level", 1) : m_localLevel; }
    public void SetLevel(int level) { ZDO z = Zdo; if (z != null) z.Set("level", level); else m_localLevel = level; }
    public bool IsTamed() { ZDO z = Zdo; return z != null ? z.GetBool("tamed", false) : m_localTamed; }
    public void SetTamed(bool tamed) { ZDO z = Zdo; if (z != null) z.Set("tamed", tamed); else m_localTamed = tamed; }
    public ZDOID GetZDOID() { ZDO z = Zdo; return z != null ? z.m_uid : ZDOID.None; }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => IsTamed() ? GetHoverName() + " (tame)" : "";

    // Creatures have no screen: only the player shows messages.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false) { }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    internal void SetRun(bool run) => m_run = run;

    private void FixedUpdate() { if (Owned) UpdateMotion(); }

    // Walks (or runs) along the move direction and turns toward it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion()
    {
        float dt = Time.deltaTime;
        // In this stub the transform is moved directly, with no ground check. The game's character
        // moves through its rigidbody's velocity.
        if (m_staggerTimer > 0f) { m_staggerTimer -= dt; return; }
        Vector3 dir = m_moveDir; dir.y = 0f;
        if (dir.sqrMagnitude < 1e-4f || IsDead()) return;
        dir = Vector3.ClampMagnitude(dir, 1f);
        transform.position += dir * (m_run ? m_runSpeed : m_speed) * dt;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), (m_run ? m_runTurnSpeed : m_turnSpeed) * dt);
    }

    // A hit goes to the owner of the character, who applies it.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !Owned || IsDead()) return;
        m_lastHit = hit;
        // The total damage is subtracted whole here. The game first applies the character's damage
        // resistances and blocking.
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        if (!m_baseAI) m_baseAI = GetComponent<BaseAI>();
        if (m_baseAI) m_baseAI.OnDamaged(damage, hit.GetAttacker());
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        Tameable tame = GetComponent<Tameable>();
        if (tame) tame.OnDeath();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Stagger", forceDirection);
        else RPC_Stagger(0L, forceDirection);
    }

    // A staggered character stops for a second, knocked a step along the force.
    private void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (!Owned || IsDead()) return;
        m_staggerTimer = 1f;
        m_moveDir = Vector3.zero;
        forceDirection.y = 0f;
        transform.position += forceDirection.normalized * 0.3f;
    }
}

// A character that carries an inventory, wears equipment and attacks with its weapon.
public partial class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    private ItemDrop.ItemData m_rightItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem;
    internal Transform m_attachPoint;
    internal bool m_attached, m_attachedToBed;
    private Vector3 m_detachOffset;
    private float m_attackTimer;

    protected override void Awake() { base.Awake(); m_visEquipment = GetComponent<VisEquipment>(); }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            default: return ref m_rightItem;
        }
    }

    private static bool Wearable(ItemDrop.ItemData item) => item != null
        && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!Wearable(item)) return false;
        // Any item that is not armour goes to the right hand in this stub, with no left-hand or
        // two-handed rule, and triggerEquipEffects is ignored. The game handles both hands and
        // plays the equip effects.
        ref ItemDrop.ItemData slot = ref Slot(item.m_shared.m_itemType);
        if (slot != null && slot != item) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref ItemDrop.ItemData slot = ref Slot(item.m_shared.m_itemType);
        if (slot == item) slot = null;
        item.m_equipped = false;
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Slot(item.m_shared.m_itemType) == item;

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    // Shows the worn pieces on the body.
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, 1);
    }

    // Consumables are eaten, wearables put on or taken off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (inventory == null) inventory = m_inventory;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveItem(item, 1);
            if (m_consumeItemEffects != null) m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            Message(MessageHud.MessageType.Center, "Used " + Localization.instance.Localize(item.m_shared.m_name));
        }
        else if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    // Swings the current weapon; a target given is hit with the weapon's damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || m_attached || m_attackTimer > 0f) return false;
        m_attackTimer = 0.6f;
        PlayAttackAnimation();
        if (target && !target.IsDead())
        {
            Vector3 dir = target.transform.position - transform.position;
            // In this stub the damage lands on the target as soon as the attack starts. In the
            // game, the weapon's attack animation and hit checks deal it.
            target.Damage(new HitData
            {
                m_damage = m_rightItem != null ? m_rightItem.m_shared.m_damages : new HitData.DamageTypes { m_blunt = 2f },
                m_attacker = GetZDOID(), m_point = target.transform.position, m_dir = dir.normalized
            });
        }
        return true;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = attachPoint != null;
        m_attachPoint = attachPoint;
        m_attachedToBed = isBed;
        m_detachOffset = detachOffset;
        SetMoveDir(Vector3.zero);
        if (m_attached) transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        m_attached = m_attachedToBed = false;
        m_attachPoint = null;
    }

    private void LateUpdate()
    {
        if (m_attackTimer > 0f) m_attackTimer -= Time.deltaTime;
        if (!m_attached) return;
        if (!m_attachPoint) AttachStop();
        else transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }
}

// The player's character; the local one is m_localPlayer.
public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private string m_playerName = "";
    private float m_spawnTime = -1f, m_deathTime = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); s_players.Add(this); m_faction = Faction.Players; }

    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Player p in s_players)
        {
            if (!p) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < maxRange) { maxRange = d; best = p; }
        }
        return best;
    }

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player p in s_players)
            if (p && Vector3.Distance(p.transform.position, point) < range) p.Message(type, msg, 0, icon);
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        ZDO z = Zdo;
        if (z != null) { z.Set("playerID", playerID); z.Set("playerName", name); }
    }

    public long GetPlayerID() { ZDO z = Zdo; return z != null ? z.GetLong("playerID", m_playerID) : m_playerID; }
    public string GetPlayerName() { ZDO z = Zdo; return z != null ? z.GetString("playerName", m_playerName) : m_playerName; }
    public override string GetHoverName() => GetPlayerName();
    public override bool IsPlayer() => true;
    public bool InBed() => m_attached && m_attachedToBed;

    // The local player reads it on screen; another player's game gets it sent.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false)
    {
        if (this == m_localPlayer) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
        else if (Zdo != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Zdo.GetOwner(), "ShowMessage", (int)type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_spawnTime = Time.time;

    protected override void OnDeath() { m_deathTime = Time.time; if (this == m_localPlayer) CreateTombStone(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) => base.SetupVisEquipment(visEq, isRagdoll);

    // Enough of each resource in the inventory (at least one of each when almost).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (!piece) return false;
        // Here IsKnown always passes and no crafting station is needed. The game also checks known
        // materials and a nearby station.
        if (mode == RequirementMode.IsKnown || piece.m_resources == null) return true;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r == null || !r.m_resItem) continue;
            int have = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have == 0 : have < r.m_amount) return false;
        }
        return true;
    }
}

// A player's profile: name, id, stats, cheats used and the bed spawn point.
public partial class PlayerProfile
{
    public bool m_usedCheats;
    public PlayerStats[] m_playerStats = { new PlayerStats() };
    private readonly string m_playerName;
    private readonly long m_playerID;
    private Vector3 m_customSpawnPoint;
    private bool m_haveCustomSpawnPoint;

    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
    }

    // The id follows from the name, so the same character keeps it between runs.
    public PlayerProfile(string name) { m_playerName = name ?? ""; m_playerID = 1L + (uint)m_playerName.GetStableHashCode(); }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public float GetStat(PlayerStatType type) => m_playerStats[0].m_stats.TryGetValue(type, out float v) ? v : 0f;
    public void IncrementStat(PlayerStatType type, float amount = 1f) => m_playerStats[0].m_stats[type] = GetStat(type) + amount;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; m_haveCustomSpawnPoint = true; }
}

public enum PlayerStatType { TimeInBase = 37, TimeOutOfBase = 38 }

// A blow: its damage by kind, where and from which way it landed, and who dealt it.
public partial class HitData
{
    public enum HitType { Undefined, Melee, Ranged, Environment }

    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// The frost, lightning, poison and spirit damage that the game's hits carry are left out
        /// here.
        /// </summary>
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance && !m_attacker.IsNone() ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    public void Serialize(ZPackage pkg)
    {
        DamageTypes d = m_damage;
        // Only the damages, point, direction, attacker and hit type are sent here. The game's hit
        // carries more fields, such as push force and tool tier.
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire }) pkg.Write(f);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_attacker); pkg.Write((int)m_hitType);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle()
        };
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_attacker = pkg.ReadZDOID(); m_hitType = (HitType)pkg.ReadInt();
    }
}
