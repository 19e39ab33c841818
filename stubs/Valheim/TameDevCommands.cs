// Stand-in for the game's own "tame" dev command: every tameable creature near the player turns tame at once.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal
{
    [ModuleInitializer]
    internal static void AddTameCommands() => new ConsoleCommand("tame", "tames all nearby tameable creatures", args =>
    {
        if (!Player.m_localPlayer) return;
        DevPrint("Tamed " + Tameable.TameAllInArea(Player.m_localPlayer.transform.position, 20f) + " creatures");
    }, true);
}

public partial class Tameable
{
    public static int TameAllInArea(Vector3 point, float radius)
    {
        int n = 0;
        foreach (Tameable t in Object.FindObjectsOfType<Tameable>())
            if (t && !t.IsTamed() && Vector3.Distance(t.transform.position, point) <= radius) { t.Tame(); n++; }
        return n;
    }
}
