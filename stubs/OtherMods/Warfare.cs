// Stand-in for the Warfare mod's part Bellero uses: its Black Dye item (DyeBlack_TW), given to the modding library.
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Warfare
{
    [BepInPlugin(Guid, "Warfare", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class WarfarePlugin : BaseUnityPlugin
    {
        public const string Guid = "warfare";

        // The dye is the mod's own prefab (kept under an inactive holder, never awake), handed over as the mod loads.
        private void Awake()
        {
            var holder = new GameObject("WarfarePrefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            var dye = new GameObject("DyeBlack_TW");
            dye.transform.SetParent(holder.transform, false);
            dye.AddComponent<ZNetView>();
            ItemDrop.ItemData.SharedData s = dye.AddComponent<ItemDrop>().m_itemData.m_shared;
            Localization.instance.AddWord("item_dyeblack_tw", "Black Dye");
            s.m_name = "$item_dyeblack_tw";
            s.m_description = "Turns cloth and leather black.";
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxStackSize = 50;
            s.m_weight = 0.1f;
            var icon = new Texture2D(4, 4) { name = "icon_DyeBlack_TW" };
            icon.SetPixels(Enumerable.Repeat(new Color(0.08f, 0.08f, 0.1f), 16).ToArray());
            icon.Apply();
            s.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)) };
            ItemManager.Instance.AddItem(new CustomItem(dye, false));
        }
    }
}
