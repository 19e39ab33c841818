// Stand-in for the game's furniture at work: a bed's spawn point and sleep, a chest's lid, the incinerator's lever and its answers.
using System;
using UnityEngine;

public partial class Bed
{
    private bool IsCurrent()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        return profile.HaveCustomSpawnPoint() && Vector3.Distance(GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 1f;
    }

    private bool SetSpawn(Player player)
    {
        if (!CheckExposure(player)) return false;
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(GetSpawnPoint());
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    // At night, with every check passed, the owner lies down on the spawn point.
    private bool Sleep(Player player)
    {
        if (!EnvMan.CanSleep()) return Refuse(player, "$msg_cantsleep");
        if (!CheckEnemies(player) || !CheckExposure(player) || !CheckFire(player) || !CheckWet(player)) return false;
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }

    private static bool Refuse(Player player, string msg)
    {
        player.Message(MessageHud.MessageType.Center, msg);
        return false;
    }
}

public partial class Container : Interactable, Hoverable
{
    // Opens the box in the inventory window, for those allowed here, while nobody else has it open.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player p) || !InventoryGui.instance) return false;
        string refusal = !CheckAccess(p.GetPlayerID()) || !PrivateArea.CheckAccess(transform.position) ? "$msg_cantopen" : IsInUse() ? "$msg_inuse" : null;
        if (refusal != null) { p.Message(MessageHud.MessageType.Center, refusal); return false; }
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (GetInventory().NrOfItems() == 0 ? " (empty)" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Open";
}

// A lever or button: using it calls what its owner hooked on it.
public partial class Switch : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public Func<Humanoid, bool> m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(user);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Pull";
}

public partial class Incinerator
{
    public Switch m_incinerateSwitch;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_incinerateSwitch) m_incinerateSwitch.m_onUse = OnIncinerate;
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestIncinerate", (sender, uid) => RPC_RequestIncinerate(uid));
        m_nview.Register<int>("RPC_IncinerateRespons", RPC_IncinerateRespons);
        m_nview.Register("RPC_AnimateLever", sender => Lever(-60f));
        m_nview.Register("RPC_AnimateLeverReturn", sender => Lever(0f));
    }

    // The lever asks the owner to burn, naming who is to hear the answer.
    private bool OnIncinerate(Humanoid user)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RequestIncinerate", ZDOMan.GetSessionID());
        return true;
    }

    private void RPC_IncinerateRespons(long sender, int response)
    {
        if (!Player.m_localPlayer) return;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            response == 0 ? "It is busy." : response == 3 ? "There is nothing inside." : "Everything inside burned.");
    }

    private void Lever(float angle)
    {
        if (m_incinerateSwitch) m_incinerateSwitch.transform.localRotation = Quaternion.Euler(angle, 0f, 0f);
    }
}

// An item lying on the ground shows its name and stack.
public partial class ItemDrop : Hoverable
{
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name) + " x"
        + (GetComponent<ZNetView>()?.GetZDO()?.GetInt("stack", m_itemData.m_stack) ?? m_itemData.m_stack);
}
