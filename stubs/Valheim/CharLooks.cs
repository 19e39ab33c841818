// Stand-in for the game's worn-equipment display, animation sync, animation events and the camera shake.
using System.Runtime.CompilerServices;
using UnityEngine;

// What a character shows it wears: item hashes set by the owner travel in its ZDO; the shown state follows each frame.
public partial class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    private ZNetView m_nview;
    private int m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_shoulderItemVariant, m_hairItem, m_beardItem, m_modelIndex;
    private int m_currentChestItemHash, m_currentLegItemHash;
    private Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private ZDO OwnZdo => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;
    private ZDO OthersZdo => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO() : null;

    private void Set(ref int field, string key, int value) { field = value; OwnZdo?.Set(key, value); }

    public void SetHelmetItem(int hash) => Set(ref m_helmetItem, "helmetItem", hash);
    public void SetChestItem(int hash) => Set(ref m_chestItem, "chestItem", hash);
    public void SetLegItem(int hash) => Set(ref m_legItem, "legItem", hash);
    public void SetShoulderItem(int hash, int variant, int quality) { Set(ref m_shoulderItem, "shoulderItem", hash); Set(ref m_shoulderItemVariant, "shoulderItemVariant", variant); }
    public void SetHairItem(int hash) => Set(ref m_hairItem, "hairItem", hash);
    public void SetBeardItem(int hash) => Set(ref m_beardItem, "beardItem", hash);
    public void SetModel(int index) => Set(ref m_modelIndex, "modelIndex", index);
    public int GetModelIndex() => m_modelIndex;
    public void SetSkinColor(Vector3 color) { m_skinColor = color; OwnZdo?.Set("skinColor", color); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; OwnZdo?.Set("hairColor", color); }

    private void LateUpdate()
    {
        ZDO z = OthersZdo;
        if (z != null)
        {
            m_helmetItem = z.GetInt("helmetItem"); m_chestItem = z.GetInt("chestItem"); m_legItem = z.GetInt("legItem");
            m_shoulderItem = z.GetInt("shoulderItem"); m_shoulderItemVariant = z.GetInt("shoulderItemVariant");
            m_hairItem = z.GetInt("hairItem"); m_beardItem = z.GetInt("beardItem"); m_modelIndex = z.GetInt("modelIndex");
            m_skinColor = z.GetVec3("skinColor", m_skinColor); m_hairColor = z.GetVec3("hairColor", m_hairColor);
        }
        // Only the chest and leg pieces are redrawn here. The game also swaps the shown helmet,
        // shoulder piece, hair, beard and body model.
        SetChestEquipped(m_chestItem);
        SetLegEquipped(m_legItem);
    }

    // True when the shown chest piece changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash) return false;
        m_currentChestItemHash = hash;
        Paint("_ChestTex", hash);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash) return false;
        m_currentLegItemHash = hash;
        Paint("_LegsTex", hash);
        return true;
    }
}

// Plays animation triggers on every copy of the object.
public partial class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_nview != null) m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
        else RPC_SetTrigger(0L, name);
    }

    private void RPC_SetTrigger(long sender, string name) { if (m_animator) m_animator.SetTrigger(name); }
}

// Sits on a creature's animated model; after each frame's animation it turns the head toward where the creature looks.
public partial class CharacterAnimEvent : MonoBehaviour
{
    public Transform m_head;
    private Character m_character;

    private void Awake() => m_character = GetComponentInParent<Character>();

    private void LateUpdate() => CustomLateUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomLateUpdate()
    {
        // Here the head just copies the body's facing. The game turns the head toward the
        // character's look direction.
        if (m_head && m_character) m_head.rotation = m_character.transform.rotation;
    }
}

// The player's camera; shakes near it add up and fade slowly (a tenth a second).
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_shake;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(Vector3 point, float range, float strength, bool continuous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d < range) m_shake = Mathf.Max(m_shake, strength * (1f - d / range));
    }

    private void LateUpdate() => m_shake = Mathf.Max(0f, m_shake - Time.deltaTime * 0.1f);
}
