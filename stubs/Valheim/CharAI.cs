// Stand-in for the game's creature brains, taming, breeding, growing up, saddles and death drops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The common brain: run by the owner each physics step, it steers its character through the move direction.
public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_hearRange = 20f, m_randomMoveRange = 10f, m_randomMoveInterval = 5f;
    public bool m_afraidOfFire, m_avoidLand;
    public EffectList m_alertedEffects = new EffectList();
    protected Character m_character;
    protected ZNetView m_nview;
    private float m_timeSinceHurt = 9999f;
    private bool m_alerted;
    private Vector3 m_spawnPoint, m_randomMoveTarget, m_patrolPoint;
    private bool m_patrol;
    private float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_randomMoveTarget = transform.position;
    }

    private bool Owned => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    private void FixedUpdate()
    {
        if (Owned && m_character && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    // The part every brain shares: regeneration and the hurt clock; the move direction is cleared for this step.
    public virtual bool UpdateAI(float dt)
    {
        if (!m_character || !Owned) return false;
        UpdateRegeneration(dt);
        m_timeSinceHurt += dt;
        m_character.SetMoveDir(Vector3.zero);
        return true;
    }

    private void UpdateRegeneration(float dt)
    {
        if (m_timeSinceHurt < 10f || !m_character || m_character.IsDead()) return;
        float max = m_character.GetMaxHealth();
        if (m_character.GetHealth() < max) m_character.SetHealth(Mathf.Min(max, m_character.GetHealth() + max * 0.02f * dt));
    }

    public bool IsAlerted() => m_alerted;

    protected virtual void SetAlerted(bool alert)
    {
        if (alert && !m_alerted && m_alertedEffects != null) m_alertedEffects.Create(transform.position, transform.rotation);
        m_alerted = alert;
    }

    internal virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    protected float TimeSinceHurt => m_timeSinceHurt;

    // Steers toward the point; true once within dist of it (on the ground plane).
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (!m_character) return false;
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.magnitude <= dist) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        return false;
    }

    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from; away.y = 0f;
        if (away.sqrMagnitude < 1e-4f) away = transform.forward;
        MoveTo(dt, transform.position + away.normalized * 10f, 1f, true);
        return true;
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(d);
    }

    protected void Follow(GameObject go, float dt)
    {
        if (!go) return;
        float d = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, d > 10f);
    }

    // Wanders to a random spot around the patrol point (or where it was spawned), a new one every few seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        Vector3 center = GetPatrolPoint(out Vector3 patrol) ? patrol : m_spawnPoint;
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = center + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 1f, false);
    }

    private bool GetPatrolPoint(out Vector3 point)
    {
        ZDO z = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (z != null) { m_patrol = z.GetBool("patrol", m_patrol); m_patrolPoint = z.GetVec3("patrolPoint", m_patrolPoint); }
        point = m_patrolPoint;
        return m_patrol;
    }

    internal void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("patrol", true); m_nview.GetZDO().Set("patrolPoint", point); }
    }
}

// The brain of monsters and of tameable animals: fights its target, eats, follows its leader or wanders.
public partial class MonsterAI : BaseAI
{
    public float m_fleeIfLowHealth, m_consumeRange = 2f, m_consumeSearchRange = 10f, m_wakeupRange = 5f;
    public bool m_fleeIfNotAlerted, m_enableHuntPlayer = true, m_attackPlayerObjects = true, m_sleeping, m_noiseWakeup;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public Action<ItemDrop> m_onConsumedItem;
    private Character m_targetCreature;
    private GameObject m_follow;
    private ItemDrop m_consumeTarget;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping)
        {
            if (Player.GetClosestPlayer(transform.position, m_wakeupRange) || IsAlerted()) m_sleeping = false;
            return true;
        }
        // A dead target is dropped, and so is a player once this one is tame.
        if (m_targetCreature && (m_targetCreature.IsDead() || (m_character.IsTamed() && m_targetCreature.IsPlayer()))) m_targetCreature = null;
        // Only players are hunted here. In the game, monsters pick any enemy by faction, not just
        // the closest player.
        if (!m_targetCreature && m_enableHuntPlayer && !m_character.IsTamed())
        {
            Player p = Player.GetClosestPlayer(transform.position, m_viewRange);
            if (p && !p.IsDead()) { m_targetCreature = p; SetAlerted(true); }
        }
        if (!m_targetCreature && m_character.IsTamed()) m_targetCreature = ClosestWild();
        if (m_targetCreature)
        {
            if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth) return Flee(dt, m_targetCreature.transform.position);
            // A built piece in its way is struck down first.
            if (m_attackPlayerObjects && m_character is Humanoid brute && InTheWay(m_targetCreature.transform.position) is WearNTear wall && wall)
            {
                LookAt(wall.transform.position);
                brute.Strike(wall);
                return true;
            }
            if (MoveTo(dt, m_targetCreature.transform.position, 1.5f, true))
            {
                LookAt(m_targetCreature.transform.position);
                if (m_character is Humanoid h) h.StartAttack(m_targetCreature, false);
            }
            return true;
        }
        if (UpdateConsumeItem(dt)) return true;
        if (m_follow) { Follow(m_follow, dt); return true; }
        IdleMovement(dt);
        return true;
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker && attacker != m_character && !(m_character.IsTamed() && attacker.IsPlayer())) m_targetCreature = attacker;
    }

    // A hungry one walks to the nearest food it likes lying on the ground and eats one of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateConsumeItem(float dt)
    {
        Tameable tame = GetComponent<Tameable>();
        if (m_consumeItems == null || m_consumeItems.Count == 0 || (tame && !tame.IsHungry())) return false;
        if (!m_consumeTarget) m_consumeTarget = FindFood();
        if (!m_consumeTarget) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            ItemDrop food = m_consumeTarget;
            m_consumeTarget = null;
            if (food.RemoveOne() && m_onConsumedItem != null) m_onConsumedItem(food);
        }
        return true;
    }

    private ItemDrop FindFood()
    {
        ItemDrop best = null;
        float bestDist = m_consumeSearchRange;
        foreach (ItemDrop item in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
        {
            string name = Utils.GetPrefabName(item.gameObject);
            if (!m_consumeItems.Exists(c => c && c.name == name)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d < bestDist) { bestDist = d; best = item; }
        }
        return best;
    }
}

// The brain of skittish animals: wanders, and runs from the nearest player for a while after being hurt.
public partial class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (IsAlerted() && TimeSinceHurt > 20f) SetAlerted(false);
        Player p = IsAlerted() ? Player.GetClosestPlayer(transform.position, m_viewRange) : null;
        if (p) Flee(dt, p.transform.position);
        else IdleMovement(dt);
        return true;
    }
}

// Taming: a wild one fed by its brain counts down its taming time while fed; a tame one follows or stays, and wears a saddle.
public partial class Tameable : MonoBehaviour, Interactable
{
    public EffectList m_petEffect = new EffectList(), m_sootheEffect = new EffectList(), m_tamedEffect = new EffectList();
    public float m_fedDuration = 30f, m_tamingTime = 1800f;
    public bool m_startsTamed, m_commandable, m_dropSaddleOnDeath;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public Vector3 m_dropSaddleOffset = Vector3.up;
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;
    private float m_localFed = float.MinValue, m_localLeft = -1f;
    private bool m_localSaddle;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    private bool Owned => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    private static float Now => ZNet.instance ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_monsterAI) m_monsterAI.m_onConsumedItem += OnConsumedItem;
        if (m_startsTamed && m_character && Owned) m_character.SetTamed(true);
    }

    public bool IsTamed() => m_character && m_character.IsTamed();

    public bool IsHungry() { ZDO z = Zdo; float fed = z != null ? z.GetFloat("tameFed", float.MinValue) : m_localFed; return Now > fed + m_fedDuration; }

    private void OnConsumedItem(ItemDrop item)
    {
        if (!IsHungry()) return;
        ZDO z = Zdo;
        if (z != null) z.Set("tameFed", Now); else m_localFed = Now;
        if (m_sootheEffect != null) m_sootheEffect.Create(transform.position, transform.rotation);
    }

    private void Update()
    {
        if (m_saddle && m_saddle.gameObject.activeSelf != HaveSaddle()) m_saddle.gameObject.SetActive(HaveSaddle());
        if (!m_character || !Owned || m_character.IsTamed() || IsHungry()) return;
        ZDO z = Zdo;
        float left = (z != null ? z.GetFloat("tameLeft", m_tamingTime) : m_localLeft < 0f ? m_tamingTime : m_localLeft) - Time.deltaTime;
        if (z != null) z.Set("tameLeft", left); else m_localLeft = left;
        if (left <= 0f) Tame();
    }

    private void Tame()
    {
        if (!m_character || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        if (m_tamedEffect != null) m_tamedEffect.Create(transform.position, transform.rotation);
    }

    // A tap on a tame one: a commandable one follows the user or stays put, any other is petted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || !IsTamed()) return false;
        if (m_commandable && m_monsterAI)
        {
            bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
            m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
            if (!follow) m_monsterAI.SetPatrolPoint(transform.position);
            user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " follows you" : " stays here"));
            return true;
        }
        if (m_petEffect != null) m_petEffect.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " is happy");
        return true;
    }

    // Its saddle item, used on a tame one without a saddle, puts the saddle on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !user || !m_saddleItem || !m_saddle || !IsTamed() || HaveSaddle()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveItem(item, 1);
        SetSaddle(true);
        return true;
    }

    public bool HaveSaddle() { ZDO z = Zdo; return z != null ? z.GetBool("saddle", false) : m_localSaddle; }

    public void SetSaddle(bool enabled)
    {
        ZDO z = Zdo;
        if (z != null) z.Set("saddle", enabled); else m_localSaddle = enabled;
        if (m_saddle) m_saddle.gameObject.SetActive(enabled);
    }

    internal void OnDeath()
    {
        if (m_dropSaddleOnDeath && m_saddleItem && HaveSaddle())
            UnityEngine.Object.Instantiate(m_saddleItem.gameObject, transform.position + transform.rotation * m_dropSaddleOffset, Quaternion.identity);
    }
}

// A saddle: a rider sits at its attach point.
public partial class Sadle : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_hoverText = "";
    public string m_attachAnimation = "";
    public float m_maxUseRange = 10f, m_maxStamina = 100f;

    // True while a player sits in it (the creature's brain then leaves it to the rider).
    public bool UpdateRiding(float dt)
    {
        if (!m_attachPoint || !gameObject.activeInHierarchy) return false;
        return Player.GetAllPlayers().Exists(p => p && p.m_attached && p.m_attachPoint == m_attachPoint);
    }
}

// Breeding: a tame, fed one near a partner gains love; enough love makes it pregnant, and after a while an offspring comes.
public partial class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_updateInterval = 10f, m_totalCheckRange = 10f, m_partnerCheckRange = 3f, m_pregnancyChance = 0.5f, m_pregnancyDuration = 10f;
    public int m_maxCreatures = 4, m_requiredLovePoints = 4;
    private Character m_character;
    private Tameable m_tameable;
    private ZNetView m_nview;
    private float m_next, m_pregnantUntil = -1f;
    private int m_lovePoints;

    private void Awake() { m_character = GetComponent<Character>(); m_tameable = GetComponent<Tameable>(); m_nview = GetComponent<ZNetView>(); }

    private void Update()
    {
        if (Time.time < m_next || !m_offspring || !m_character) return;
        m_next = Time.time + m_updateInterval;
        if ((m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) || !m_character.IsTamed()) return;
        if (m_pregnantUntil >= 0f)
        {
            if (Time.time < m_pregnantUntil) return;
            m_pregnantUntil = -1f;
            GameObject child = Instantiate(m_offspring, transform.position + transform.forward * -1f, transform.rotation);
            Character c = child.GetComponent<Character>();
            if (c) { c.SetTamed(true); c.SetLevel(m_character.GetLevel()); }
            return;
        }
        if (m_tameable && m_tameable.IsHungry()) return;
        string kind = Utils.GetPrefabName(gameObject);
        int near = 0; bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || Utils.GetPrefabName(other.gameObject) != kind) continue;
            float d = Vector3.Distance(other.transform.position, transform.position);
            if (d < m_totalCheckRange) near++;
            if (other != m_character && d < m_partnerCheckRange) partner = true;
        }
        if (!partner || near >= m_maxCreatures || UnityEngine.Random.value > m_pregnancyChance) return;
        if (++m_lovePoints < m_requiredLovePoints) return;
        m_lovePoints = 0;
        m_pregnantUntil = Time.time + m_pregnancyDuration;
    }
}

// A young one turns into its grown form after its growing time.
public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;
    private float m_born;

    private static float Now => ZNet.instance ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_born = Now;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            if (m_nview.GetZDO().GetFloat("born", -1f) < 0f) m_nview.GetZDO().Set("born", m_born);
            m_born = m_nview.GetZDO().GetFloat("born", m_born);
        }
    }

    private void Update()
    {
        if (!m_grownPrefab || Now - m_born < m_growTime || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        Character young = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (grown && young) { grown.SetTamed(young.IsTamed()); grown.SetLevel(young.GetLevel()); }
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// What a creature leaves behind when it dies.
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;
    private bool m_dropsEnabled = true;

    private void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f, false);
    }

    // Rolls each drop's chance and amount (times the level, or one per player).
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d == null || !d.m_prefab || UnityEngine.Random.value > d.m_chance) continue;
            int n = d.m_onePerPlayer ? Player.GetAllPlayers().Count : UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier && !d.m_onePerPlayer) n *= Mathf.Max(1, level);
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool stayPut)
    {
        foreach (KeyValuePair<GameObject, int> d in drops)
            for (int i = 0; i < d.Value; i++)
            {
                Vector2 r = stayPut ? Vector2.zero : UnityEngine.Random.insideUnitCircle * dropArea;
                Instantiate(d.Key, centerPos + new Vector3(r.x, 0f, r.y), Quaternion.identity);
            }
    }
}
