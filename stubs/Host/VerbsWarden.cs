// Stand-in for the player's hands in the Realm Warden jobs: putting on, swinging, pressing keys, walking, looking.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public partial class Session
    {
        // The local player's item named by its prefab or its display name.
        private static ItemDrop.ItemData Carried(string name) => !Player.m_localPlayer ? null : Player.m_localPlayer.GetInventory().GetAllItems()
            .FirstOrDefault(i => (i.m_dropPrefab && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                || Localization.instance.Localize(i.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase));

        [Description("equip ITEM: put on or take in hand an item you carry")]
        private void Verb_equip(string[] args)
        {
            ItemDrop.ItemData item = args.Length > 0 ? Carried(string.Join(" ", args)) : null;
            if (item == null) Log("You carry no " + string.Join(" ", args) + ".");
            else Log(Player.m_localPlayer.EquipItem(item) ? "Equipped " + item.m_dropPrefab.name + "." : "Cannot equip " + item.m_dropPrefab.name + ".");
        }

        [Description("unequip ITEM: take off or put away an item")]
        private void Verb_unequip(string[] args)
        {
            ItemDrop.ItemData item = args.Length > 0 ? Carried(string.Join(" ", args)) : null;
            if (item == null || !Player.m_localPlayer.IsItemEquiped(item)) { Log("Not equipped: " + string.Join(" ", args) + "."); return; }
            Player.m_localPlayer.UnequipItem(item);
            Log("Unequipped " + item.m_dropPrefab.name + ".");
        }

        [Description("attack: swing what is in hand (the attack button)")]
        private void Verb_attack(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            Log(p.StartAttack(null, false) ? "You swing " + (w != null ? w.m_dropPrefab.name : "your fists") + "." : "You cannot attack now.");
        }

        [Description("key KEYCODE: press a key for one frame (e.g. key Y)")]
        private void Verb_key(string[] args)
        {
            if (args.Length == 0 || !Enum.TryParse(args[0], true, out KeyCode key)) { Log("usage: key KEYCODE"); return; }
            Input.Press(key);
            Log("Pressed " + key + ".");
        }

        [Description("move X Z: walk to a spot, facing the way you walked")]
        private void Verb_move(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p || args.Length < 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) { Log("usage: move X Z"); return; }
            // Unlike walking in the game, the player is set straight onto the spot at its current
            // height and turned to face that way, so nothing on the way is crossed or collided
            // with.
            Vector3 to = new Vector3(x, p.transform.position.y, z), way = to - p.transform.position;
            if (way.sqrMagnitude > 1e-6f) p.transform.rotation = Quaternion.LookRotation(way);
            p.transform.position = to;
            Log("You stand at " + to + ".");
        }

        [Description("inv: what you carry, and each item's details")]
        private void Verb_inv(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData s = i.m_shared;
                Log(string.Format(CultureInfo.InvariantCulture, "  {0} \"{1}\" x{2}{3}: {4}, damage {5}, force {6}, durability {7}, set \"{8}\" {9}, icon {10}",
                    i.m_dropPrefab ? i.m_dropPrefab.name : "?", Localization.instance.Localize(s.m_name), i.m_stack, p.IsItemEquiped(i) ? " (equipped)" : "",
                    s.m_itemType, s.m_damages.GetTotalDamage(), s.m_attackForce, s.m_useDurability ? "on" : "off", s.m_setName, s.m_setSize,
                    s.m_icons.Length > 0 && s.m_icons[0] ? s.m_icons[0].texture.name : "none") + Made(i));
            }
            Log(p.GetInventory().GetAllItems().Count + " items.");
            ShowBox();
        }

        private static int Shown(VisEquipment vis, string field) =>
            (int)typeof(VisEquipment).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vis);

        private static string ItemName(int hash) =>
            hash == 0 ? "none" : ObjectDB.instance.GetItemPrefab(hash) is GameObject go && go ? go.name : hash.ToString(CultureInfo.InvariantCulture);

        [Description("look: who is near, how far, what they wear and what shows on them")]
        private void Verb_look(string[] args)
        {
            Vector3 me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            List<Character> near = Character.GetAllCharacters().Where(c => c && Vector3.Distance(c.transform.position, me) < 30f).ToList();
            foreach (Character c in near)
            {
                string line = string.Format(CultureInfo.InvariantCulture, "  {0} {1:0.0} m at {2}", c.GetHoverName(), Vector3.Distance(c.transform.position, me), c.transform.position);
                VisEquipment vis = c.GetComponent<VisEquipment>();
                if (vis) line += "; helmet " + ItemName(Shown(vis, "m_helmetItem")) + ", chest " + ItemName(Shown(vis, "m_currentChestItemHash")) + ", legs " + ItemName(Shown(vis, "m_currentLegItemHash")) + BodyPaint(vis);
                Transform body = c.transform.Find("Visual");
                Log(line + "; shows " + Parts(c.GetComponentsInChildren<Renderer>().Where(r => r.enabled), c.transform, body)
                    + "; lights lit: " + Parts(c.GetComponentsInChildren<Light>().Where(l => l.enabled && l.intensity > 0f), c.transform, body));
            }
            // Beside them, the figures that are not characters (traders, a Greydwarf on his stump) and puffs in the air.
            foreach (GameObject g in UnityEngine.Object.FindObjectsOfType<Animator>().Where(a => a.transform.parent && !a.GetComponentInParent<Character>()).Select(a => a.transform.parent.gameObject)
                .Concat(UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => !p.transform.parent).Select(p => p.gameObject)).Where(g => Vector3.Distance(g.transform.position, me) < 30f))
                Log(string.Format(CultureInfo.InvariantCulture, "  {0} {1:0.0} m at {2}", g.name, Vector3.Distance(g.transform.position, me), g.transform.position));
            Log(near.Count + " near.");
        }

        // Each part by the object that carries it: its own name on the body, else the name of what hangs on the character.
        private static string Parts(IEnumerable<UnityEngine.Component> parts, Transform root, Transform body)
        {
            string all = string.Join(", ", parts.Select(p => p.transform.parent == root || (body && p.transform.IsChildOf(body)) ? p.name : Top(p.transform, root).name)
                .GroupBy(n => n).Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key));
            return all.Length > 0 ? all : "none";
        }

        private static Transform Top(Transform t, Transform root)
        {
            while (t.parent && t.parent != root) t = t.parent;
            return t;
        }
    }
}
