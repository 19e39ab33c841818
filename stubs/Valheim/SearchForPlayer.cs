// Stand-in for the game's death of a player: what they carried goes into a tombstone that knows its owner.
using UnityEngine;

public partial class Player
{
    private void CreateTombStone()
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (!prefab || m_inventory.NrOfItems() == 0) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) if (IsItemEquiped(item)) UnequipItem(item, false);
        GameObject tomb = Instantiate(prefab, transform.position, transform.rotation);
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        tomb.GetComponent<Container>().GetInventory().Load(new ZPackage(pkg.GetArray()));
        m_inventory.RemoveAll();
        tomb.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }
}
