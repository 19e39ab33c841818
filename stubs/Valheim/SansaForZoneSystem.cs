// Stand-in for the game's global keys travelling: the server holds the world's keys and tells every game; a player's
// game that sets or removes one tells the server, and asks for them all once it has joined.
using System.Collections;
using System.Linq;

public partial class ZoneSystem
{
    private void Start()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string, bool>("GlobalKey", (sender, key, on) => ChangeGlobalKey(key, on));
        ZRoutedRpc.instance.Register<string>("GlobalKeys", (sender, keys) =>
        {
            if (ZNet.instance.IsServer()) return;
            m_globalKeys.Clear();
            m_globalKeys.UnionWith(keys.Split(',').Where(k => k.Length > 0));
        });
        ZRoutedRpc.instance.Register("GlobalKeysAsk", sender => ZRoutedRpc.instance.InvokeRoutedRPC(sender, "GlobalKeys", string.Join(",", m_globalKeys)));
        if (ZNet.instance && !ZNet.instance.IsServer()) StartCoroutine(AskGlobalKeys());
    }

    private IEnumerator AskGlobalKeys()
    {
        while (ZNet.instance && !ZNet.instance.IsConnected()) yield return null;
        if (ZNet.instance) ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, "GlobalKeysAsk");
    }

    private static long ServerPeer => ZNet.instance.GetPeers().Find(p => p.m_server)?.m_uid ?? ZRoutedRpc.Everybody;

    // Changed here at once; then the server hears of it, and the server tells every game.
    private void ChangeGlobalKey(string name, bool on)
    {
        name = name.ToLowerInvariant();
        if (on) m_globalKeys.Add(name); else m_globalKeys.Remove(name);
        if (!ZNet.instance || ZRoutedRpc.instance == null) return;
        if (ZNet.instance.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", string.Join(",", m_globalKeys));
        else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, "GlobalKey", name, on);
    }
}
