/*
 * Tracks players on the server from snapshots sent over the network. OnSnapshot decodes a package,
 * and Handle loads the stored JSON record for that account and character. On arrival, Handle
 * compares the snapshot with the previous one, then updates and rewrites the record. Charges
 * become an event, a log note, an incidents-file entry and an alert RPC to each connected admin,
 * while inventory differences become a separate event. Sessions open on arrival and close on
 * "leave", on a later arrival, or through the Harmony prefix on ZNet.Disconnect, which finds the
 * record through OpenByPeer; each close appends a CSV row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Bellero.Watch;

/// Server half of the watch: keeps the latest snapshot per player in its own data folder, judges
/// each arrival against the last snapshot seen, and tells connected admins when a character is
/// caught.
internal static class ServerWatch
{
    /// <summary>
    /// Maps a peer uid to the record file of its open session, so a disconnect can close the
    /// session without any snapshot. Entries are added on arrival and removed on leave or
    /// disconnect, and the map lives only in memory.
    /// </summary>
    private static readonly Dictionary<long, string> OpenByPeer = new();
    /// <summary>
    /// Indented output, shared by every JSON file written here.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new() { Formatting = Formatting.Indented };

    /// <summary>
    /// The folder sits under the BepInEx config path and is created on every read, so callers can
    /// write into it without checking first.
    /// </summary>
    public static string DataDir
    {
        get
        {
            string dir = Path.Combine(Paths.ConfigPath, "Bellero");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Created on every read, like DataDir.
    /// </summary>
    private static string PlayersDir
    {
        get
        {
            string dir = Path.Combine(DataDir, "players");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string IncidentsPath => Path.Combine(DataDir, "incidents.json");
    private static string LogPath => Path.Combine(DataDir, "watch.log");

    private static string SessionsPath => Path.Combine(DataDir, "sessions.csv");
    private static string EventsPath => Path.Combine(DataDir, "events.json");

    /// <summary>
    /// Runs only on the server. It returns quietly when the package does not decode to a snapshot
    /// or the sender is not a connected peer. Any exception, including a failed record write in
    /// Handle, is logged rather than thrown, so one bad package leaves the handler working.
    /// </summary>
    public static void OnSnapshot(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        try
        {
            Snapshot snap = Snapshot.FromPackage(pkg);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (snap == null || peer == null) return;
            Handle(peer, snap);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Watch: " + e);
        }
    }

    /// One file per character and account.
    private static string FileFor(string host, long id)
    {
        // Host and player id are joined by an underscore, and any character invalid in a file name
        // becomes '_'. For example, where ':' is invalid, host "a:b" with id 7 gives "a_b_7.json".
        string safe = new string((host + "_" + id).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(PlayersDir, safe + ".json");
    }

    public static IEnumerable<PlayerRecord> AllRecords()
    {
        // Files that fail to read or parse, or that parse to null, are skipped rather than failing
        // the whole listing. The query is lazy, so files are read only as the caller enumerates.
        return Directory.GetFiles(PlayersDir, "*.json")
            .Select(f => { try { return JsonConvert.DeserializeObject<PlayerRecord>(File.ReadAllText(f)); } catch { return null; } })
            .Where(r => r != null);
    }

    public static List<Incident> Incidents()
    {
        // A missing, unreadable or null-parsing file gives an empty list.
        try { return File.Exists(IncidentsPath) ? JsonConvert.DeserializeObject<List<Incident>>(File.ReadAllText(IncidentsPath)) ?? [] : []; }
        catch { return []; }
    }

    private static void Handle(ZNetPeer peer, Snapshot snap)
    {
        // A record is keyed by the socket host name together with the player id from the snapshot.
        string host = peer.m_socket.GetHostName();
        string path = FileFor(host, snap.PlayerId);
        PlayerRecord rec = null;
        if (File.Exists(path))
        {
            // A corrupt record leaves rec null, so the arrival is judged as a first sighting.
            try { rec = JsonConvert.DeserializeObject<PlayerRecord>(File.ReadAllText(path)); } catch { }
        }
        // Taken before LastSeen is overwritten below, so the admin digest covers the gap since
        // that admin's previous snapshot.
        DateTime? previousSeen = rec?.LastSeen;

        if (snap.Kind == "arrive")
        {
            string changes = Changes(rec, snap);
            if (changes != null) AddEvent(snap.Character, "changes", changes);
            List<string> judgment = Judge(rec, snap);
            // Exemption is applied after judging, so the charges still reach the log through Note
            // but never become a catch event or an incident.
            if (judgment.Count > 0 && Settings.IsExempt(snap.Character, host))
            {
                Note($"{snap.Character} ({host}) is exempt; not charged with: {string.Join("; ", judgment)}");
                judgment.Clear();
            }
            if (judgment.Count > 0) AddEvent(snap.Character, "catch", string.Join("; ", judgment));
            // False when the only charges are the two trailing lines; for example, a judgment
            // holding just "also gained while away" counts as not carrying.
            bool carrying = judgment.Any(x => !x.StartsWith("also gained") && !x.StartsWith("visited other worlds"));
            Pets.Sansa.OnArrival(peer, carrying);
            Note($"{snap.Character} ({host}) arrived carrying {snap.Items.Sum(i => i.Stack)} items" +
                 (judgment.Count > 0 ? " - CHARGES: " + string.Join("; ", judgment) : " - clean"));
            if (judgment.Count > 0)
            {
                Report(new Incident { When = DateTime.Now, Character = snap.Character, Host = host, Charges = judgment });
            }
        }

        // A leave snapshot for an unknown character creates a record with no session and zero
        // count.
        rec ??= new PlayerRecord();
        if (snap.Kind == "arrive")
        {
            // A session that was never closed is ended at the previous LastSeen rather than now,
            // so the unseen gap is not counted as playtime.
            if (rec.OnlineSince != null) CloseSession(rec, rec.LastSeen, "no leave recorded");
            rec.OnlineSince = DateTime.Now;
            rec.Sessions++;
            rec.FirstSeen ??= DateTime.Now;
            // Lets OnDisconnect find this record by peer uid alone.
            OpenByPeer[peer.m_uid] = path;
        }
        else if (snap.Kind == "leave" && rec.OnlineSince != null)
        {
            // A leave with no open session only refreshes the stored fields below.
            CloseSession(rec, DateTime.Now, "left");
            OpenByPeer.Remove(peer.m_uid);
        }
        rec.Host = host;
        rec.Character = snap.Character;
        rec.PlayerId = snap.PlayerId;
        rec.LastSeen = DateTime.Now;
        rec.UsedCheats = snap.UsedCheats;
        rec.KnownWorlds = snap.KnownWorlds;
        rec.KnownCommands = snap.KnownCommands;
        rec.Stats = snap.Stats;
        rec.Last = snap;
        // The whole record is rewritten on every snapshot; write errors propagate to OnSnapshot's
        // catch.
        File.WriteAllText(path, JsonConvert.SerializeObject(rec, Json));

        if (snap.Kind == "arrive" && ZNet.instance.IsAdmin(host))
        {
            // An admin with no earlier record gets the past day's events.
            SendDigest(peer.m_uid, previousSeen ?? DateTime.Now.AddDays(-1), "since you were last here");
        }
    }

    /// What visibly changed between this character's last snapshot and this arrival: what it came
    /// back with and what it came back without. Null when nothing changed.
    private static string Changes(PlayerRecord rec, Snapshot now)
    {
        // Nothing to compare on a first sighting.
        if (rec?.Last == null) return null;
        Dictionary<string, int> before = rec.Last.Totals();
        Dictionary<string, int> after = now.Totals();
        // Lists the names whose count in a exceeds their count in b, with the excess, largest
        // first; swapping the arguments gives the losses. For example, Wood 10 before and Wood 25
        // plus Stone 3 after give gained [(Wood, 15), (Stone, 3)] and nothing lost.
        static List<(string Name, int Count)> surplus(Dictionary<string, int> a, Dictionary<string, int> b) => a
            .Select(kv => (Name: kv.Key, Count: kv.Value - (b.TryGetValue(kv.Key, out int x) ? x : 0)))
            .Where(x => x.Count > 0).OrderByDescending(x => x.Count).ToList();
        var gained = surplus(after, before);
        var lostItems = surplus(before, after);
        if (gained.Count == 0 && lostItems.Count == 0) return null;
        // rec.LastSeen still holds the previous snapshot's time, since Handle updates it only
        // after this call.
        TimeSpan away = DateTime.Now - rec.LastSeen;
        // For example, 90 minutes away gives "1h 30m", and 40 minutes gives "40m".
        string when = away.TotalHours >= 1 ? $"{(int)away.TotalHours}h {away.Minutes:00}m" : $"{away.Minutes}m";
        return $"away {when}; " +
               (gained.Count > 0 ? $"came back with {ItemList(gained, "+")}" : "") +
               (gained.Count > 0 && lostItems.Count > 0 ? "; " : "") +
               (lostItems.Count > 0 ? $"came back without {ItemList(lostItems, "-")}" : "");
    }

    private static List<WatchEvent> Events()
    {
        // When there is no events file but an incidents file exists, the events file is first
        // seeded with each incident as a "catch" event.
        if (!File.Exists(EventsPath) && File.Exists(IncidentsPath))
        {
            try
            {
                File.WriteAllText(EventsPath, JsonConvert.SerializeObject(Incidents()
                    .Select(i => new WatchEvent { When = i.When, Character = i.Character,
                        Kind = "catch", Text = string.Join("; ", i.Charges) }).ToList(), Json));
            }
            catch { }
        }
        try { return File.Exists(EventsPath) ? JsonConvert.DeserializeObject<List<WatchEvent>>(File.ReadAllText(EventsPath)) ?? [] : []; }
        catch { return []; }
    }

    /// Public so the always-on pieces (Realm Warden) can write to the same log and digests.
    public static void AddEvent(string character, string kind, string text)
    {
        Records.Load();
        var events = Events();
        events.Add(new WatchEvent { When = DateTime.Now, Character = character, Kind = kind, Text = text });
        // Keeps the newest 1000 events; with 1001, Skip(1) drops the oldest.
        if (events.Count > 1000) events = events.Skip(events.Count - 1000).ToList();
        Records.FromEvent(DateTime.Now, character, kind, text, true);
        // A failed write is ignored, so the new event is missing from the file, although
        // Records.FromEvent has already received it.
        try { File.WriteAllText(EventsPath, JsonConvert.SerializeObject(events, Json)); } catch { }
    }

    /// The digest an admin gets on connect: what was caught, and what changed, since they were here.
    public static void SendDigest(long peerId, DateTime since, string label)
    {
        // Catches come first, warden lines second, and everything else third, each group in time
        // order.
        var matching = Events().Where(e => e.When > since)
            .OrderBy(e => e.Kind == "catch" ? 0 : e.Kind == "warden" ? 1 : 2).ThenBy(e => e.When).ToList();
        var lines = new List<string> { matching.Count == 0 ? $"Watch: nothing to report {label}."
            : $"Watch: {matching.Count} report{(matching.Count == 1 ? "" : "s")} {label}:" };
        // Only the first 40 entries in that order become lines, but the RPC still carries the full
        // match count.
        foreach (var e in matching.Take(40))
        {
            string tag = e.Kind == "catch" ? "<color=#ff4040>CAUGHT</color>"
                : e.Kind == "warden" ? "<color=#ffcc66>WARDEN</color>" : "<color=#9fd0ff>CHANGED</color>";
            lines.Add($"{e.When:MMM d HH:mm}  {tag}  {e.Character}: {e.Text}");
        }
        if (matching.Count > 40) lines.Add($"... and {matching.Count - 40} more (watchlog <hours> on the server log: BepInEx/config/Bellero/events.json)");
        ZRoutedRpc.instance.InvokeRoutedRPC(peerId, Warden.WardenNet.DigestRpc, matching.Count, string.Join("\n", lines));
    }

    private static void CloseSession(PlayerRecord rec, DateTime end, string how)
    {
        // Callers must make sure OnlineSince is set; all three call sites check it first.
        DateTime start = rec.OnlineSince.Value;
        // A negative span, such as from a clock change, counts as zero.
        double seconds = Math.Max(0, (end - start).TotalSeconds);
        rec.SecondsOnServer += seconds;
        rec.OnlineSince = null;
        try
        {
            // The header is written only when the file does not yet exist; each close then appends
            // one row.
            if (!File.Exists(SessionsPath))
                File.WriteAllText(SessionsPath, "character,account,start,end,minutes,how" + Environment.NewLine);
            File.AppendAllText(SessionsPath,
                $"{rec.Character},{rec.Host},{start:yyyy-MM-dd HH:mm:ss},{end:yyyy-MM-dd HH:mm:ss},{seconds / 60:0.0},{how}{Environment.NewLine}");
        }
        catch { }
    }

    /// Called before ZNet.Disconnect runs: closes the open session of the peer that is leaving.
    public static void OnDisconnect(ZNetPeer peer)
    {
        // Only peers that arrived while this server ran have an entry, so others are ignored.
        if (peer == null || !OpenByPeer.TryGetValue(peer.m_uid, out string path)) return;
        OpenByPeer.Remove(peer.m_uid);
        try
        {
            var rec = JsonConvert.DeserializeObject<PlayerRecord>(File.ReadAllText(path));
            // Nothing is written when the stored record shows no open session.
            if (rec?.OnlineSince == null) return;
            CloseSession(rec, DateTime.Now, "disconnected");
            File.WriteAllText(path, JsonConvert.SerializeObject(rec, Json));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Watch session: " + e);
        }
    }

    /// Time each character has spent on this server since Bellero was there to see it, longest
    /// first. Sessions still open count up to now.
    public static string PlaytimeReport()
    {
        // Open sessions add the time elapsed since OnlineSince. For example, 3600 stored seconds
        // plus 600 seconds online gives 4200, shown as "1h 10m". AllWorlds adds the TimeInBase and
        // TimeOutOfBase stats, with missing keys counting as zero.
        var rows = AllRecords().Select(r => (
            r.Character,
            Secs: r.SecondsOnServer + (r.OnlineSince == null ? 0 : (DateTime.Now - r.OnlineSince.Value).TotalSeconds),
            r.Sessions,
            Online: r.OnlineSince != null,
            AllWorlds: r.Stats != null ? ((r.Stats.TryGetValue("TimeInBase", out float a) ? a : 0f)
                + (r.Stats.TryGetValue("TimeOutOfBase", out float b) ? b : 0f)) : 0f,
            Since: r.FirstSeen)).OrderByDescending(x => x.Secs).ToList();
        // No readable record files means no rows.
        if (rows.Count == 0) return "No time recorded yet.";
        return "Time on Lordeto (since Bellero 0.4.3):\n" + string.Join("\n", rows.Select(x =>
            $"{x.Character}: {Duration(x.Secs)} in {x.Sessions} session{(x.Sessions == 1 ? "" : "s")}{(x.Online ? " (online now)" : "")}" +
            (x.AllWorlds > 0 ? "; character total, all worlds: " + Duration(x.AllWorlds) : "")));
    }

    /// What a known character is being charged with, given the gear that came with the login. Empty
    /// for a clean arrival. Charges are new items made with cheats, cheats switched on, newly used
    /// console commands, boss-gated items, and gains of at least BigGainStacks full stacks of one
    /// item; smaller gains only count when AlertOnAnyGain is on or something else was charged.
    private static List<string> Judge(PlayerRecord rec, Snapshot now)
    {
        var charges = new List<string>();
        bool known = rec?.Last != null;
        var before = known ? rec.Last.Totals() : new Dictionary<string, int>();
        var after = now.Totals();
        // The cheat charge needs the total of cheated stacks to rise since the last snapshot;
        // still carrying the same 5 cheated items raises no new charge.
        int cheatStacksBefore = known ? rec.Last.Items.Where(i => i.Cheated).Sum(i => i.Stack) : 0;
        var cheatStacks = now.Items.Where(i => i.Cheated).GroupBy(i => i.Name)
            .Select(g => $"{g.Sum(i => i.Stack)} {g.Key}").ToList();
        if (cheatStacks.Count > 0 &&
            now.Items.Where(i => i.Cheated).Sum(i => i.Stack) > cheatStacksBefore)
            charges.Add("carrying items made with cheats: " + string.Join(", ", cheatStacks));
        // Charged only when the flag newly turns on, or on a first sighting.
        if (now.UsedCheats && (!known || !rec.UsedCheats)) charges.Add("this character has used cheats");

        // On a first sighting every known command counts as new.
        var newCommands = now.KnownCommands.Except(known ? rec.KnownCommands : []).ToList();
        if (newCommands.Count > 0) charges.Add("console commands used: " + string.Join(", ", newCommands));

        // Boss-gated items: checked before the generic gain lines so they are not also reported as
        // an ordinary pickup.
        var contraband = after.Select(kv => (Name: kv.Key, Count: kv.Value - (before.TryGetValue(kv.Key, out int had) ? had : 0), Boss: Contraband.BossNeeded(kv.Key)))
            .Where(x => x.Count > 0 && x.Boss != null)
            .Select(x => $"{x.Count} {x.Name} (needs {x.Boss})").ToList();
        // This also runs on a first sighting, when before is empty, so every boss-gated item
        // carried counts.
        if (contraband.Count > 0) charges.Add("contraband: " + string.Join(", ", contraband));
        // Gains and world visits are judged only against a previous snapshot.
        if (known)
        {
            var gained = after.Select(kv => (kv.Key, Diff: kv.Value - (before.TryGetValue(kv.Key, out int had) ? had : 0)))
                .Where(x => x.Diff > 0 && Contraband.BossNeeded(x.Key) == null).ToList();
            // The threshold is at least one stack. With BigGainStacks 2 and a max stack of 50,
            // +100 is a big haul, while +99 falls to others.
            int big = Math.Max(1, Settings.BigGainStacks.Value);
            var bigHauls = gained.Where(x => x.Diff >= big * MaxStack(x.Key)).ToList();
            if (bigHauls.Count > 0)
                charges.Add("came back with a big haul: " + string.Join(", ", bigHauls.Select(x => $"+{x.Diff} {x.Key}")));
            // Removes the big hauls by tuple equality, leaving the smaller gains.
            var others = gained.Except(bigHauls).ToList();
            // Depends on the charges added above, so changing the order of these checks changes
            // which lines appear.
            if (others.Count > 0 && (Settings.AlertOnAnyGain.Value || charges.Count > 0))
                charges.Add("also gained while away: " + string.Join(", ", others.Select(x => $"+{x.Diff} {x.Key}")));

            var newWorlds = now.KnownWorlds.Except(rec.KnownWorlds).ToList();
            // New worlds appear only as an addition to some other charge.
            if (newWorlds.Count > 0 && charges.Count > 0)
                charges.Add("visited other worlds since last time: " + string.Join(", ", newWorlds));
        }
        return charges;
    }

    private static int MaxStack(string item)
    {
        // Uses Unity's object truthiness; with no ObjectDB or an unknown item, the fallback is 50.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
        var ud = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return ud ? Math.Max(1, ud.m_itemData.m_shared.m_maxStackSize) : 50;
    }

    private static void Report(Incident inc)
    {
        // Reads and rewrites the whole incidents file; unlike events, the list has no cap.
        var all = Incidents();
        all.Add(inc);
        File.WriteAllText(IncidentsPath, JsonConvert.SerializeObject(all, Json));
        string msg = inc.Character + ": " + string.Join("\n", inc.Charges);
        foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
        {
            // Admin status is checked by host name, the same key that records use.
            if (ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Rpc.Alert, msg);
            }
        }
    }

    /// Always-on events (the Realm Warden) land in the same log and event list as the watch's own.
    public static void Log(string line) { Note(line); AddEvent("Realm Warden", "warden", line); }

    private static void Note(string line)
    {
        Plugin.Log.LogInfo("Watch: " + line);
        // After the BepInEx log line, file write errors are ignored.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}"); }
        catch { }
    }

    /// Group list for a change line: "+17 Gold, +4 BronzeNails (+30 more)", capped at 12 entries.
    internal static string ItemList(List<(string Name, int Count)> items, string sign)
    {
        // The sign is prefixed to each count; 15 entries give the first 12 plus " (+3 more)".
        string s = string.Join(", ", items.Take(12).Select(x => $"{sign}{x.Count} {x.Name}"));
        return s + (items.Count > 12 ? $" (+{items.Count - 12} more)" : "");
    }

    /// "4h 23m" or "35m".
    internal static string Duration(double seconds)
    {
        // Days fold into hours: 90000 seconds gives "25h 00m", and 125 seconds gives "2m".
        TimeSpan t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{t.Minutes}m";
    }
}

/// Closes a peer's open session on the server before ZNet drops it.
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect), new Type[] { typeof(ZNetPeer) })]
internal static class SessionPatches
{
    // As a prefix it runs before the original Disconnect, while the peer is still intact, and only
    // on the server.
    private static void Prefix(ZNetPeer peer)
    {
        if (ZNet.instance && ZNet.instance.IsServer()) ServerWatch.OnDisconnect(peer);
    }
}
