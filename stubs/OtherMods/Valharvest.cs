// Stand-in for the Valharvest mod's part Bellero uses: its feeding trough (a hammer piece with a box of feed) and the
// FeedingTrough component with its Active list, GetFeedItem, GetFeedAmount and TryConsume.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Valharvest
{
    [BepInPlugin(Guid, "Valharvest", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class ValharvestPlugin : BaseUnityPlugin
    {
        public const string Guid = "valharvest";

        private void Awake() => PrefabManager.OnVanillaPrefabsAvailable += AddTrough;

        // A wooden box (the game's chest, cloned) that animals eat from.
        private static void AddTrough()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddTrough;
            Localization.instance.AddWord("piece_feedingtrough", "Feeding trough");
            var piece = new CustomPiece("FeedingTrough", "piece_chest_wood", new PieceConfig
            {
                Name = "$piece_feedingtrough", PieceTable = "Hammer",
                Requirements = new[] { new RequirementConfig("Wood", 4, 0, true) }
            });
            if (!piece.PiecePrefab) return;
            piece.Piece.m_craftingStation = null;
            piece.PiecePrefab.GetComponent<Container>().m_name = "$piece_feedingtrough";
            piece.PiecePrefab.AddComponent<Scripts.FeedingTrough>();
            PieceManager.Instance.AddPiece(piece);
        }
    }
}

namespace Valharvest.Scripts
{
    public class FeedingTrough : MonoBehaviour
    {
        public static readonly List<FeedingTrough> Active = new List<FeedingTrough>();
        private Container m_container;

        private void Awake() { m_container = GetComponent<Container>(); Active.Add(this); }
        private void OnDestroy() => Active.Remove(this);

        private ItemDrop.ItemData First => m_container ? m_container.GetInventory().GetAllItems().FirstOrDefault() : null;

        // The feed in its first slot, by prefab name, and how many of it the trough holds.
        public string GetFeedItem() => First?.m_dropPrefab ? First.m_dropPrefab.name : null;
        public int GetFeedAmount() { ItemDrop.ItemData f = First; return f == null ? 0 : m_container.GetInventory().CountItems(f.m_shared.m_name); }

        public bool TryConsume(int amount)
        {
            ItemDrop.ItemData f = First;
            if (f == null || GetFeedAmount() < amount) return false;
            m_container.GetInventory().RemoveItem(f.m_shared.m_name, amount);
            return true;
        }
    }
}
