// Stand-in for the game's worn-armour textures and a few more armour pieces: a cape made at the workbench, a helmet with no recipe.
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public partial class VanillaPrefabs
{
    private void MoreDye()
    {
        var cape = Item("CapeDeerHide", "Deer hide cape", Type.Shoulder, 1, 4f, new Color(0.6f, 0.45f, 0.3f));
        cape.m_maxDurability = 400f;
        cape.m_maxQuality = 4;
        Recipe("CapeDeerHide", m_workbench, ("DeerHide", 4), ("BoneFragments", 2));
        var helm = Item("HelmetDverger", "Dvergr circlet", Type.Helmet, 1, 1f, new Color(0.9f, 0.75f, 0.2f));
        helm.m_maxDurability = 200f;

        // What a worn chest or leg piece paints on the body: its armour material's texture, in the piece's colour.
        foreach (ItemDrop.ItemData.SharedData s in Items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared).Where(s => s.m_armorMaterial))
        {
            string prop = s.m_itemType == Type.Chest ? "_ChestTex" : s.m_itemType == Type.Legs ? "_LegsTex" : null;
            if (prop == null || s.m_armorMaterial.GetTexture(prop)) continue;
            var tex = new Texture2D(8, 8) { name = s.m_armorMaterial.name + prop };
            tex.SetPixels(Enumerable.Repeat(s.m_armorMaterial.color, 64).ToArray());
            tex.Apply();
            s.m_armorMaterial.SetTexture(prop, tex);
        }
    }
}
