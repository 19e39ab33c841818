// Stand-in for the game's prefabs the Realm Warden's search jobs use: the private chest and a player's tombstone.
using UnityEngine;

public partial class VanillaPrefabs
{
    private void MoreSearch()
    {
        Color wood = new Color(0.55f, 0.38f, 0.2f);
        GameObject chest = Build("piece_chest_private", "Personal chest", Piece.PieceCategory.Furniture, m_workbench, wood, new Vector3(1f, 0.6f, 0.6f), ("FineWood", 6));
        Container box = chest.AddComponent<Container>();
        box.m_name = Word("piece_chest_private", "Personal chest");
        box.m_width = 3; box.m_height = 2;
        box.m_privacy = Container.PrivacySetting.Private;

        // The grave marker: its owner first (what the crosshair names), then the box with what the dead carried.
        GameObject tomb = Prefab("Player_tombstone");
        Model(tomb.transform, "model", new Color(0.4f, 0.4f, 0.45f), new Vector3(0.6f, 1f, 0.3f));
        tomb.AddComponent<TombStone>();
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = Word("piece_tombstone", "Tombstone");
        grave.m_width = 8; grave.m_height = 4;
    }
}
