// Stand-in for the game's saddle as a rider meets it: what the crosshair shows on it, and climbing on or off with a tap.
using UnityEngine;

public partial class Sadle : Interactable, Hoverable
{
    private Character Mount => GetComponentInParent<Character>();

    private Player Rider => Player.GetAllPlayers().Find(p => p && p.m_attached && p.m_attachPoint == m_attachPoint);

    public string GetHoverName() => m_hoverText;

    public string GetHoverText() => m_hoverText + (Rider ? " (ridden by " + Rider.GetPlayerName() + ")" : "\n[E] Ride");

    // A tap on the saddle of a tame mount seats the user at its attach point; a second tap gets them off.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Character mount = Mount;
        if (hold || !user || !m_attachPoint || !gameObject.activeInHierarchy || !mount || !mount.IsTamed()) return false;
        if (user.m_attached && user.m_attachPoint == m_attachPoint) { user.AttachStop(); return true; }
        Player rider = Rider;
        if (rider && rider != user) { user.Message(MessageHud.MessageType.Center, rider.GetPlayerName() + " is riding it"); return false; }
        user.AttachStart(m_attachPoint, mount.gameObject, true, false, false, m_attachAnimation, new Vector3(0f, 0.5f, 1.5f));
        user.Message(MessageHud.MessageType.Center, "You ride the " + mount.GetHoverName());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
