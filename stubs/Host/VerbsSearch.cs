// Stand-in for the player's hands in the Realm Warden's search jobs: taking from an open box, dying, taking pieces down, typing text.
using System;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class Session
    {
        [Description("take SLOT [N]: drag N (default all) of the open box's item at SLOT (X,Y or its prefab name) into your inventory")]
        private void Verb_take(string[] args)
        {
            Player p = Player.m_localPlayer;
            Container box = OpenBox;
            if (!p || !box || args.Length == 0) { Log(box ? "usage: take SLOT [N]" : "No box is open."); return; }
            Inventory from = box.GetInventory();
            string[] xy = args[0].Split(',');
            ItemDrop.ItemData item = xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y) ? from.GetItemAt(x, y)
                : from.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name.Equals(args[0], StringComparison.OrdinalIgnoreCase));
            if (item == null) { Log("Nothing at " + args[0] + "."); return; }
            int n = Mathf.Min(item.m_stack, args.Length > 1 && int.TryParse(args[1], out int want) ? want : item.m_stack);
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = n;
            if (!p.GetInventory().AddItem(moved)) { Log("No room for " + item.m_dropPrefab.name + "."); return; }
            from.RemoveItem(item, n);
            Log("You take " + n + " " + item.m_dropPrefab.name + ".");
        }

        [Description("die: fall dead where you stand (what you carry stays in your tombstone), then wake at your spawn point")]
        private void Verb_die(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = p.GetHealth() + 1000f }, m_point = p.transform.position });
            Step(2);
            Log(p.IsDead() ? "You died." : "You live.");
            if (!p.IsDead()) return;
            // The new player spawns at once, two frames after death, where the game first shows
            // its death screen.
            ZNetScene.instance.Destroy(p.gameObject);
            m_inventory = null;
            Spawn();
        }

        [Description("remove TARGET: take a built piece down with the hammer (its alternative key)")]
        private void Verb_remove(string[] args)
        {
            string name = string.Join(" ", args);
            GameObject go = Player.m_localPlayer ? Target(name, out string why) : null;
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (!piece) { Log("Nothing to remove: " + name + "."); return; }
            if (!piece.CanBeRemoved() || !PrivateArea.CheckAccess(go.transform.position)) { Log("You cannot remove " + name + "."); return; }
            // No materials come back here, unlike taking a piece down with the hammer in the game,
            // which drops them.
            go.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            Log("Removed " + name + ".");
        }

        [Description("text WORDS: type into the open text box and press Enter")]
        private void Verb_text(string[] args)
        {
            if (!TextInput.IsVisible()) { Log("No text box is open."); return; }
            TextInput.instance.Enter(string.Join(" ", args));
            Log("You wrote \"" + string.Join(" ", args) + "\".");
        }
    }
}
