// Stand-in for the game's worn armour painted on the body.
using UnityEngine;

public partial class VisEquipment
{
    // The body shows the worn piece's armour texture under `prop`, none when nothing is worn there.
    private void Paint(string prop, int hash)
    {
        GameObject item = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
        Material armor = drop ? drop.m_itemData.m_shared.m_armorMaterial : null;
        if (m_bodyModel) m_bodyModel.material.SetTexture(prop, armor ? armor.GetTexture(prop) : null);
    }
}
