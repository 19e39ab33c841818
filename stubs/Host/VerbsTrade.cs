// Stand-in for the player's hands at a trader: handing over a stack (a hotbar key while looking at something) and the
// store window's Buy button.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public partial class Session
    {
        [Description("useon TARGET ITEM: hand a stack you carry to what is in front of you (its hotbar key)")]
        private void Verb_useon(string[] args)
        {
            if (args.Length < 2) { Log("usage: useon TARGET ITEM"); return; }
            ItemDrop.ItemData item = Carried(args[args.Length - 1]);
            string name = string.Join(" ", args.Take(args.Length - 1));
            GameObject go = Target(name, out string why);
            Interactable it = go ? go.GetComponentsInChildren<Interactable>().OrderByDescending(i => i is Hoverable h
                && Localization.instance.Localize(h.GetHoverName()).Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault() : null;
            if (item == null) Log("You carry no " + args[args.Length - 1] + ".");
            else if (it == null) Log(go ? "Nothing to hand to " + name + "." : why);
            else if (!it.UseItem(Player.m_localPlayer, item)) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Can't use " + item.m_dropPrefab.name + " on " + name + ".");
        }

        [Description("buy ITEM: in the open store, pick a ware (prefab or shown name) and press Buy")]
        private void Verb_buy(string[] args)
        {
            string name = string.Join(" ", args);
            var wares = StoreGui.instance && StoreGui.instance.IsOpen()
                ? (List<Trader.TradeItem>)typeof(StoreGui).GetField("m_itemList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(StoreGui.instance) : null;
            int i = wares == null ? -1 : wares.FindIndex(w => w.m_prefab && (w.m_prefab.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || Localization.instance.Localize(w.m_prefab.m_itemData.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (i < 0) { Log(wares == null ? "No store is open." : "The store has no " + name + "."); return; }
            StoreGui.instance.SelectItem(i, false);
            StoreGui.instance.OnBuyItem();
        }
    }
}
