/*
 * Tests the Watch feature in two ways: end to end with a real server and clients that join it or
 * play in a local world, and in this process by calling internal Bellero.Watch methods through
 * reflection. Each test instance has its own port and server folder, where the server keeps
 * watch.log, sessions.csv, events/incidents/records/contraband JSON and one JSON file per player;
 * the helpers poll those files for up to 60 s instead of reading them once. Local worlds let a
 * character pick up items elsewhere and log out before joining, so the server judges them on
 * arrival. The in-process tests reset static state (Contraband.Reset, Records._all) and delete
 * data files so another test's leftovers do not change the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bellero.Watch;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Bellero.Tests;

public class WatchTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own port and folder.
    /// </summary>
    private readonly int _port = Proc.FreePort();
    private readonly string _dir = Proc.NewDir("server");
    private string Data(string file) => Path.Combine(_dir, "BepInEx", "config", "Bellero", file);
    /// <summary>
    /// Players' homes are siblings of the server folder.
    /// </summary>
    private string Home(string name) => Path.Combine(Path.GetDirectoryName(_dir), name);

    private Proc Server()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "adminlist.txt"), "ann\n");
        var s = new Proc(_dir, "server", "--port", _port.ToString());
        s.WaitFor("listening on", 60);
        return s;
    }

    /// <summary>
    /// Joins the server over loopback without waiting for anything.
    /// </summary>
    private Proc Join(string name) => new Proc(Home(name), "client", name, "--id", name.ToLowerInvariant(), "--server", "127.0.0.1:" + _port);

    // A player's local world: lines typed there, then logout.
    private Proc Local(string name, params string[] lines)
    {
        var p = new Proc(Home(name), "client", name, "--world", "Home");
        p.WaitFor("spawned", 60);
        // "logout" is appended, and every line is sent without waiting, so the caller waits
        // through Done.
        foreach (var l in lines.Append("logout")) p.Send(l);
        return p;
    }

    /// <summary>
    /// Waits for the logout message, requires the process to exit within 20 seconds, then disposes
    /// it.
    /// </summary>
    private static void Done(Proc p) { p.WaitFor("Logged out.", 60); Assert.True(p.Exited(20)); p.Dispose(); }

    /// <summary>
    /// Re-checks every 100 ms and fails on the first check after 60 s have passed.
    /// </summary>
    private static void Poll(Func<bool> ok) { for (var end = DateTime.Now.AddSeconds(60); !ok(); System.Threading.Thread.Sleep(100)) Assert.True(DateTime.Now < end); }

    /// <summary>
    /// The log may not exist yet, which counts as not found.
    /// </summary>
    private void InLog(string text) => Poll(() => File.Exists(Data("watch.log")) && File.ReadAllText(Data("watch.log")).Contains(text));

    // The player's file on the server, once whole and as awaited.
    private PlayerRecord Rec(Func<PlayerRecord, bool> ok)
    {
        PlayerRecord r = null;
        // Single() demands exactly one player file; a missing, partly written or unreadable file
        // throws, and that counts as not yet, while r keeps the last record parsed.
        Poll(() => { try { return ok(r = JsonConvert.DeserializeObject<PlayerRecord>(File.ReadAllText(Directory.GetFiles(Data("players")).Single()))); } catch (Exception) { return false; } });
        return r;
    }

    [Fact] // W1
    public void ArrivalOpensASession()
    {
        using Proc server = Server(), cara = Join("Cara");
        InLog("Cara (cara) arrived carrying 0 items - clean");
        Assert.True(Rec(r => r.Sessions == 1).OnlineSince != null);
    }

    [Fact] // W2; a session the server never saw end (a crash) is closed at the last sighting
    public void CheckpointsThenLeaveOrDisconnect()
    {
        string cfg = Path.Combine(Home("Cara"), "BepInEx", "config");
        Directory.CreateDirectory(cfg);
        // Makes Cara's game send a checkpoint every 5 seconds.
        File.WriteAllText(cfg + "/quanerio.bellero.cfg", "[Watch]\nCheckpointSeconds = 5\n");
        var seen = DateTime.Now.AddHours(-2);
        // Rec expects a single file in players, so this name must be the one the server uses for
        // Cara when she joins.
        long id = 1L + (uint)"Cara".GetStableHashCode();
        Directory.CreateDirectory(Data("players"));
        // A session still open from two hours ago that began 30 minutes before its last sighting,
        // so closing it at that sighting gives 1800 s.
        File.WriteAllText(Data($"players/cara_{id}.json"), JsonConvert.SerializeObject(new PlayerRecord
            { Host = "cara", Character = "Cara", PlayerId = id, LastSeen = seen, OnlineSince = seen.AddMinutes(-30), Sessions = 1 }));
        using var server = Server();
        var cara = Join("Cara");
        InLog("arrived");
        cara.Send("give Wood 3");
        // The checkpoint shows the 3 Wood and the 1800 s carried over from the closed session.
        Assert.Equal(3, Rec(r => r.Last.Kind == "checkpoint" && r.SecondsOnServer == 1800).Last.Items.Single().Stack);
        cara.Send("logout");
        Done(cara);
        using (Join("Cara")) InLog("arrived carrying 3 items - clean");
        // The old session is closed at 30.0 minutes with no leave recorded, the logout writes
        // "left", and the second join, ended by a kill on dispose, writes "disconnected".
        Poll(() => System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(Data("sessions.csv")), "\nCara,cara,.*,30.0,no leave recorded\n.*,left\n.*,disconnected\n"));
    }

    [Fact] // W3, and an admin only noted
    public void ChargesForWhatCameFromElsewhere()
    {
        using var server = Server();
        var cara = Join("Cara");
        var ann = Local("Ann", "give SwordIron");
        InLog("Cara (cara) arrived carrying 0 items - clean");
        cara.Send("logout");
        Done(cara);
        Done(ann);
        // Cara picks up cheated and outside items in a local world, which are charged when she
        // rejoins.
        Done(Local("Cara", "devcommands", "spawn SwordIron", "give Wood 120"));
        using Proc cara2 = Join("Cara"), ann2 = Join("Ann");
        InLog("Cara (cara) arrived carrying 121 items - CHARGES: carrying items made with cheats: 1 SwordIron; this character has used cheats; console commands " +
            "used: devcommands, spawn; contraband: 1 SwordIron (needs The Elder); came back with a big haul: +120 Wood; visited other worlds since last time: Home");
        // Ann is on the admin list, so her contraband is only noted.
        InLog("Ann (ann) is exempt; not charged with: contraband: 1 SwordIron (needs The Elder)");
        // Singleline mode; the three files joined together must show "changes", then "catch", Cara
        // and "caught" in that order.
        Assert.Matches("(?s)\"changes\".*\"catch\".*Cara.*\"caught\"", string.Concat("events incidents records".Split(' ').Select(f => File.ReadAllText(Data(f + ".json")))));
    }

    [Fact] // W4
    public void CatchAlertsAdmins()
    {
        using var server = Server();
        var bob = Local("Bob", "give SwordBlackmetal");
        using var ann = Join("Ann");
        // Ann turns on warden mode before Bob arrives, so the contraband alert reaches her.
        ann.Send("warden");
        ann.WaitFor("^The Realm Warden is on duty.", 60);
        Done(bob);
        using var bob2 = Join("Bob");
        ann.WaitFor(@"^\[center\] <color=#ff4040>CONTRABAND</color>", 60);
        ann.WaitFor(@"Bellero</color>: Bob: contraband: 1 SwordBlackmetal \(needs Moder\)");
        ann.WaitFor("Contraband alert: Bob: contraband: 1 SwordBlackmetal");
        ann.Send("inv");
        // The warden regalia is expected to be worn after the warden command.
        ann.WaitFor(@"BH_WardenRegalia .* \(equipped\)");
    }

    [Fact] // W5
    public void AdminArrivalBringsTheDigest()
    {
        using var server = Server();
        Done(Local("Bob", "give SwordIron"));
        using var bob = Join("Bob");
        InLog("Bob (bob) arrived carrying 1 items - CHARGES");
        // Ann joins after Bob's catch, so she is greeted with a digest of that one report.
        using var ann = Join("Ann");
        ann.WaitFor(@"^\[center\] <color=#ff4040>1 Watch report</color>", 60);
        ann.WaitFor("^Watch: 1 report since you were last here:");
        ann.WaitFor(@"CAUGHT</color>  Bob: contraband: 1 SwordIron \(needs The Elder\)");
    }

    // Lines "> ..." are typed on the admin's game, the others awaited there; the player's game types the first and is refused.
    [Theory] // W6, W7, W8
    [InlineData("> watchlog 2\n^Watch: nothing to report in the last 2 hours\\.", "Only admins can see the Watch log.")]
    [InlineData("> playtime\n^Time on Lordeto \\(since Bellero 0.4.3\\):\n^(Ann|Bob): 0m in 1 session \\(online now\\); character total, all worlds: 0m",
        "Only admins can see playtime.")]
    [InlineData("> book bo stole\n^Booked Bob: stole\n> book bob\n^Usage: book <name> <offence>\n> record b\n^  1\\. .*  BOOKED  stole \\(booked by Ann\\)\n" +
        "> unbook bob\n^Removed from Bob's record: stole\n> book bob lied\n^Booked\n> expunge bob\n^Expunged from Bob's record: .* booked lied\n> expunge\n^Usage: expunge",
        "Only admins can read or change criminal records.")]
    public void AdminAsksOthersRefused(string script, string refusal)
    {
        using Proc server = Server(), ann = Join("Ann"), bob = Join("Bob");
        InLog("Ann (ann) arrived");
        InLog("Bob (bob) arrived");
        foreach (var line in script.Split('\n'))
            if (line.StartsWith("> ")) ann.Send(line.Substring(2));
            else ann.WaitFor(line);
        // Bob types the script's first command and must get the refusal instead.
        bob.Send(script.Split('\n')[0].Substring(2));
        bob.WaitFor("^" + refusal);
    }

    [Fact] // W11; tiers spread through recipes (ShieldBanded), the latest boss wins (SwordSilver)
    public void ServerSummarisesContraband()
    {
        using var server = Server();
        server.Send("devcommands");
        // Marks Eikthyr as beaten on the server, which makes it print the contraband summary.
        server.Send("setkey defeated_eikthyr");
        server.WaitFor(@"Contraband: bosses beaten: Eikthyr\. \d+ items are contraband right now\.", 60);
        // ShieldBanded waits on The Elder through its recipe.
        server.WaitFor(@"waits on The Elder \(\d+\): .*IronNails.*ShieldBanded, SwordIron");
        server.WaitFor(@"waits on Bonemass \(\d+\): Silver, SilverOre, SwordSilver, Wishbone");
        // Eikthyr is beaten, so no item may be listed as waiting on him anywhere in the log.
        Assert.DoesNotContain("waits on Eikthyr", File.ReadAllText(Path.Combine(_dir, "BepInEx", "LogOutput.log")));
        Assert.Contains("HardAntler", File.ReadAllText(Data("contraband.json")));
    }

    // --- rules, in this process (no game) ---

    private static Type T(string name) => typeof(Plugin).Assembly.GetType("Bellero.Watch." + name);
    private static dynamic Call(string type, string method, params object[] args) =>
        T(type).GetMethods(AccessTools.all).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);
    /// <summary>
    /// Returns the static settings field, a ConfigEntry whose Value the tests change directly.
    /// </summary>
    private static dynamic Setting(string name) => AccessTools.Field(T("Settings"), name).GetValue(null);
    /// <summary>
    /// Loads the plugin before asking for the data folder.
    /// </summary>
    private static string DataFile(string name) { Boot.Load(); return Path.Combine(Call("ServerWatch", "get_DataDir"), name); }

    /// <summary>
    /// A snapshot that has used cheats and the "spawn" command, with space-separated worlds and the
    /// given items.
    /// </summary>
    private static Snapshot Snap(string worlds, params (string Name, int Stack, bool Cheated)[] items) => new Snapshot
    {
        UsedCheats = true, KnownCommands = { "spawn" }, KnownWorlds = worlds.Split(' ').ToList(),
        Items = items.Select(i => new ItemEntry { Name = i.Name, Stack = i.Stack, Cheated = i.Cheated }).ToList()
    };

    [Fact]
    public void EachChargeWhenNotAndExemptions()
    {
        File.Delete(DataFile("contraband.json"));
        // Deleting the saved list and resetting makes the contraband tiers be worked out again.
        Call("Contraband", "Reset");
        List<string> Judge(PlayerRecord r, Snapshot s) => Call("ServerWatch", "Judge", r, s);
        var first = Snap("A", ("Stone", 5, true), ("Iron", 3, false));
        // With no earlier record, every charge comes from the snapshot alone, in this order.
        Assert.Equal(new[] { "carrying items made with cheats: 5 Stone", "this character has used cheats", "console commands used: spawn",
            "contraband: 3 Iron (needs The Elder)" }, Judge(null, first));
        var rec = new PlayerRecord { Last = first, UsedCheats = true, KnownCommands = first.KnownCommands, KnownWorlds = first.KnownWorlds };
        var back = Snap("A B", ("Stone", 5, true), ("Iron", 3, false), ("Wood", 100, false), ("Resin", 7, false));
        // Against the record, cheats and commands already known are not charged again; +100 Wood
        // counts as a big haul, +7 Resin as another gain, and B as a new world.
        Assert.Equal(new[] { "came back with a big haul: +100 Wood", "also gained while away: +7 Resin", "visited other worlds since last time: B" }, Judge(rec, back));
        // Drops the Wood, leaving +7 Resin as the only gain.
        back.Items.RemoveAt(2);
        Setting("AlertOnAnyGain").Value = false;
        Setting("Exempt").Value = "Testviking, Ulf ,";
        // With gain alerts off nothing is charged; IsExempt matches "ULF" to " Ulf " from the
        // list, regardless of case, but not "Ulfr" or an empty name.
        try { Assert.True(Judge(rec, back).Count == 0 && Call("Settings", "IsExempt", "ULF") && !Call("Settings", "IsExempt", "Ulfr") && !Call("Settings", "IsExempt", "")); }
        finally { Setting("AlertOnAnyGain").Value = true; Setting("Exempt").Value = "Testviking"; }
    }

    private static WatchEvent Event(double minutesAgo, string who, string kind, string text = "t") =>
        new WatchEvent { When = DateTime.Now.AddMinutes(-minutesAgo), Character = who, Kind = kind, Text = text };

    [Fact]
    public void DigestCatchesFirstThenWardenThenChangesCappedAt40()
    {
        // 41 "changes" events 1 to 41 minutes old, a warden event at 5, and catches at 3, 50 and
        // 180 minutes; the last is older than the two-hour window below, leaving 44.
        File.WriteAllText(DataFile("events.json"), JsonConvert.SerializeObject(Enumerable.Range(1, 41).Select(i => Event(i, "c" + i, "changes"))
            .Append(Event(5, "w", "warden")).Append(Event(3, "late", "catch")).Append(Event(50, "early", "catch")).Append(Event(180, "old", "catch"))));
        // A routed RPC object is created for SendDigest to send through, and cleared in finally
        // together with the events file.
        new ZRoutedRpc();
        string[] lines = null;
        // The handler stores the sent lines with the count placed in front.
        ZRoutedRpc.instance.Register<int, string>("Bellero_Digest", (_, n, text) => lines = text.Split('\n').Prepend(n.ToString()).ToArray());
        try { Call("ServerWatch", "SendDigest", ZDOMan.GetSessionID(), DateTime.Now.AddHours(-2), "lately"); }
        finally { ZRoutedRpc.instance = null; File.Delete(DataFile("events.json")); }
        Assert.Equal(new[] { "44", "Watch: 44 reports lately:" }, lines.Take(2));
        // Catches come first (the older first), then the warden event, then the changes, starting
        // with the oldest (c41); the name is the part of the third double-space-separated field
        // before the colon.
        Assert.Equal(new[] { "early", "late", "w", "c41" }, lines.Skip(2).Take(4).Select(l => l.Split("  ")[2].Split(':')[0]));
        // 43 lines: the count, the header, 40 reports and "... and 4 more" for the 44 − 40 left
        // over.
        Assert.True(lines.Length == 43 && lines[42].StartsWith("... and 4 more"));
    }

    [Fact]
    public void RecordsBackfillMatchMergeAndExpunge()
    {
        File.WriteAllText(DataFile("events.json"), JsonConvert.SerializeObject(new[]
        {
            Event(60, "Hakon", "catch", "contraband: 1 Iron; also gained while away: +3 Wood"), Event(60, "Hakon", "catch", "also gained while away: +1 Resin"),
            Event(59, "x", "warden", "Haldor was searched by the Realm Warden"), Event(58, "x", "warden", "The Realm Warden seized 3 Wood from Haldor"),
            Event(57, "x", "warden", "The Realm Warden seized 2 Stone from Haldor"), Event(51, "x", "warden", "The Realm Warden seized 1 Coal from Haldor"),
        }));
        File.Delete(DataFile("records.json"));
        // Deleting the ledger and clearing the cached _all makes Records rebuild from events.json.
        AccessTools.Field(T("Records"), "_all").SetValue(null, null);
        string R(string method, params object[] a) => Call("Records", method, a);
        // The test expects three lines for Haldor and one for Hakon, whose gain-only charges are
        // left out.
        Assert.Matches(@"  Haldor: 3 on record.*\n  Hakon: 1 on record", R("Report", ""));
        Assert.Matches(@"\n  1\. .*  CAUGHT  contraband: 1 Iron\n", R("Report", "hak"));
        // "hal" finds Haldor.
        Assert.Equal("Booked Haldor: stole", R("Book", "hal stole", "Ann"));
        // "DOR" finds Haldor too, so matching ignores case and is not limited to the start of the
        // name.
        Assert.Contains("Haldor (4 on record)", R("Report", "DOR"));
        Assert.Equal("Nothing hand-booked for 'hakon' to remove.", R("Unbook", "hakon"));
        // -1 is outside 1 to 4, and the reply gives the valid range.
        Assert.Equal("Haldor has 4 line(s) on record; pick 1 to 4.", R("Expunge", "haldor -1", "Ann"));
        // The line removed is the second one, which joins the first two seizures.
        Assert.EndsWith("seized seized: 3 Wood, 2 Stone", R("Expunge", "haldor 2", "Ann"));
        // With no number, the hand-booked "stole" line is the one removed.
        Assert.EndsWith("booked stole", R("Expunge", "haldor", "Ann"));
        Assert.Contains("Ann expunged from Haldor's record: booked", File.ReadAllText(DataFile("watch.log")));
        // An unreadable ledger is kept aside and not rebuilt from events.json (which would bring back what was expunged).
        File.WriteAllText(DataFile("records.json"), "[{\"Character\":\"Haldor\",");
        AccessTools.Field(T("Records"), "_all").SetValue(null, null);
        Assert.DoesNotContain("Haldor", R("Report", ""));
        // The unreadable file is kept byte for byte as records.json.bad.
        Assert.Equal("[{\"Character\":\"Haldor\",", File.ReadAllText(DataFile("records.json.bad")));
        File.Delete(DataFile("records.json.bad"));
        File.Delete(DataFile("events.json"));
        File.Delete(DataFile("records.json"));
        // Clears the cache again so later tests start from the files.
        AccessTools.Field(T("Records"), "_all").SetValue(null, null);
    }
}
