using HarmonyLib;
using UnityEngine;

namespace Bellero.Warden;

// While the Warden regalia is worn, the helmet and leg slots show the regalia's
// own pieces - or nothing, where a custom helm template or skinned breeches
// take their place.
[HarmonyPatch(typeof(Player), "SetupVisEquipment")]
internal static class WardenVisuals
{
  private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_chestItem");
  private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
  private static readonly AccessTools.FieldRef<VisEquipment, int> ShownChestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");

  public static bool IsWarden(VisEquipment vis)
  {
    // Checks both the chest item that is set and the one currently shown, since the two can differ
    // for a frame.
    return vis && (ChestHash(vis) == WardenItems.RegaliaHash || ShownChestHash(vis) == WardenItems.RegaliaHash);
  }

  private static void Postfix(Player __instance, VisEquipment visEq)
  {
    ItemDrop.ItemData chest = ChestItem(__instance);
    // Only the regalia chest piece triggers this. Any other chest leaves helm and legs as the game
    // set them.
    if (!visEq || chest?.m_dropPrefab == null || chest.m_dropPrefab.name != WardenItems.Regalia) return;
    visEq.SetHelmetItem(WardenModels.Template("helm") ? 0 : WardenItems.HelmHash);
    // Hash 0 shows no item in that slot, so the custom helm or skinned breeches are the only thing
    // visible there.
    visEq.SetLegItem(WardenSkinned.Has(WardenSkinned.Pants) ? 0 : WardenItems.LegsHash);
  }
}
