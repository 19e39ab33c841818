// Stand-in for the player's hands in the building jobs: placing pieces, filling an open box, closing it, getting up.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public partial class Session
    {
        [Description("build PIECE [X Z]: place a piece your hammer can build, 2 m ahead or at X Z (the build key)")]
        private void Verb_build(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p || args.Length == 0) { Log("usage: build PIECE [X Z]"); return; }
            PieceTable table = p.GetInventory().GetAllItems().Select(i => i.m_shared.m_buildPieces).FirstOrDefault(t => t);
            GameObject prefab = table ? table.m_pieces.FirstOrDefault(g => g && g.name.Equals(args[0], StringComparison.OrdinalIgnoreCase)) : null;
            if (!prefab) { Log(table ? "Your hammer cannot build " + args[0] + "." : "You have nothing to build with."); return; }
            // The piece goes 2 m ahead at the player's own height, or at X Z at that height, with
            // none of the aiming or snapping that the game's build ghost does.
            Vector3 at = p.transform.position + p.transform.forward * 2f;
            if (args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) at = new Vector3(x, p.transform.position.y, z);
            if (p.PlacePiece(prefab.GetComponent<Piece>(), at, p.transform.rotation))
                Log(string.Format(CultureInfo.InvariantCulture, "Built {0} at ({1:0.0}, {2:0.0}).", prefab.name, at.x, at.z));
        }

        private static Container OpenBox => InventoryGui.IsVisible()
            ? typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(InventoryGui.instance) as Container : null;

        // What the open box holds, as its grid shows it.
        private static void ShowBox()
        {
            Container box = OpenBox;
            if (box) Log("In " + Localization.instance.Localize(box.m_name) + ": " + string.Join(", ", box.GetInventory().GetAllItems()
                .Select(i => (i.m_dropPrefab ? i.m_dropPrefab.name : "?") + " x" + i.m_stack + (i.m_shared.m_maxQuality > 1 ? " q" + i.m_quality : ""))) + ".");
        }

        [Description("drop ITEM [N]: move N (default all) of an item you carry into the open box, or onto the ground")]
        private void Verb_drop(string[] args)
        {
            Player p = Player.m_localPlayer;
            bool counted = args.Length > 1 && int.TryParse(args[args.Length - 1], out _);
            string name = string.Join(" ", counted ? args.Take(args.Length - 1) : args);
            int want = counted ? int.Parse(args[args.Length - 1]) : int.MaxValue, done = 0;
            Container box = OpenBox;
            for (ItemDrop.ItemData item; want > 0 && p && (item = Carried(name)) != null; want -= done)
            {
                ItemDrop.ItemData moved = item.Clone();
                moved.m_stack = done = Mathf.Min(item.m_stack, want);
                moved.m_equipped = false;
                if (box && !box.GetInventory().AddItem(moved)) { Log("No room in " + Localization.instance.Localize(box.m_name) + "."); break; }
                if (item.m_equipped) p.UnequipItem(item);
                p.GetInventory().RemoveItem(item, done);
                if (!box) ItemDrop.DropItem(moved, done, p.transform.position + p.transform.forward, Quaternion.identity);
                Log("You put " + done + " " + item.m_dropPrefab.name + (box ? " into " + Localization.instance.Localize(box.m_name) : " on the ground") + ".");
            }
            if (done == 0) Log("You carry no " + name + ".");
        }

        [Description("close: close the inventory window (and the box in it)")]
        private void Verb_close(string[] args)
        {
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            Log("Closed.");
        }

        [Description("wake: get up from the bed (or seat) you lie in")]
        private void Verb_wake(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p || !p.InBed()) { Log("You are not in bed."); return; }
            p.AttachStop();
            Log("You get up.");
        }
    }
}
