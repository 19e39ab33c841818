// Stand-in for the game's building: placing a piece at its station, its creator, blows on built pieces, a ward's switch.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece
{
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
}

public partial class CraftingStation
{
    public float m_rangeBuild = 20f;

    // A live station of that name within its building range of the point.
    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        Object.FindObjectsOfType<CraftingStation>().Any(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public partial class Player
{
    // The build key: a piece of the tool's table placed at a spot, when reachable, allowed there, at its station and paid for.
    public bool PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        string refusal = Vector3.Distance(position, transform.position) > 8f ? "Too far away"
            : piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position) ? "$msg_missingstation"
            : !PrivateArea.CheckAccess(position) ? "$msg_privatezone"
            : !HaveRequirements(piece, RequirementMode.CanBuild) ? "$msg_missingrequirement" : null;
        if (refusal != null) { Message(MessageHud.MessageType.Center, refusal); return false; }
        ConsumeResources(piece.m_resources, 0);
        Piece placed = Instantiate(piece.gameObject, position, rotation).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        placed.GetComponent<PrivateArea>()?.Setup(GetPlayerName());
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement r in requirements)
            if (r != null && r.m_resItem) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel));
    }
}

public partial class WearNTear
{
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    // A blow goes to the piece's owner, who applies it.
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }
}

public partial class Humanoid
{
    // A swing at a built piece instead of a character.
    internal bool Strike(WearNTear piece)
    {
        if (IsDead() || m_attached || m_attackTimer > 0f || !piece) return false;
        m_attackTimer = 0.6f;
        piece.Damage(new HitData
        {
            m_damage = m_rightItem != null ? m_rightItem.m_shared.m_damages : new HitData.DamageTypes { m_blunt = 2f },
            m_attacker = GetZDOID(), m_point = piece.transform.position, m_dir = (piece.transform.position - transform.position).normalized,
            m_hitType = HitData.HitType.Melee
        });
        return true;
    }
}

public partial class MonsterAI
{
    // A built piece within reach that stands between this creature and where it is going.
    private WearNTear InTheWay(Vector3 target)
    {
        Vector3 way = target - transform.position;
        way.y = 0f;
        return Object.FindObjectsOfType<WearNTear>().FirstOrDefault(w =>
        {
            Vector3 d = w.transform.position - transform.position;
            d.y = 0f;
            return d.magnitude < 2f && d.magnitude < way.magnitude && Vector3.Dot(d.normalized, way.normalized) > 0.5f;
        });
    }
}

public partial class PrivateArea : Interactable, Hoverable
{
    // Its creator switches it on and off; while it is off, others put themselves on its list.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player p)) return false;
        if (p.GetPlayerID() == GetCreator()) SetEnabled(!IsEnabled());
        else if (IsEnabled()) { p.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        else AddPermitted(p.GetPlayerID());
        p.Message(MessageHud.MessageType.Center, GetHoverText());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => string.Format("{0} ({1}, {2:0} m, {3} on its list)", m_name, IsEnabled() ? "on" : "off", m_radius,
        Permitted.Split(',').Count(s => s.Length > 0));
}
