// Stand-in for the modding library's part of the connection handshake: the client's mod list goes first.
using System.Runtime.CompilerServices;

namespace Jotunn.Utils
{
    internal static class Handshake
    {
        private const string VersionRpc = "Jotunn.ModuleVersionData";

        // Hooked in as soon as the library is loaded, before any connection exists.
#pragma warning disable CA2255 // a library that hooks itself in on load is what is wanted here
        [ModuleInitializer]
        internal static void Init() => ZNet.s_newConnection += OnNewConnection;
#pragma warning restore CA2255

        // The server keeps each client's list under the connection's endpoint; a client sends its own at once.
        private static void OnNewConnection(ZNet net, ZRpc rpc)
        {
            if (net.IsServer())
                rpc.Register<ZPackage>(VersionRpc, (r, pkg) => ModCompatibility.ClientVersions[r.GetSocket().GetEndPointString()] = pkg);
            else
                rpc.Invoke(VersionRpc, ModuleVersionData.FromLoadedPlugins().ToPackage());
        }
    }
}
