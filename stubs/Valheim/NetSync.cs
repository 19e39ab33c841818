// Stand-in for the game's ZDO traffic: changed and destroyed ZDOs travel to the server and on to the other peers,
// and the network scene keeps an instance for each ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZDO
{
    private static readonly Type[] s_valueTypes =
        { typeof(int), typeof(float), typeof(long), typeof(string), typeof(Vector3), typeof(Quaternion), typeof(ZDOID), typeof(byte[]) };
    internal uint m_sentRevision;       // the data revision last sent or received: changed since when it differs

    internal bool IsChanged() => m_dataRevision != m_sentRevision;

    internal void Pack(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_owner); pkg.Write(m_ownerRevision); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<int, object> kv in m_values)
        {
            pkg.Write(kv.Key);
            pkg.Write((byte)Array.IndexOf(s_valueTypes, kv.Value.GetType()));
            pkg.WriteObject(kv.Value);
        }
    }

    // Takes over what the sender has (after the id), unless it was written under an older owner; the result is not a change of this process.
    internal bool Unpack(ZPackage pkg)
    {
        long owner = pkg.ReadLong();
        uint ownerRevision = pkg.ReadUInt();
        bool stale = ownerRevision < m_ownerRevision;
        ZDO into = stale ? new ZDO(m_uid, m_position) : this;
        into.m_owner = owner; into.m_ownerRevision = ownerRevision;
        into.m_prefab = pkg.ReadInt(); into.m_position = pkg.ReadVector3(); into.m_rotation = pkg.ReadQuaternion();
        into.m_values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            into.m_values[key] = pkg.ReadObject(s_valueTypes[pkg.ReadByte()]);
        }
        if (!stale) m_sentRevision = ++m_dataRevision;
        return !stale;
    }
}

public partial class ZDOMan
{
    private static readonly int s_playerPrefab = "Player".GetStableHashCode();
    private readonly HashSet<ZDOID> m_deadIDs = new HashSet<ZDOID>();
    internal readonly HashSet<ZDO> m_touched = new HashSet<ZDO>();     // new, received or destroyed: for ZNetScene

    private static ZPackage Pack(IEnumerable<ZDO> zdos, IEnumerable<ZDOID> destroyed)
    {
        ZPackage body = new ZPackage();
        List<ZDO> list = zdos.ToList();
        body.Write(list.Count);
        foreach (ZDO zdo in list) zdo.Pack(body);
        List<ZDOID> dead = destroyed.ToList();
        body.Write(dead.Count);
        foreach (ZDOID id in dead) body.Write(id);
        return body;
    }

    // What this process changed or destroyed since the last time: to every peer (a client has only the server).
    internal void SendChanges()
    {
        List<ZDO> changed = m_objectsByID.Values.Where(z => z.IsChanged()).ToList();
        if (changed.Count == 0 && m_destroySendList.Count == 0) return;
        ZPackage pkg = Pack(changed, m_destroySendList);
        foreach (ZDO zdo in changed) zdo.m_sentRevision = zdo.m_dataRevision;
        m_destroySendList.Clear();
        if (ZNet.instance) foreach (ZNetPeer peer in ZNet.instance.GetPeers()) peer.m_rpc.Invoke("ZDOData", pkg);
    }

    internal void SendAll(ZNetPeer peer) => peer.m_rpc.Invoke("ZDOData", Pack(m_objectsByID.Values, new ZDOID[0]));

    // Applies a peer's ZDOs; the server passes them on to the others as they came.
    internal void RPC_ZDOData(ZNetPeer sender, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID();
            if (!m_objectsByID.TryGetValue(id, out ZDO zdo))
            {
                zdo = new ZDO(id, Vector3.zero);
                if (!m_deadIDs.Contains(id)) m_objectsByID[id] = zdo;
            }
            bool mine = zdo.IsOwner();
            if (!zdo.Unpack(pkg)) continue;
            m_touched.Add(zdo);
            // Handed to this process: its instance starts where the ZDO says.
            ZNetView view = !mine && zdo.IsOwner() && ZNetScene.instance ? ZNetScene.instance.GetInstance(zdo) : null;
            if (view) view.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID();
            m_deadIDs.Add(id);
            if (!m_objectsByID.Remove(id, out ZDO zdo)) continue;
            zdo.m_destroyed = true;
            m_touched.Add(zdo);
        }
        if (ZNet.instance && ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer != sender) peer.m_rpc.Invoke("ZDOData", pkg);
    }

    // A peer left: the server takes over its ZDOs, and its player's character leaves with it.
    internal void ReleaseZDOs(long uid)
    {
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.GetOwner() == uid).ToList())
        {
            zdo.SetOwner(s_sessionID);
            if (zdo.GetPrefab() != s_playerPrefab) continue;
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.GetInstance(zdo) : null;
            if (view) ZNetScene.instance.Destroy(view.gameObject);
            else DestroyZDO(zdo);
        }
    }
}

public partial class ZNetScene
{
    // Each frame: an instance for each new ZDO, non-owned ones follow their ZDO, destroyed ZDOs lose theirs.
    private void Update()
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null || man.m_touched.Count == 0) return;
        ZDO[] touched = man.m_touched.ToArray();
        man.m_touched.Clear();
        foreach (ZDO zdo in touched)
        {
            ZNetView view = GetInstance(zdo);
            if (zdo.m_destroyed)
            {
                if (!view) continue;
                RemoveInstance(zdo);
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
            else if (view) { if (!zdo.IsOwner()) view.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation()); }
            else CreateInstance(zdo);
        }
    }

    private void CreateInstance(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab || !prefab.GetComponent<ZNetView>()) return;
        ZNetView.s_initZDO = zdo;
        try { Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
        zdo.m_sentRevision = zdo.m_dataRevision;   // what the new instance's Awake wrote is not news for the others
    }
}
