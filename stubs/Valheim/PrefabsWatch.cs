// Stand-in for the game's metal gear whose recipes carry the bosses' materials (iron, silver, black metal), as the Watch's contraband tiers read them.
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public partial class VanillaPrefabs
{
    private void MoreWatch()
    {
        Color iron = new Color(0.45f, 0.45f, 0.5f), silver = new Color(0.8f, 0.8f, 0.85f), black = new Color(0.15f, 0.15f, 0.18f);
        Item("Silver", "Silver", Type.Material, 30, 1f, silver);
        Item("BlackMetal", "Black metal", Type.Material, 30, 1f, black);
        Item("IronNails", "Iron nails", Type.Material, 100, 0.1f, iron);
        // These weapons get only a name, type, stack, weight and icon. Unlike the game's weapons,
        // no damage or durability values are set.
        Item("SwordIron", "Iron sword", Type.OneHandedWeapon, 1, 1.5f, iron);
        Item("SwordSilver", "Silver sword", Type.OneHandedWeapon, 1, 1.5f, silver);
        Item("SwordBlackmetal", "Black metal sword", Type.OneHandedWeapon, 1, 1.5f, black);
        Item("ShieldBanded", "Banded shield", Type.Shield, 1, 8f, iron);
        Recipe("IronNails", m_forge, ("Iron", 1));
        Recipe("SwordIron", m_forge, ("Wood", 2), ("Iron", 20), ("LeatherScraps", 3));
        Recipe("SwordSilver", m_forge, ("Wood", 2), ("Silver", 40), ("Iron", 5));
        Recipe("SwordBlackmetal", m_forge, ("FineWood", 2), ("BlackMetal", 20), ("LinenThread", 5));
        Recipe("ShieldBanded", m_forge, ("FineWood", 10), ("IronNails", 8));
    }
}
