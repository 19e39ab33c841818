// Stand-in for how an attack shows: its animation trigger, sent to every copy through the synced animator.
using System.Linq;

public partial class Humanoid
{
    // The weapon in hand's attack, else that of the first of its own attack items (a beast's bite).
    private void PlayAttackAnimation()
    {
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        ItemDrop own = m_defaultItems.Where(g => g).Select(g => g.GetComponent<ItemDrop>()).FirstOrDefault(d => d);
        string anim = m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackAnimation : own ? own.m_itemData.m_shared.m_attack.m_attackAnimation : "";
        if (zanim && !string.IsNullOrEmpty(anim)) zanim.SetTrigger(anim);
    }
}
