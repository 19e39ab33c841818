// Stand-in for the modding library: its plug-in entry and the mod-version data traded at connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace Jotunn
{
    // A plug-in of its own, so the loader starts it before the mods that depend on it.
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce; VersionStrictness = strictness;
        }
    }

    public static class ModCompatibility
    {
        // Each client's mod list as received in the handshake, by its endpoint string ("ip:port").
        public static readonly Dictionary<string, ZPackage> ClientVersions = new Dictionary<string, ZPackage>();
    }

    public class ModModule
    {
        public string ModID { get; }
        public string Name { get; }
        public Version Version { get; }
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public ModModule(string id, string name, Version version, CompatibilityLevel level, VersionStrictness strictness)
        {
            ModID = id; Name = name; Version = version; CompatibilityLevel = level; VersionStrictness = strictness;
        }
        public override string ToString() => $"{Name} {Version}";
    }

    // The list of network-relevant mods one game runs; travels as a ZPackage.
    public class ModuleVersionData
    {
        public List<ModModule> Modules { get; } = new List<ModModule>();

        public ModuleVersionData(IEnumerable<ModModule> modules) { Modules.AddRange(modules); }

        public ModuleVersionData(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Modules.Add(new ModModule(pkg.ReadString(), pkg.ReadString(), new Version(pkg.ReadString()),
                    (CompatibilityLevel)pkg.ReadInt(), (VersionStrictness)pkg.ReadInt()));
        }

        public ZPackage ToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Modules.Count);
            foreach (var m in Modules)
            {
                pkg.Write(m.ModID); pkg.Write(m.Name); pkg.Write(m.Version.ToString());
                pkg.Write((int)m.CompatibilityLevel); pkg.Write((int)m.VersionStrictness);
            }
            return pkg;
        }

        // This game's own list: every loaded plug-in that carries a NetworkCompatibility attribute.
        public static ModuleVersionData FromLoadedPlugins() =>
            new ModuleVersionData(Chainloader.PluginInfos.Values
                .Select(p => (p, a: p.Type?.GetCustomAttribute<NetworkCompatibilityAttribute>()))
                .Where(x => x.a != null)
                .OrderBy(x => x.p.Metadata.GUID, StringComparer.Ordinal)
                .Select(x => new ModModule(x.p.Metadata.GUID, x.p.Metadata.Name, x.p.Metadata.Version, x.a.EnforceModOnClients, x.a.VersionStrictness)));
    }
}

// Bellero imports these namespaces but calls nothing in them; each holds only a marker so the imports resolve.
namespace Jotunn.Extensions { internal static class NamespaceMarker { } }
namespace Jotunn.GUI { internal static class NamespaceMarker { } }
