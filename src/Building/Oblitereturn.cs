/*
 * Turns a copied incinerator into a machine that breaks its contents back into crafting materials.
 * A Harmony prefix takes over the lever request for pieces that carry this component, and on the
 * owner it starts the Return coroutine. Return works out each item's recipe resources summed over
 * its quality levels, empties the container, and refills it with unbreakable items, leftovers and
 * the materials, dropping whatever doesn't fit in front of the piece. The incinerator's private
 * isInUse flag is shared with the prefix and stays set until four seconds after the work ends.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Bellero.Building;

// Hammer buildable. It is a copy of the incinerator with its conversion list taken off. Instead
// of destroying what's in the box, it breaks each item back into the resources it was made from,
// counting every quality level it was upgraded through. The original piece still incinerates the
// ordinary way.
internal class Oblitereturn : MonoBehaviour
{
    public const string PieceName = "BH_Oblitereturn";

    [HarmonyPatch(typeof(Incinerator), "RPC_RequestIncinerate")]
    private static class Lever
    {
        [UsedImplicitly]
        private static bool Prefix(Incinerator __instance, long uid)
        {
            var oblitereturn = __instance.GetComponent<Oblitereturn>();
            // Only pieces carrying this component are diverted; returning true lets the
            // incinerator's own handler run for every other incinerator.
            if (!oblitereturn) return true;

            var nview = __instance.GetComponent<ZNetView>();
            if (!nview || !nview.IsOwner()) return false; // owner-side only, as the original

            // An open container and a breakdown still running both count as busy, so a second pull
            // is turned away with a reply to the requester.
            if (__instance.m_container.IsInUse() || InUse(__instance))
            {
                nview.InvokeRPC(uid, "RPC_IncinerateRespons", 0);
                return false;
            }

            if (__instance.m_container.GetInventory().NrOfItems() == 0)
            {
                nview.InvokeRPC(uid, "RPC_IncinerateRespons", 3);
                return false;
            }
            // Every branch returns false, so the incinerator's handler never runs here and nothing
            // is burnt.
            oblitereturn.StartCoroutine(oblitereturn.Return(uid));
            return false;
        }
    }

    /// <summary>
    /// A ref to the incinerator's private isInUse field, so Return and Free can assign it as well
    /// as read it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Incinerator, bool> InUse =
        AccessTools.FieldRefAccess<Incinerator, bool>("isInUse");

    private const string Title = "Oblitereturn";
    private const string DoneRpc = "BH_OblitereturnDone";

    private ZNetView _nview;
    private Incinerator _inc;

    public static void Add()
    {
        var piece = new Jotunn.Entities.CustomPiece(PieceName, "incinerator", new Jotunn.Configs.PieceConfig()
        {
            Name = Title,
            Description = "Pull the lever and whatever is inside breaks back into the materials it was made from. Upgrades too.",
            PieceTable = "Hammer",
            Category = "Crafting",
            CraftingStation = "forge",
            Requirements = new Jotunn.Configs.RequirementConfig[]
            {
                new("Iron", 10, 0, true),
                new("SurtlingCore", 4, 0, true),
                new("Stone", 20, 0, true),
            },
        });

        var prefab = piece.PiecePrefab;
        var inc = prefab.GetComponent<Incinerator>();
        if (inc)
        {
            inc.m_conversions = new List<Incinerator.IncineratorConversion>();
            inc.m_defaultResult = null;
        }
        var cont = prefab.GetComponentInChildren<Container>(true);
        if (cont) cont.m_name = Title;
        // Body is null, so every renderer counts as an effect renderer and gets all its textures
        // hue-shifted, not only emission ones.
        Tint.Recolour(prefab, null, 0.33f);

        prefab.AddComponent<Oblitereturn>();
        Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _inc = GetComponent<Incinerator>();
        // Only an instance with a network object registers the done reply.
        if (_nview && _nview.GetZDO() is not null)
            _nview.Register<int, int>(DoneRpc, OnDone);
    }

    private System.Collections.IEnumerator Return(long uid)
    {
        InUse(_inc) = true;
        _nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLever");
        _inc.m_leverEffects.Create(transform.position, transform.rotation);
        yield return new WaitForSeconds(Random.Range(_inc.m_effectDelayMin, _inc.m_effectDelayMax));
        _nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLeverReturn");

        // Checked again after the wait because ownership may move or someone may open the
        // container meanwhile; the flag is then cleared at once and no reply is sent.
        if (!_nview.IsValid() || !_nview.IsOwner() || _inc.m_container.IsInUse())
        {
            InUse(_inc) = false;
            yield break;
        }
        if (_inc.m_lightingAOEs)
            Instantiate(_inc.m_lightingAOEs, transform.position, transform.rotation);

        var inv = _inc.m_container.GetInventory();
        var spill = new List<ItemDrop.ItemData>();
        var gained = new Dictionary<GameObject, int>(); // component prefab -> total kept
        int broken = 0;

        // A snapshot, because the inventory is emptied further down.
        foreach (var item in inv.GetAllItems().ToList())
        {
            var recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0)
            {
                spill.Add(item); // nothing to break it into
                continue;
            }

            var perCraft = Mathf.Max(1, recipe.m_amount); // what one craft of it gives
            // With m_amount 2 and a stack of 5, crafts is 2 and the single leftover goes back as a
            // clone.
            int crafts = item.m_stack / perCraft;         // only whole crafts break down
            if (crafts == 0) { spill.Add(item); continue; } // a part crafted two at a time, only one here

            foreach (var r in recipe.m_resources)
            {
                if (!r.m_resItem) continue;
                int sum = 0;
                // Quality 0 counts as 1. A quality 3 item adds the amounts for levels 1, 2 and 3,
                // and the sum is then multiplied by the number of crafts.
                for (int q = 1; q <= Mathf.Max(1, item.m_quality); q++)
                    sum += r.GetAmount(q); // what's needed at this quality, counting up to it
                sum *= crafts;
                if (sum <= 0) continue;
                // Totals are merged per prefab, so the same material from several items ends up in
                // one count.
                gained.TryGetValue(r.m_resItem.gameObject, out var cur);
                gained[r.m_resItem.gameObject] = cur + sum;
            }

            int rest = item.m_stack - crafts * perCraft;
            if (rest > 0)
            {
                var leftover = item.Clone();
                leftover.m_stack = rest;
                spill.Add(leftover);
            }
            broken += crafts;
        }

        // Empty it before stocking it again.
        inv.RemoveAll();

        // Unbreakable items and leftovers go back in before the materials, so they get the slots
        // first.
        int dropped = 0;
        var spot = transform.position + transform.forward * 1.2f + Vector3.up * 0.5f;

        foreach (var item in spill)
            if (!inv.AddItem(item)) { ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.identity); dropped++; }

        // Components come back as whole pieces, split into full stacks where they go past one.
        foreach (var pair in gained)
        {
            int left = pair.Value;
            var itemData = pair.Key.GetComponent<ItemDrop>().m_itemData;
            // With 250 of a material and a max stack of 50, five stacks of 50 are tried; each that
            // fails is dropped as its own clone with its drop prefab set.
            int max = Mathf.Max(1, itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int stack = Mathf.Min(left, max);
                if (!inv.CanAddItem(pair.Key, stack) || !inv.AddItem(pair.Key, stack))
                {
                    var dropping = itemData.Clone();
                    dropping.m_dropPrefab = pair.Key;
                    dropping.m_stack = stack;
                    ItemDrop.DropItem(dropping, stack, spot, Quaternion.identity);
                    dropped++;
                }
                left -= stack;
            }
        }

        // Only the requester gets the reply. broken counts whole crafts, not items, so a box
        // holding only items without a recipe reports 0.
        _nview.InvokeRPC(uid, DoneRpc, broken, dropped);
        Invoke(nameof(Free), 4f); // the original's window during which it shows "already burning"
    }

    private void Free() => InUse(_inc) = false;

    /// <summary>
    /// Runs on the requesting client, with the counts sent by Return.
    /// </summary>
    private void OnDone(long sender, int broken, int dropped)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        player.Message(MessageHud.MessageType.Center,
            broken == 0
                ? "Nothing in there can be broken down."
                : $"Broken down into its materials{(dropped > 0 ? " (some didn't fit and dropped out)" : "")}.");
    }
}
