// Stand-in for the player's hands with pets and crafted items: tapping, hovering, hitting, using, picking up, crafting.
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
        private const float Reach = 5f;

        private static Vector3 Here => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;

        // The nearest live object within range named TARGET (its prefab or what the crosshair shows), or null with why.
        private static GameObject Target(string name, out string why)
        {
            // Objects are found by name and distance alone, not by what the crosshair points at as
            // in the game, so walls and other objects never block them.
            var all = UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Concat(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m is Interactable).Select(m => m.gameObject)).Distinct()
                .Where(g => g != (Player.m_localPlayer ? Player.m_localPlayer.gameObject : null) && (Utils.GetPrefabName(g).Equals(name, StringComparison.OrdinalIgnoreCase)
                    || g.GetComponentsInChildren<Hoverable>().Any(h => Localization.instance.Localize(h.GetHoverName()).Equals(name, StringComparison.OrdinalIgnoreCase))))
                .OrderBy(g => Vector3.Distance(g.transform.position, Here)).ToList();
            GameObject near = all.FirstOrDefault();
            float d = near ? Vector3.Distance(near.transform.position, Here) : 0f;
            why = !near ? "There is no " + name + " here." : string.Format(CultureInfo.InvariantCulture,
                "{0} is out of reach: {1:0.0} m away at ({2:0.0}, {3:0.0}).", name, d, near.transform.position.x, near.transform.position.z);
            return near && d <= Reach ? near : null;
        }

        [Description("interact TARGET [hold|alt]: use what is in front of you (tap, hold or alternative)")]
        private void Verb_interact(string[] args)
        {
            bool hold = args.Contains("hold"), alt = args.Contains("alt");
            string name = string.Join(" ", args.Where(a => a != "hold" && a != "alt"));
            GameObject go = Target(name, out string why);
            // The part whose name was given (its lever, its box), else the first usable part.
            Interactable it = go ? go.GetComponentsInChildren<Interactable>().OrderByDescending(i => i is Hoverable h
                && Localization.instance.Localize(h.GetHoverName()).Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault() : null;
            if (!go || !Player.m_localPlayer) Log(Player.m_localPlayer ? why : "Nobody to use it.");
            else if (it == null) Log("Nothing to do with " + name + ".");
            else Log(it.Interact(Player.m_localPlayer, hold, alt) ? "You used " + name + "." : "Nothing happens.");
        }

        [Description("hover TARGET: what the crosshair shows on it (and its health bar)")]
        private void Verb_hover(string[] args)
        {
            string name = string.Join(" ", args);
            GameObject go = Target(name, out string why);
            if (!go) { Log(why); return; }
            Character c = go.GetComponent<Character>();
            WearNTear w = go.GetComponent<WearNTear>();
            Light glow = w ? go.GetComponentInChildren<Light>() : null;
            string text = string.Join(" ", go.GetComponents<Hoverable>().Select(h => Localization.instance.Localize(h.GetHoverText())));
            Log(string.Format(CultureInfo.InvariantCulture, "{0}: \"{1}\"{2}", name, text, c ? string.Format(CultureInfo.InvariantCulture, ", health {0:0.#}/{1:0.#}", c.GetHealth(), c.GetMaxHealth())
                : w ? string.Format(CultureInfo.InvariantCulture, ", health {0:0.#}/{1:0.#}", w.GetHealth(), w.m_health) : "")
                + (glow ? string.Format(", glows #{0:X2}{1:X2}{2:X2}", ((Color32)glow.color).r, ((Color32)glow.color).g, ((Color32)glow.color).b) : ""));
        }

        [Description("hit TARGET [DAMAGE]: strike a creature or built piece in reach (default 20 blunt)")]
        private void Verb_hit(string[] args)
        {
            float dmg = 20f;
            bool n = args.Length > 1 && float.TryParse(args[args.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out dmg);
            string name = string.Join(" ", n ? args.Take(args.Length - 1) : args);
            GameObject go = Player.m_localPlayer ? Target(name, out string why) : null;
            Character c = go ? go.GetComponent<Character>() : null;
            WearNTear w = go ? go.GetComponent<WearNTear>() : null;
            if (!c && !w) { Log("Nothing to hit: " + name + "."); return; }
            // The hit carries only the given blunt damage, whatever the player holds, unlike a
            // swing in the game, where the weapon's damage counts.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = dmg }, m_attacker = Player.m_localPlayer.GetZDOID(), m_point = go.transform.position, m_hitType = HitData.HitType.Melee };
            if (c) c.Damage(hit); else w.Damage(hit);
            Log(string.Format(CultureInfo.InvariantCulture, "You hit {0} for {1:0.#}.", name, dmg));
        }

        [Description("use ITEM: use an item you carry (eat, drink, shake...)")]
        private void Verb_use(string[] args)
        {
            ItemDrop.ItemData item = Carried(string.Join(" ", args));
            if (item == null) { Log("You carry no " + string.Join(" ", args) + "."); return; }
            Player.m_localPlayer.UseItem(null, item, true);
            Log("You use " + item.m_dropPrefab.name + ".");
        }

        [Description("give ITEM [N]: pick up N of an item (default 1)")]
        private void Verb_give(string[] args)
        {
            int n = 1;
            bool counted = args.Length > 1 && int.TryParse(args[args.Length - 1], out n);
            string name = string.Join(" ", counted ? args.Take(args.Length - 1) : args);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!Player.m_localPlayer || !prefab) { Log("No such item: " + name + "."); return; }
            Log(Player.m_localPlayer.GetInventory().AddItem(prefab, n) ? "You pick up " + n + " " + prefab.name + "." : "No room for " + prefab.name + ".");
        }

        [Description("craft RECIPE [upgrade]: craft an item at the station it needs (within 20 m), or upgrade the first one you carry")]
        private void Verb_craft(string[] args)
        {
            bool up = args.Length > 1 && args[args.Length - 1].Equals("upgrade", StringComparison.OrdinalIgnoreCase);
            string name = string.Join(" ", up ? args.Take(args.Length - 1) : args);
            Player p = Player.m_localPlayer;
            Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x && x.m_item && (x.m_item.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || Localization.instance.Localize(x.m_item.m_itemData.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (!p || !r) { Log("No recipe for " + name + "."); return; }
            if (r.m_craftingStation && !UnityEngine.Object.FindObjectsOfType<CraftingStation>().Any(s => s.m_name == r.m_craftingStation.m_name
                && Vector3.Distance(s.transform.position, p.transform.position) < 20f)) { Log(r.m_item.name + " needs a " + Localization.instance.Localize(r.m_craftingStation.m_name) + " nearby."); return; }
            ItemDrop.ItemData item = up ? p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == r.m_item.name && i.m_quality < i.m_shared.m_maxQuality) : null;
            if (up && item == null) { Log("You carry no " + r.m_item.name + " to upgrade."); return; }
            int before = p.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name), quality = item?.m_quality ?? 0;
            InventoryGui.instance.SetCraftRecipe(r, item);
            typeof(InventoryGui).GetMethod("DoCrafting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(InventoryGui.instance, new object[] { p });
            if (item != null && item.m_quality > quality) { Log("Upgraded " + r.m_item.name + " to quality " + item.m_quality + "."); return; }
            if (p.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name) > before) { Log("Crafted " + r.m_item.name + "."); return; }
            Log("Not enough to craft " + r.m_item.name + ": needs " + string.Join(", ", r.m_resources.Where(q => q.m_resItem).Select(q => q.GetAmount(quality + 1) + " " + q.m_resItem.name)) + ".");
        }
    }
}
