using System;
using System.Collections.Generic;
using System.Linq;
using Bellero.Watch;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Warden;

// The Realm Warden's search: a copy of another player's inventory shown in Valheim's
// own chest window. Copies are marked as evidence; taking one out of the window makes
// the server drop the real item out of the target's inventory.
internal static class WardenSearch
{
    /// <summary>
    /// The prefab name ZNetScene resolves when a search result arrives, so it has to match the name
    /// the clone is registered under.
    /// </summary>
    public const string Prefab = "BH_EvidenceView";
    /// <summary>
    /// Key in an item's custom data that marks it as an evidence copy; its value is the copy's id
    /// in Mirror.
    /// </summary>
    private const string Marker = "bellero_evidence";

    private const string SearchReq    = "Bellero_SearchReq";
    private const string Search       = "Bellero_Search";
    private const string SearchResult = "Bellero_SearchResult";
    private const string SearchView   = "Bellero_SearchView";
    private const string SeizeReq     = "Bellero_SeizeReq";
    private const string Seize        = "Bellero_Seize";

    private static Container _view;
    private static long _target;
    private static string _targetName;
    // marking, id -> (name, x, y, stack): what each marked copy held when last seen.
    private static readonly Dictionary<string, (string name, int x, int y, int stack)> Mirror = new();

    // The item's prefab name, or its shared name when it has no drop prefab.
    internal static string ItemName(ItemDrop.ItemData i) =>
        i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name;

    public static void AddPrefab()
    {
        // Cloning a stock chest keeps the Container and ZNetView that Valheim's chest window
        // needs.
        GameObject view = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(Prefab, "piece_chest_wood");
        if (!view) { Plugin.Log.LogWarning("Evidence window: could not clone a chest."); return; }
        // Strip the chest's building parts, hide it and turn off its colliders, keeping
        // the Container so Valheim draws the window itself.
        foreach (var wear in view.GetComponentsInChildren<WearNTear>(true))
            UnityEngine.Object.DestroyImmediate(wear);
        foreach (var r in view.GetComponentsInChildren<Renderer>(true))
            r.enabled = false;
        foreach (var col in view.GetComponentsInChildren<Collider>(true))
            col.enabled = false;
        ZNetView net = view.GetComponent<ZNetView>();
        // The view is never saved with the world, so a window left behind by a crash does not come
        // back on reload.
        if (net) net.m_persistent = false;
        Container box = view.GetComponent<Container>();
        // 8 by 5 gives 40 slots, enough for a player inventory of that size or smaller.
        box.m_width = 8; box.m_height = 5;
        box.m_name = "Evidence";
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(view);
    }

    public static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        rpc.Register<ZPackage>(SearchReq, OnSearchReq);
        rpc.Register<ZPackage>(Search, OnSearch);
        rpc.Register<ZPackage>(SearchResult, OnSearchResult);
        rpc.Register<ZPackage>(SearchView, OnSearchView);
        rpc.Register<ZPackage>(SeizeReq, OnSeizeReq);
        rpc.Register<ZPackage>(Seize, OnSeize);
    }

    private static bool IsServer => ZNet.instance && ZNet.instance.IsServer();
    private static long Server => Rpc.ServerPeerId();

    // Searching and seizing are admin powers: the server checks the sender.
    private static bool SenderIsAdmin(long sender)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        return peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }

    public static void Request(Player target)
    {
        // Only one search is open at a time, and the server never asks for one itself.
        if (!target || IsServer || _view) return;
        ZPackage w = new ZPackage();
        w.Write(target.GetZDOID().UserID);
        ZRoutedRpc.instance.InvokeRoutedRPC(Server, SearchReq, w);
    }

    private static void OnSearchReq(long sender, ZPackage p)
    {
        // Anyone can send this RPC, so the server checks for admin rights before forwarding the
        // request to the target.
        if (!IsServer || !SenderIsAdmin(sender)) return;
        long who = p.ReadLong();
        ZPackage w = new ZPackage();
        w.Write(sender);
        ZRoutedRpc.instance.InvokeRoutedRPC(who, Search, w);
    }

    private static void OnSearch(long sender, ZPackage p)
    {
        // Only a request relayed by the server is answered, so a client cannot ask another client
        // directly.
        if (IsServer || sender != Server || !Player.m_localPlayer) return;
        long admin = p.ReadLong();
        ZPackage body = new ZPackage();
        Player.m_localPlayer.GetInventory().Save(body);
        ZPackage w = new ZPackage();
        w.Write(admin);
        w.Write(Player.m_localPlayer.GetPlayerName());
        w.Write(body);
        // The answer goes back through the server, which checks the admin again before passing the
        // inventory on.
        ZRoutedRpc.instance.InvokeRoutedRPC(Server, SearchResult, w);
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                "<color=#ff4040>The Realm Warden searched you.</color>");
    }

    private static void OnSearchResult(long sender, ZPackage p)
    {
        if (!IsServer) return;
        long admin = p.ReadLong();
        string who = p.ReadString();
        ZPackage inv = p.ReadPackage();
        // The admin id comes from the target's own reply, so it is checked here as well.
        if (!SenderIsAdmin(admin)) return;   // only the Warden gets to LOOK
        ZPackage w = new ZPackage();
        w.Write(sender);
        w.Write(who);
        w.Write(inv);
        ZRoutedRpc.instance.InvokeRoutedRPC(admin, SearchView, w);
        ServerWatch.Log(who + " was searched by the Realm Warden");
    }

    // The target's inventory comes up as evidence in a hidden chest next to the
    // Warden. Each copy is marked and the mirror records where it sits and how
    // many it held.
    private static void OnSearchView(long sender, ZPackage p)
    {
        // The _view check drops a second result while a window is already open.
        if (IsServer || sender != Server || !Player.m_localPlayer || _view) return;
        _target = p.ReadLong();
        _targetName = p.ReadString();
        ZPackage inv = p.ReadPackage();
        var me = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
        if (!prefab) return;
        _view = UnityEngine.Object.Instantiate(prefab,
            me.transform.position, Quaternion.identity).GetComponent<Container>();
        _view.m_name = "Evidence: " + _targetName;
        // Ids restart at "e0" for each search, so old entries must go before new ones are
        // recorded.
        Mirror.Clear();
        var evidence = _view.GetInventory();
        evidence.Load(inv);
        int n = 0;
        foreach (var it in evidence.GetAllItems())
        {
            string id = "e" + n++;
            it.m_customData = it.m_customData ?? new Dictionary<string, string>();
            it.m_customData[Marker] = id;
            // Recording name, slot and stack lets a seizure find the real item even if the target
            // has moved it.
            Mirror[id] = (ItemName(it), it.m_gridPos.x, it.m_gridPos.y, it.m_stack);
        }
        // Subscribing only after marking keeps the loading and marking steps from counting as
        // changes.
        evidence.m_onChanged += OnViewChanged;
        InventoryGui.instance.Show(_view, 1);
    }

    private static string MarkOf(ItemDrop.ItemData it)
    {
        return it?.m_customData != null && it.m_customData.TryGetValue(Marker, out string id) ? id : null;
    }

    // React as soon as the window changes: whatever was taken out of a marked
    // stack is seized from the target right away.
    private static void OnViewChanged()
    {
        if (!_view) return;
        var after = _view.GetInventory().GetAllItems().Where(i => MarkOf(i) != null)
            .GroupBy(MarkOf).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
        foreach (string id in Mirror.Keys.ToList())
        {
            var (name, x, y, were) = Mirror[id];
            // An id missing from the window reads as 0, so the whole recorded stack counts as
            // taken.
            after.TryGetValue(id, out int now);
            if (now >= were) continue;
            int hauled = were - now;
            // The mirror is lowered before the request goes out, so a repeat change event cannot
            // seize the same amount twice.
            Mirror[id] = (name, x, y, now);   // don't take the same copies again
            ZPackage w = new ZPackage();
            w.Write(_target);
            w.Write(name);
            w.Write(x);
            w.Write(y);
            w.Write(hauled);
            // The seized item lands about 0.8 units in front of the Warden and half a unit up.
            w.Write(Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 0.8f + Vector3.up * 0.5f);
            ZRoutedRpc.instance.InvokeRoutedRPC(Server, SeizeReq, w);
        }
    }

    // Evidence copies never stay in the Warden's own inventory. Once the window is
    // closed, anything of the Warden's own left in it goes back to them and the
    // view is torn down.
    public static void Tick()
    {
        var me = Player.m_localPlayer;
        if (!me) return;
        var inv = me.GetInventory();
        // Runs whether or not a window is open, so a copy dragged into the Warden's own bag is
        // removed on the next tick.
        foreach (var it in inv.GetAllItems().Where(i => MarkOf(i) != null).ToList())
            inv.RemoveItem(it);
        if (!_view) return;
        bool open = InventoryGui.instance && InventoryGui.IsVisible()
            && (AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(InventoryGui.instance) as Container) == _view;
        if (open) return;
        // Only unmarked items, meaning things the Warden put in, are handed back. Marked copies
        // are destroyed with the view.
        foreach (var it in _view.GetInventory().GetAllItems().Where(i => MarkOf(i) == null).ToList())
        {
            _view.GetInventory().RemoveItem(it);
            if (!inv.AddItem(it))
                ItemDrop.DropItem(it, it.m_stack, me.transform.position + Vector3.up, Quaternion.identity);
        }
        // Unsubscribe before destroying so no late change event refers to a dead view.
        _view.GetInventory().m_onChanged -= OnViewChanged;
        ZNetScene.instance.Destroy(_view.gameObject);
        _view = null;
        Mirror.Clear();
    }

    private static void OnSeizeReq(long sender, ZPackage p)
    {
        if (!IsServer || !SenderIsAdmin(sender)) return;
        long who = p.ReadLong();
        string name = p.ReadString();
        int x = p.ReadInt();
        int y = p.ReadInt();
        int stack = p.ReadInt();
        Vector3 where = p.ReadVector3();
        ZPackage w = new ZPackage();
        w.Write(name);
        w.Write(x);
        w.Write(y);
        w.Write(stack);
        w.Write(where);
        ZRoutedRpc.instance.InvokeRoutedRPC(who, Seize, w);
        // When the peer has already left, the log names "a player".
        string loser = ZNet.instance.GetPeer(who)?.m_playerName ?? "a player";
        ServerWatch.Log($"The Realm Warden seized {stack} {name} from {loser}");
    }

    private static void OnSeize(long sender, ZPackage p)
    {
        if (IsServer || sender != Server || !Player.m_localPlayer) return;
        string name = p.ReadString();
        int x = p.ReadInt();
        int y = p.ReadInt();
        int stack = p.ReadInt();
        Vector3 at = p.ReadVector3();
        var inv = Player.m_localPlayer.GetInventory();
        var all = inv.GetAllItems();
        // Match the recorded slot first, then any stack with the same name if the player moved the
        // item.
        var it = all.FirstOrDefault(i => ItemName(i) == name && i.m_gridPos.x == x && i.m_gridPos.y == y)
              ?? all.FirstOrDefault(i => ItemName(i) == name);
        if (it == null) return;
        // Never drops more than the stack holds. For example, seizing 10 from a stack of 4 drops
        // 4.
        int amount = Mathf.Min(stack, it.m_stack);
        if (Player.m_localPlayer.IsItemEquiped(it))
            Player.m_localPlayer.UnequipItem(it, false);
        // The clone is made before RemoveItem reduces or removes the original stack.
        ItemDrop.ItemData drop = it.Clone();
        drop.m_stack = amount;
        inv.RemoveItem(it, amount);
        ItemDrop.DropItem(drop, amount, at, Quaternion.identity);
    }

    // Evidence copies are never dropped into the world.
    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    private static class NoCopiesOnTheGround
    {
        private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            // Covers copies dropped from the window or the Warden's inventory. The drop is
            // destroyed right after it spawns.
            if (__result && MarkOf(item) != null)
                ZNetScene.instance.Destroy(__result.gameObject);
        }
    }
}
