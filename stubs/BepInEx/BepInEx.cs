// Stand-in for the loader: plug-in base class, attributes, plug-in infos, paths and the loader itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        /// <summary>
        /// Only a GUID is kept, so every dependency counts as required here; BepInEx's attribute
        /// also takes flags for soft dependencies and a minimum version.
        /// </summary>
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public Type Type { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        // The loader registers the info before it adds the component; a plug-in made another way reads its own attribute.
        public PluginInfo Info
        {
            get
            {
                // In this stub Info is filled on first read. In BepInEx the plug-in's constructor
                // sets Info, Config and Logger, and registers the Logger with the log system.
                _info ??= Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Type == GetType())
                    ?? new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location, Type = GetType() };
                _info.Instance ??= this;
                return _info;
            }
        }
        /// <summary>
        /// When no file exists, this stub writes one at once. BepInEx creates a plug-in's config
        /// with saveOnInit false, so nothing is written until a setting is bound or saved.
        /// </summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        // Set by the host before loading: <gameDir>/BepInEx/{config,plugins}, and a fresh LogOutput.log.
        public static void SetRoot(string gameDir)
        {
            GameRootPath = Path.GetFullPath(gameDir);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Logging.Logger.StartLogFile(Path.Combine(BepInExRootPath, "LogOutput.log"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads every plug-in assembly under the folder (and the given already-loaded ones), then starts the plug-ins.
        public static List<PluginInfo> LoadPlugins(string folder, params Assembly[] extra)
        {
            var assemblies = new List<Assembly>(extra ?? new Assembly[0]);
            if (folder != null && Directory.Exists(folder))
                foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        AssemblyName an = AssemblyName.GetAssemblyName(dll);
                        Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name) ?? Assembly.LoadFrom(dll);
                        if (!assemblies.Contains(asm)) assemblies.Add(asm);
                    }
                    catch (Exception e) when (e is BadImageFormatException || e is FileLoadException) { }
                }
            return StartPlugins(assemblies);
        }

        private static List<PluginInfo> StartPlugins(IEnumerable<Assembly> assemblies)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    var meta = t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t) ? null : t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID) || found.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = new PluginInfo { Metadata = meta, Location = asm.Location, Type = t };
                }
            }

            // Depth-first order: each plug-in after the ones it depends on; a missing dependency skips the plug-in.
            var order = new List<PluginInfo>();
            var state = new Dictionary<string, int>();
            bool Visit(PluginInfo p)
            {
                string id = p.Metadata.GUID;
                if (state.TryGetValue(id, out int s)) return s == 2;
                state[id] = 1;
                foreach (var dep in p.Type.GetCustomAttributes<BepInDependency>())
                {
                    if (PluginInfos.ContainsKey(dep.DependencyGUID)) continue;
                    if (!found.TryGetValue(dep.DependencyGUID, out var d) || !Visit(d))
                    {
                        Log.LogError($"Skipping [{p}]: it needs {dep.DependencyGUID}, which is missing or cyclic.");
                        return false;
                    }
                }
                state[id] = 2;
                order.Add(p);
                return true;
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);

            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var started = new List<PluginInfo>();
            foreach (var p in order)
            {
                Log.LogInfo($"Loading [{p}]");
                PluginInfos[p.Metadata.GUID] = p;
                try
                {
                    p.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(p.Type);
                    started.Add(p);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.Metadata.GUID);
                    Log.LogError($"Error loading [{p}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            Log.LogMessage($"{started.Count} plugin(s) loaded");
            return started;
        }
    }
}
