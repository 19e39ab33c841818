// Stand-in for the game's world (zones, locations, biomes, day clock), game flow, console, chat and messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static PlayerProfile m_playerProfile;     // set by the host before the network connects
    public bool m_firstSpawn;
    private bool m_shuttingDown;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // The session starts: the network exists from here on and the player spawns for the first time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
        m_firstSpawn = true;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool IsShuttingDown() => m_shuttingDown;

    // Leaves the world: every connection is closed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        // This stub only sets the flag and shuts the network down; the game's Logout also saves
        // the player profile and goes back to the main menu scene.
        m_shuttingDown = true;
        if (ZNet.instance) ZNet.instance.Shutdown();
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x << 16 ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// The world in 64 m zones, its locations and vegetation, and the global keys.
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public partial class ZoneLocation
    {
        public string m_prefabName;
        public string m_name;
        public AssetReference m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => ChangeGlobalKey(name, true);
    public void RemoveGlobalKey(string name) => ChangeGlobalKey(name, false);
}

public partial class ZoneVegetation
{
    public string m_name;
    public GameObject m_prefab;
}

// A prefab that is loaded on demand: Asset is set once Load() has run.
public class AssetReference
{
    private readonly GameObject m_source;
    public GameObject Asset { get; private set; }
    public AssetReference(GameObject source) { m_source = source; }
    public void Load() => Asset = m_source;
    public void Release() => Asset = null;
}

public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }
}

// Biomes in rings around the world's centre, each ring split into sectors turned by the seed.
public partial class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly double m_turn;

    public WorldGenerator(int seed) { instance = this; m_turn = new System.Random(seed).NextDouble() * 360.0; }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float x, float z)
    {
        // Biomes here come from fixed distance rings and eight 45-degree sectors turned by the
        // seed, whereas the game's generator places them with noise, so the same seed and point
        // can give a different biome in this stub than in the game.
        double d = Math.Sqrt(x * x + z * z);
        if (d > 10500.0) return Heightmap.Biome.Ocean;
        if (d > 9000.0) return z >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        if (d < 1000.0) return Heightmap.Biome.Meadows;
        bool odd = (int)(((Math.Atan2(z, x) * 180.0 / Math.PI + m_turn + 360.0) % 360.0) / 45.0) % 2 == 1;
        if (d < 3000.0) return odd ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (d < 5000.0) return odd ? Heightmap.Biome.Plains : Heightmap.Biome.Mountain;
        if (d < 7000.0) return odd ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
        return odd ? Heightmap.Biome.Mountain : Heightmap.Biome.Mistlands;
    }
}

// The day clock, read from the network time: day fraction 0 is midnight, 0.5 noon.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(Now / m_dayLengthSec);
    public static bool CanSleep()
    {
        if (!instance) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}

public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Each $token becomes its translation; an unknown token is shown as its bare name.
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string v) ? v : m.Groups[1].Value);
}

public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

// The game's console: a table of commands keyed by their first word; Jotunn's stand-in registers into it.
public partial class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public Action<string[]> Action;     // gets the words after the command

        public ConsoleCommand(string command, string description, Action<string[]> action, bool isCheat = false)
        {
            Command = command; Description = description; Action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static IEnumerable<ConsoleCommand> Commands => commands.Values;

    // Lines shown in this terminal; each also goes to standard output.
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        System.Console.WriteLine(text);
    }
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) =>
        AddString((timestamp ? "[" + DateTime.Now.ToString("HH:mm:ss") + "] " : "") + user + ": " + text);

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + words[0]);
            return;
        }
        // The dedicated server's own console is its operator's: cheats run there.
        if (command.IsCheat && !m_cheat && !skipAllowedCheck && !(ZNet.instance && ZNet.instance.IsDedicated()))
        {
            AddString("Cheats are not enabled: " + words[0]);
            return;
        }
        // Only the words after the command reach Action in this stub; the game hands its commands
        // an argument object whose Args still hold the command word at index 0.
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        RememberCommand(words[0]);
        command.Action?.Invoke(args);
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public void Print(string text) => AddString(text);
}

public partial class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;
    private readonly Dictionary<GameObject, (string text, float until)> m_npcTexts = new Dictionary<GameObject, (string, float)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_hasFocus;

    // A speech bubble over an NPC, shown for ttl seconds.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large = false)
    {
        m_npcTexts[talker] = (text, Time.time + ttl);
        // Nothing is drawn in this stub and offset, cullDistance and large are ignored; the line
        // only goes to standard output, and the stored text is never culled or expired, while the
        // game shows a floating bubble over the talker.
        System.Console.WriteLine((!string.IsNullOrEmpty(topic) ? topic : talker.GetComponent<Character>() is Character c && c ? c.GetHoverName() : talker.name) + " says: " + text);
    }
    public void ClearNpcText(GameObject talker) => m_npcTexts.Remove(talker);
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    private readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;
    private void Start() => ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool priority = false)
    {
        // The icon, silent and priority arguments are ignored in this stub and the message only
        // goes to the list and standard output, whereas the game shows it on the HUD.
        string line = (type == MessageType.Center ? "[center] " : "[message] ") + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_messages.Add(line);
        System.Console.WriteLine(line);
    }

    // Shown on every player's screen.
    public void MessageAll(MessageType type, string text)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)type, text);
        else ShowMessage(type, text);
    }
}
