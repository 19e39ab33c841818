using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Bellero.Warden;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Bellero.Watch
{
    // Turns away games running a Bellero older than a set minimum: the Bastion Ward needs
    // 0.4.18 on everyone's game. Jotunn carries each client's mod list in the handshake but
    // keeps it to itself; the versions observed are kept (both for the admin `versions` command
    // and for telling you on the way out).
    internal static class VersionGate
    {
        public static ConfigEntry<string> Minimum;

        public static void Bind(ConfigFile cfg)
        {
            Minimum = cfg.Bind("Versions", "Minimum", "0.4.18", "Server: games with an older Bellero are turned away (the Bastion Ward needs 0.4.18 on everyone's game). Empty = let any 0.4 in.");
            CommandManager.Instance.AddConsoleCommand(new VersionsCommand());
        }

        // Console endpoint ("ip:port") -> Bellero version, filled at each handshake. Good enough
        // to say who you turned away; a login can leave an old entry behind.
        private static readonly Dictionary<string, string> ByEndpoint = new Dictionary<string, string>();

        // Jotunn's ModuleVersionData: version strings traded by both sides and checked against the
        // local list; reached by reflection.
        private static Version ClientVersion(ZRpc rpc)
        {
            // Any reflection failure is logged and treated as an unknown version, which the gate
            // lets through.
            try
            {
                Type t = AccessTools.TypeByName("Jotunn.Utils.ModCompatibility");
                IDictionary clientVersions = AccessTools.Field(t, "ClientVersions")?.GetValue(null) as IDictionary;
                string ep = rpc.GetSocket().GetEndPointString();
                // Only a ZPackage stored under this exact endpoint string is used; anything else
                // counts as unknown.
                if (clientVersions == null || !clientVersions.Contains(ep) || clientVersions[ep] is not ZPackage) return null;
                Type vd = AccessTools.TypeByName("Jotunn.Utils.ModuleVersionData");
                ZPackage pkg = (ZPackage)clientVersions[ep];
                // The shared package is rewound before parsing and again after, so other readers
                // of the same package start from the beginning.
                pkg.SetPos(0);
                var data = AccessTools.Constructor(vd, new[] { typeof(ZPackage) }).Invoke(new object[] { pkg });
                pkg.SetPos(0);
                foreach (var m in (IEnumerable)AccessTools.Property(vd, "Modules").GetValue(data))
                {
                    Type md = m.GetType();
                    string id = AccessTools.Property(md, "ModID").GetValue(m) as string;
                    // Both identifiers are accepted; the first module matching either one decides
                    // the version.
                    if (id != Plugin.Guid && id != Plugin.Name)
                        continue;
                    return AccessTools.Property(md, "Version").GetValue(m) as Version;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Versions: could not read a client's mod list: " + e.Message);
            }
            return null;
        }

        private static bool TryVersion(string s, out Version v)
        {
            // The Version constructor throws on malformed text, and that failure is turned into a
            // false return.
            try { v = new Version(s); return true; } catch { v = null; return false; }
        }

        private static void Note(string line)
        {
            // Logging is best effort; a write failure is swallowed so it never stops a handshake.
            try { File.AppendAllText(Path.Combine(ServerWatch.DataDir, "watch.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}"); } catch { }
        }

        // Every connected peer with the version seen at its handshake.
        public static string Report()
        {
            // With no ZNet this falls back to an empty list, which reports nobody online.
            List<ZNetPeer> peers = ZNet.instance?.GetPeers() ?? new List<ZNetPeer>();
            if (peers.Count == 0) return "Nobody is online.";
            string min = Minimum.Value;
            return "Bellero versions online" + (string.IsNullOrWhiteSpace(min) ? "" : " (minimum " + min + ")") + ":\n" +
                string.Join("\n", System.Linq.Enumerable.Select(peers, p => "  " + (p.m_playerName ?? p.m_socket.GetHostName()) + ": " +
                    (ByEndpoint.TryGetValue(p.m_socket.GetEndPointString(), out string v) ? v : "unknown")));
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class Gate
        {
            /// <summary>
            /// Low priority lets other prefixes on the handshake run first.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                // Only the server gates; a client's own handshake is left alone.
                if (!__instance.IsServer() || rpc == null) return true;
                string host = rpc.GetSocket().GetHostName();
                Version client = ClientVersion(rpc);
                // Recorded before any decision, so players who are turned away still appear in the
                // map.
                ByEndpoint[rpc.GetSocket().GetEndPointString()] = client?.ToString() ?? "unknown";
                Plugin.Log.LogInfo($"Versions: {host} runs Bellero {(client?.ToString() ?? "(unknown)")}");

                // Fails open: an unreadable client version, a blank minimum, or a minimum that
                // will not parse all admit the player.
                if (client == null || string.IsNullOrWhiteSpace(Minimum.Value)) return true;
                if (!TryVersion(Minimum.Value.Trim(), out Version min)) return true;
                // Version compares field by field, so 0.4.9 counts as older than 0.4.18.
                if (client >= min) return true;

                Plugin.Log.LogWarning($"Versions: turned away {host}: Bellero {client} is older than {min}.");
                Note($"{host} was turned away: Bellero {client}, needs {min} or newer");
                // Sending the version error and skipping the original method drops the connection
                // with the game's usual version message.
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                return false;
            }
        }

        // Asks the server, which alone saw the handshakes.
        private class VersionsCommand : ConsoleCommand
        {
            public override string Name => "versions";
            public override string Help => "Admins: which Bellero version each online player runs.";
            public override void Run(string[] args) => WardenNet.AskServer("versions");
        }
    }
}
