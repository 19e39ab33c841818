// Stand-in for the game's start: boots a dedicated server or a player's game in this process, runs its frames, takes its input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Host
{
    public partial class Session
    {
        /// <summary>
        /// Every step here advances the game by this fixed 1/30 s, whatever the real clock does,
        /// unlike Unity, where the time of a frame follows the real frame rate.
        /// </summary>
        public const float FrameTime = 1f / 30f;
        public static Session Current { get; private set; }

        public string Role { get; private set; }          // "server" or "client"
        public string Name { get; private set; }          // the character (client only)
        public string Id { get; private set; }            // the player's id the server sees (client only)
        public string World { get; private set; } = "Dedicated";
        public string Dir { get; private set; }
        public int Port { get; private set; } = 2456;
        public string ServerHost { get; private set; } = "127.0.0.1";
        public bool LocalWorld { get; private set; }
        public bool Crossplay { get; private set; }       // the server opens a lobby with a join code on the sign-in service
        public bool Dedicated => Role == "server";
        public bool Running { get; private set; }
        /// <summary>
        /// The profile is kept as a text file of key=value lines, where the game saves each
        /// character in a binary file of its own.
        /// </summary>
        public string ProfilePath => Path.Combine(Dir, "profiles", Name + ".txt");
        public GameObject Main { get; private set; }

        // Every line printed on standard output since the boot (console, chat, messages, log).
        public static readonly List<string> Output = new List<string>();

        // Boots one role in this process (the game is static: one per process). Null with the reason printed when it cannot start.
        public static Session Boot(params string[] args)
        {
            if (Current != null) throw new InvalidOperationException("A game is already running in this process.");
            Capture.Install();
            var s = new Session();
            string error = s.Parse(args);
            if (error != null) { System.Console.WriteLine(error); System.Console.WriteLine(Usage); return null; }
            Current = s;
            return s.Start() ? s : null;
        }

        public const string Usage = "usage: server [--world NAME] [--port N] [--dir DIR] [--crossplay]\n" +
            "       client NAME [--id ID] [--server HOST:PORT] [--world NAME] [--dir DIR]";

        private string Parse(string[] args)
        {
            var rest = new List<string>(args ?? new string[0]);
            string Opt(string key)
            {
                int i = rest.IndexOf(key);
                if (i < 0) return null;
                if (i + 1 >= rest.Count) throw new ArgumentException(key + " needs a value");
                string v = rest[i + 1];
                rest.RemoveRange(i, 2);
                return v;
            }
            try
            {
                string world = Opt("--world"), port = Opt("--port"), dir = Opt("--dir"), id = Opt("--id"), server = Opt("--server");
                Crossplay = rest.Remove("--crossplay");
                if (rest.Count == 0) return "no role given";
                Role = rest[0].ToLowerInvariant();
                if (Role == "client")
                {
                    if (rest.Count < 2) return "client needs a character name";
                    Name = rest[1];
                    rest.RemoveRange(0, 2);
                    Id = id ?? Name;
                    LocalWorld = world != null;
                }
                else if (Role == "server") rest.RemoveAt(0);
                else return "unknown role " + rest[0];
                if (rest.Count > 0) return "unknown argument " + rest[0];
                if (world != null) World = world;
                if (port != null) Port = int.Parse(port, CultureInfo.InvariantCulture);
                if (server != null)
                {
                    int colon = server.LastIndexOf(':');
                    ServerHost = colon < 0 ? server : server.Substring(0, colon);
                    if (colon >= 0) Port = int.Parse(server.Substring(colon + 1), CultureInfo.InvariantCulture);
                }
                Dir = Path.GetFullPath(dir ?? Path.Combine("run", Role + (Name != null ? "-" + Name : "")));
                return null;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException) { return e.Message; }
        }

        private bool Start()
        {
            // 1. the loader: its folder, the graphics device, then the plug-ins beside Bellero.dll.
            Paths.SetRoot(Dir);
            Capture.LogFile = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            // Unity fixes batch mode, the data path and the graphics device when the player starts
            // and only lets code read them; here each session sets them itself before anything
            // wakes.
            Application.isBatchMode = Dedicated;
            Application.persistentDataPath = Dir;
            SystemInfo.graphicsDeviceType = Dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            if (Name != null) Game.m_playerProfile = LoadProfile();
            Chainloader.LoadPlugins(AppContext.BaseDirectory, typeof(Jotunn.Main).Assembly);

            // 2. the game's own prefabs.
            VanillaPrefabs vanilla = VanillaPrefabs.Create();

            // 3. the game's main object: everything wakes at once, as the scene loads.
            string admins = Path.Combine(Dir, "adminlist.txt");
            if (Dedicated && !File.Exists(admins)) File.WriteAllText(admins, "");
            ZNet.s_startAsServer = !(Role == "client" && !LocalWorld);
            ZNet.s_startDedicated = Dedicated;
            ZNet.s_adminListPath = admins;
            ZNet.s_playerId = Id;
            new WorldGenerator(World.GetStableHashCode());
            Main = new GameObject("_GameMain");
            Main.SetActive(false);
            Main.AddComponent<ZNetScene>().m_prefabs.AddRange(vanilla.Prefabs);
            ObjectDB db = Main.AddComponent<ObjectDB>();
            db.m_items.AddRange(vanilla.Items);
            db.m_recipes.AddRange(vanilla.Recipes);
            // The modding library puts the items mods gave it so far into the database as it wakes.
            db.m_items.AddRange(ItemManager.Instance.Items.Select(i => i.ItemPrefab).Where(p => p && !db.m_items.Contains(p)));
            foreach (Type t in new[] { typeof(ZNet), typeof(ZoneSystem), typeof(EnvMan), typeof(Console), typeof(Chat), typeof(MessageHud),
                typeof(InventoryGui), typeof(StoreGui), typeof(TextViewer), typeof(TextInput), typeof(Menu), typeof(SpawnSystem) })
                Main.AddComponent(t);
            Main.GetComponent<ZoneSystem>().m_vegetation.AddRange(vanilla.Vegetation);
            Main.GetComponent<ZoneSystem>().m_locations.AddRange(vanilla.Locations);
            if (!Dedicated)
            {
                var camera = new GameObject("Main Camera");
                camera.transform.SetParent(Main.transform, false);
                camera.AddComponent<Camera>();
                camera.AddComponent<GameCamera>();
            }
            Main.SetActive(true);

            // 4. the modding library's two moments.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.RaisePrefabsRegistered();

            // 5. the network.
            if (Dedicated) ZNet.instance.StartServer(Port);
            else if (!LocalWorld && !Join()) { Shutdown(); return false; }
            if (Dedicated && Crossplay) Main.AddComponent<ZPlayFabMatchmaking>();
            Log("World " + World + (Dedicated ? ", dedicated server on 127.0.0.1:" + Port : LocalWorld ? ", local" : ", joined " + ServerHost + ":" + Port));

            // 6. the session: Game starts on the next frame, then the player spawns.
            Main.AddComponent<Game>();
            Step(1);
            if (!Dedicated) Spawn();
            Running = true;
            return true;
        }

        // Connects and waits (up to 15 s) for the server to take us in.
        private bool Join()
        {
            ZNet.instance.Connect(ServerHost, Port);
            for (int i = 0; i < 450; i++)
            {
                ZNet.ConnectionStatus st = ZNet.instance.GetConnectionStatus();
                if (st == ZNet.ConnectionStatus.Connected) return true;
                if (st != ZNet.ConnectionStatus.Connecting) break;
                Step(1);
                System.Threading.Thread.Sleep((int)(FrameTime * 1000));
            }
            ZNet.ConnectionStatus end = ZNet.instance.GetConnectionStatus();
            Log("Could not join " + ServerHost + ":" + Port + ": " + (end == ZNet.ConnectionStatus.Connecting ? "no answer" : end.ToString()));
            return false;
        }

        private void Spawn()
        {
            PlayerProfile profile = Game.m_playerProfile;
            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            // A player with no custom spawn point appears at the world origin here, where the game
            // looks for its start location instead.
            Vector3 at = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : Vector3.zero;
            Player player = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Player>();
            player.SetLocalPlayer();
            player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
            if (m_inventory != null) player.GetInventory().Load(new ZPackage(Convert.FromBase64String(m_inventory)));
            foreach (var c in m_custom) player.m_customData[c.Key] = c.Value;
            player.OnSpawned();
            Log(profile.GetName() + " spawned at " + at);
        }

        public void Step(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Step(FrameTime);
        }

        // One line typed on standard input: a host verb (a method Verb_<name> in any part of this class,
        // standing for the player's hands) or a console line.
        public void Line(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || !Running) return;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            MethodInfo verb = typeof(Session).GetMethod("Verb_" + words[0].ToLowerInvariant(), BindingFlags.NonPublic | BindingFlags.Instance);
            if (verb != null) verb.Invoke(this, new object[] { words.Skip(1).ToArray() });
            else Console.instance.TryRunCommand(line);
        }

        [Description("help: this list")]
        private void Verb_help(string[] args)
        {
            foreach (MethodInfo m in typeof(Session).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Where(m => m.Name.StartsWith("Verb_")).OrderBy(m => m.Name, StringComparer.Ordinal))
                Log("  " + m.GetCustomAttribute<DescriptionAttribute>()?.Description);
            Log("Console commands: " + string.Join(", ", Terminal.Commands.Select(c => c.Command).OrderBy(c => c, StringComparer.Ordinal)));
        }

        [Description("logout: leave the world and exit")]
        private void Verb_logout(string[] args) => Logout();

        // Leaves through the game's own Logout, keeps the profile, then stops.
        public void Logout()
        {
            if (!Running) return;
            if (Game.instance) Game.instance.Logout();
            Step(1);
            Shutdown();
            Log("Logged out.");
        }

        private void Shutdown()
        {
            Running = false;
            if (Game.m_playerProfile != null) SaveProfile(Game.m_playerProfile);
            if (ZNet.instance) ZNet.instance.Shutdown();
        }

        // The profile file: name, id, spawn point, stats, known worlds and commands, cheats flag, inventory and the player's
        // custom data, one "key=value" a line.
        private string m_inventory;     // the inventory as the profile keeps it (base64 of the game's own save)
        private readonly Dictionary<string, string> m_custom = new Dictionary<string, string>();   // "custom.KEY"

        private PlayerProfile LoadProfile()
        {
            var kv = File.Exists(ProfilePath)
                ? File.ReadAllLines(ProfilePath).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim())
                : new Dictionary<string, string>();
            var profile = kv.TryGetValue("id", out string id) && long.TryParse(id, out long pid) ? new PlayerProfile(Name, pid) : new PlayerProfile(Name);
            if (kv.TryGetValue("spawn", out string spawn))
            {
                float[] v = spawn.Split(',').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length == 3) profile.SetCustomSpawnPoint(new Vector3(v[0], v[1], v[2]));
            }
            // Stats, known worlds and commands ("stat.N", "world.W", "command.C"), the cheats flag and the inventory.
            PlayerProfile.PlayerStats stats = profile.m_playerStats[0];
            foreach (var e in kv)
            {
                float.TryParse(e.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                if (e.Key.StartsWith("stat.") && int.TryParse(e.Key.Substring(5), out int n)) stats.m_stats[(PlayerStatType)n] = f;
                else if (e.Key.StartsWith("world.")) stats.m_knownWorlds[e.Key.Substring(6)] = f;
                else if (e.Key.StartsWith("command.")) stats.m_knownCommands[e.Key.Substring(8)] = f;
                else if (e.Key.StartsWith("custom.")) m_custom[e.Key.Substring(7)] = e.Value;
            }
            stats.m_knownWorlds[World] = (stats.m_knownWorlds.TryGetValue(World, out float visits) ? visits : 0f) + 1f;
            profile.m_usedCheats = kv.TryGetValue("cheats", out string cheats) && cheats == "True";
            kv.TryGetValue("inventory", out m_inventory);
            SaveProfile(profile);
            return profile;
        }

        private void SaveProfile(PlayerProfile p)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
            var sb = new StringBuilder();
            sb.Append("name=").Append(p.GetName()).Append('\n').Append("id=").Append(p.GetPlayerID()).Append('\n');
            if (p.HaveCustomSpawnPoint())
            {
                Vector3 s = p.GetCustomSpawnPoint();
                sb.Append(string.Format(CultureInfo.InvariantCulture, "spawn={0},{1},{2}\n", s.x, s.y, s.z));
            }
            PlayerProfile.PlayerStats stats = p.m_playerStats[0];
            foreach (var e in stats.m_stats) sb.Append(string.Format(CultureInfo.InvariantCulture, "stat.{0}={1}\n", (int)e.Key, e.Value));
            foreach (var e in stats.m_knownWorlds) sb.Append(string.Format(CultureInfo.InvariantCulture, "world.{0}={1}\n", e.Key, e.Value));
            foreach (var e in stats.m_knownCommands) sb.Append(string.Format(CultureInfo.InvariantCulture, "command.{0}={1}\n", e.Key, e.Value));
            sb.Append("cheats=").Append(p.m_usedCheats).Append('\n');
            if (Player.m_localPlayer)
            {
                var pkg = new ZPackage();
                Player.m_localPlayer.GetInventory().Save(pkg);
                m_inventory = Convert.ToBase64String(pkg.GetArray());
                m_custom.Clear();
                foreach (var c in Player.m_localPlayer.m_customData) m_custom[c.Key] = c.Value;
            }
            if (m_inventory != null) sb.Append("inventory=").Append(m_inventory).Append('\n');
            foreach (var c in m_custom) sb.Append("custom.").Append(c.Key).Append('=').Append(c.Value).Append('\n');
            File.WriteAllText(ProfilePath, sb.ToString());
        }

        // The host's own lines go where the game's do: standard output and the log.
        private static readonly BepInEx.Logging.ManualLogSource HostLog = new BepInEx.Logging.ManualLogSource("Host");
        public static void Log(string text) => HostLog.LogMessage(text);

        // Copies every line written to standard output into Output, and the game's own lines (console, chat, messages) into the log.
        private sealed class Capture : TextWriter
        {
            private static bool s_installed;
            private static readonly Regex LoggerLine = new Regex(@"^\[(Fatal|Error|Warning|Message|Info|Debug) *:");
            internal static string LogFile;
            private readonly TextWriter m_inner;
            private readonly StringBuilder m_line = new StringBuilder();
            private Capture(TextWriter inner) { m_inner = inner; }
            public override Encoding Encoding => m_inner.Encoding;

            public static void Install()
            {
                if (s_installed) return;
                s_installed = true;
                System.Console.SetOut(TextWriter.Synchronized(new Capture(System.Console.Out)));
            }

            public override void Write(char c)
            {
                if (c != '\n') { m_line.Append(c); return; }
                string text = m_line.ToString().TrimEnd('\r');
                m_line.Clear();
                WriteLine(text);
            }
            public override void Write(string s) { if (s != null) foreach (char c in s) Write(c); }

            // The loader's entries are in the log already; anything else is added to it.
            public override void WriteLine(string s)
            {
                s ??= "";
                m_inner.WriteLine(s);
                lock (Output) Output.AddRange(s.Split('\n'));
                if (LogFile == null || LoggerLine.IsMatch(s)) return;
                try { File.AppendAllText(LogFile, s + Environment.NewLine); } catch (IOException) { }
            }
            public override void Flush() => m_inner.Flush();
        }
    }
}
