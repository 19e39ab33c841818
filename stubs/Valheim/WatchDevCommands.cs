// Stand-in for the game's own dev commands (devcommands, spawn, setkey, removekey) and the profile's note of commands used.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal
{
    [ModuleInitializer]
    internal static void AddDevCommands()
    {
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            // Anyone can toggle cheats in this stub; in the game, a client of a dedicated server
            // must be on the admin list first.
            m_cheat = !m_cheat;
            if (m_cheat && Game.m_playerProfile != null) Game.m_playerProfile.m_usedCheats = true;
            DevPrint("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("spawn", "[name] [amount] [level] - an item (made with cheats) or a creature", args =>
        {
            if (args.Length == 0) { DevPrint("usage: spawn NAME [AMOUNT] [LEVEL]"); return; }
            int amount = args.Length > 1 && int.TryParse(args[1], out int a) ? Mathf.Max(1, a) : 1;
            int level = args.Length > 2 && int.TryParse(args[2], out int l) ? Mathf.Max(1, l) : 1;
            Player p = Player.m_localPlayer;
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
            GameObject prefab = item ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[0]) : null);
            if (!p || !prefab) { DevPrint("Missing object " + args[0]); return; }
            Vector3 at = p.transform.position + p.transform.forward * 2f;
            if (item)
            {
                // Straight into the inventory when it fits, else at the player's feet; either way marked as cheated.
                ItemDrop.ItemData made = item.GetComponent<ItemDrop>().m_itemData.Clone();
                made.m_dropPrefab = item;
                made.m_stack = amount;
                made.m_quality = level;
                made.m_durability = made.m_shared.m_maxDurability;
                made.m_cheated = true;
                if (!p.GetInventory().AddItem(made.Clone())) ItemDrop.DropItem(made, amount, at, Quaternion.identity);
            }
            else
                for (int i = 0; i < amount; i++)
                    Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>()?.SetLevel(level);
            DevPrint("Spawning object " + prefab.name + " x" + amount);
        }, true);
        new ConsoleCommand("setkey", "[name] - sets a global key", args =>
        {
            if (args.Length == 0 || !ZoneSystem.instance) { DevPrint("usage: setkey KEY"); return; }
            ZoneSystem.instance.SetGlobalKey(args[0]);
            DevPrint("Setting global key " + args[0]);
        }, true);
        new ConsoleCommand("removekey", "[name] - removes a global key", args =>
        {
            if (args.Length == 0 || !ZoneSystem.instance) { DevPrint("usage: removekey KEY"); return; }
            ZoneSystem.instance.RemoveGlobalKey(args[0]);
            DevPrint("Removing global key " + args[0]);
        }, true);
    }

    private static void DevPrint(string text)
    {
        if (Console.instance) Console.instance.Print(text);
        else System.Console.WriteLine(text);
    }

    // Every command a player runs is counted in their profile's stats.
    private static void RememberCommand(string word)
    {
        var known = Game.m_playerProfile?.m_playerStats[0].m_knownCommands;
        if (known != null) known[word.ToLowerInvariant()] = (known.TryGetValue(word.ToLowerInvariant(), out float n) ? n : 0f) + 1f;
    }
}
