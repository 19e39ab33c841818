/*
 * While connected as a client to a dedicated server, a snapshot of the local character is sent
 * over a routed RPC. Player.OnSpawned starts one coroutine that sends an arrive snapshot, then
 * periodic checkpoints that are sent only when the inventory fingerprint has changed. Game.Logout
 * sends a final leave snapshot. Alerts coming back from the server are shown on screen and in
 * chat, logged, and passed on through Alerts.OnContraband.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Watch;

// The player's side: while connected to a dedicated server, snapshots of the character are sent there.
internal static class ClientWatch
{
    /// <summary>
    /// Each value's ToString() result becomes its key in Snapshot.Stats.
    /// </summary>
    private static readonly PlayerStatType[] TrackedStats =
    {
        (PlayerStatType)6, (PlayerStatType)2, (PlayerStatType)38,
        (PlayerStatType)37, (PlayerStatType)0, (PlayerStatType)48,
        (PlayerStatType)85, (PlayerStatType)27, (PlayerStatType)13,
        (PlayerStatType)16, (PlayerStatType)160, (PlayerStatType)123,
        (PlayerStatType)12, (PlayerStatType)4, (PlayerStatType)21, (PlayerStatType)22,
    };

    /// <summary>
    /// Guards against a second loop: it is set on spawn and cleared when the loop ends.
    /// </summary>
    private static Coroutine _loop;
    /// <summary>
    /// Fingerprint of the last snapshot sent, shared by every kind of send.
    /// </summary>
    private static string _lastSent;

    /// <summary>
    /// False on the host itself, so a listen server reports nothing.
    /// </summary>
    private static bool OnDedicatedServer =>
        ZNet.instance != null && !ZNet.instance.IsServer() && Player.m_localPlayer != null;

    // What the server is sent, read from the live game.
    public static Snapshot Take(string kind)
    {
        var player = Player.m_localPlayer;
        var profile = Game.instance?.GetPlayerProfile();
        // Callers treat null as nothing to send.
        if (player == null || profile == null) return null;

        var s = new Snapshot
        {
            Kind = kind,
            PlayerId = profile.GetPlayerID(),
            Character = profile.GetName(),
            UsedCheats = profile.m_usedCheats,
        };

        foreach (var stats in profile.m_playerStats ?? Array.Empty<PlayerProfile.PlayerStats>())
        {
            if (stats == null) continue;
            if (stats.m_knownWorlds != null) s.KnownWorlds.AddRange(stats.m_knownWorlds.Keys);
            if (stats.m_knownCommands != null) s.KnownCommands.AddRange(stats.m_knownCommands.Keys);
        }
        // The same world or command can appear under several stats entries.
        s.KnownWorlds = s.KnownWorlds.Distinct().ToList();
        // Only the known commands that count as cheats are kept.
        s.KnownCommands = s.KnownCommands.Distinct().Where(IsCheatCommand).ToList();

        // A throwing GetStat stops the loop, but stats already read are kept.
        try
        {
            foreach (var type in TrackedStats)
                s.Stats[type.ToString()] = profile.GetStat(type);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Watch: stats unavailable ({e.GetType().Name})");
        }

        foreach (var item in player.GetInventory().GetAllItems())
            s.Items.Add(new ItemEntry
            {
                Name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name,
                Stack = item.m_stack,
                Quality = item.m_quality,
                Cheated = item.m_cheated,
                Crafter = item.m_crafterName,
            });
        return s;
    }

    // Which entries in the client commands list are cheats: the console's own flag, plus devcommands.
    private static bool IsCheatCommand(string command)
    {
        if (string.IsNullOrEmpty(command)) return false;
        // Only the first word counts, lowercased: "Spawn Troll 3" is checked as "spawn".
        var word = command.Split(' ')[0].ToLowerInvariant();
        if (word == "devcommands") return true;
        // The console's command table is read by reflection on every call; if it is missing or not
        // a dictionary, nothing except devcommands counts.
        if (AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) is not System.Collections.IDictionary commands
            || !commands.Contains(word)) return false;
        return commands[word] is Terminal.ConsoleCommand c && c.IsCheat;
    }

    public static void Send(string kind, bool onlyIfChanged = false)
    {
        if (!OnDedicatedServer) return;
        var snapshot = Take(kind);
        if (snapshot == null) return;

        // An unchanged inventory is not sent again when only changes are asked for.
        var fingerprint = string.Join(";", snapshot.Totals().OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));
        if (onlyIfChanged && fingerprint == _lastSent) return;
        // Set on every send, so arrive and leave also become the baseline for later checkpoints.
        _lastSent = fingerprint;
        ZRoutedRpc.instance.InvokeRoutedRPC(Rpc.ServerPeerId(), Rpc.Snapshot, snapshot.ToPackage());
    }

    private static IEnumerator Loop()
    {
        yield return new WaitForSeconds(3f);
        _lastSent = null;
        SafeSend("arrive");
        while (Player.m_localPlayer != null)
        {
            // The wait never drops below five seconds: a setting of 2 still waits 5.
            yield return new WaitForSeconds(Mathf.Max(5, Settings.CheckpointSeconds.Value));
            SafeSend("checkpoint", onlyIfChanged: true);
        }
        // Clearing this lets the next spawn start a fresh loop.
        _loop = null;
    }

    /// <summary>
    /// Catching here keeps one failed send from ending the coroutine.
    /// </summary>
    private static void SafeSend(string kind, bool onlyIfChanged = false)
    {
        try { Send(kind, onlyIfChanged); }
        catch (Exception e) { Plugin.Log.LogError($"Watch: {kind} not sent: {e}"); }
    }

    public static void OnAlert(long sender, string text)
    {
        // Each output is skipped if its UI object is absent; the log and event still fire.
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"<color=#ff4040>CONTRABAND</color>\n{text}", 0, null, false, true);
        if (Chat.instance)
            Chat.instance.AddString("<color=#ff4040>Bellero</color>", text, Talker.Type.Whisper, true);
        Plugin.Log.LogWarning("Contraband alert: " + text);
        Alerts.Raise(text);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class SpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // Other players' spawns and respawns while a loop runs start nothing new.
            if (__instance != Player.m_localPlayer || _loop != null) return;
            _loop = Plugin.Instance.StartCoroutine(Loop());
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
    private static class LogoutPatch
    {
        /// <summary>
        /// Runs before logout, while the local player still exists.
        /// </summary>
        private static void Prefix() => Send("leave");
    }
}

// What another mod hears when possession is found.
public static class Alerts
{
    public static event Action<string> OnContraband;
    /// <summary>
    /// Does nothing when no other mod has subscribed.
    /// </summary>
    internal static void Raise(string text) => OnContraband?.Invoke(text);
}
