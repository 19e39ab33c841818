// Stand-in for the game's own dev commands about the clock and places: skiptime and find.
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal
{
    [ModuleInitializer]
    internal static void AddTradeCommands()
    {
        static void Print(string text) { if (Console.instance) Console.instance.Print(text); else System.Console.WriteLine(text); }
        new ConsoleCommand("skiptime", "[gameseconds] - moves the world's clock ahead (default 240)", args =>
        {
            double s = args.Length > 0 && double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : 240.0;
            if (!ZNet.instance || !ZNet.instance.IsServer() || !EnvMan.instance) { Print("Only the world's host can move its clock."); return; }
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + s);
            int m = Mathf.RoundToInt(EnvMan.instance.GetDayFraction() * 1440f) % 1440;
            Print(string.Format(CultureInfo.InvariantCulture, "Skipping {0} seconds: day {1}, {2}:{3:00}", s, EnvMan.instance.GetDay(), m / 60, m % 60));
        }, true);
        new ConsoleCommand("find", "[text] - the locations whose name holds the text, nearest first", args =>
        {
            Vector3 me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            string text = args.Length > 0 ? args[0] : "";
            var found = ZoneSystem.instance ? ZoneSystem.instance.m_locationInstances.Values
                .Where(l => l.m_location.m_prefabName.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(l => Vector3.Distance(l.m_position, me)).Take(10).ToList() : null;
            if (found == null || found.Count == 0) { Print("Found nothing called " + text + "."); return; }
            foreach (var l in found)
                Print(string.Format(CultureInfo.InvariantCulture, "{0} at {1:0} {2:0}, {3:0} m away", l.m_location.m_prefabName, l.m_position.x, l.m_position.z, Vector3.Distance(l.m_position, me)));
        }, true);
    }
}

public partial class ZNet
{
    public void SetNetTime(double time) => m_netTime = time;
}
