/*
 * Checks the plug-in's dev tools in one shared world. DevWorld is an xUnit class fixture, built
 * once for all DevTests. It writes the config, the command inbox and the armour-set list, starts a
 * crossplay server and an admin client, and sends Ann's setup commands without waiting on them.
 * Each test then waits in the server's or Ann's BepInEx log for the line a tool writes when done,
 * and reads the files it left under the Bellero config folder. Two tests instead load the plug-in
 * into the test process through Boot.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bellero.Tests
{
    // A crossplay server with every dev tool on; Ann (admin) puts pieces in and around a Bastion Ward, strikes some, takes armorshots.
    public sealed class DevWorld : IDisposable
    {
        /// <summary>
        /// Dir is the server's folder, Data the plug-in's output folder under it, AnnDir the
        /// client's folder beside it, and Shots the folder armorshots writes to.
        /// </summary>
        public readonly string Dir = Proc.NewDir("server"), Data, AnnDir, Shots;
        internal readonly Proc Server, Ann;

        public DevWorld()
        {
            Directory.CreateDirectory(Data = Path.Combine(Dir, "BepInEx", "config", "Bellero"));
            Directory.CreateDirectory(Shots = Path.Combine(AnnDir = Path.Combine(Dir, "..", "Ann"), "BepInEx", "config", "Bellero", "armor-shots"));
            // Lists the id Ann's client passes with --id, so the server treats her as admin.
            File.WriteAllText(Path.Combine(Dir, "adminlist.txt"), "ann\n");
            // Turns on every dev feature; CensusAround and CensusLocations choose the extra census
            // sections that CensusComesAMinuteAfterStart looks for.
            File.WriteAllText(Path.Combine(Data, "..", "quanerio.bellero.cfg"), "[Dev]\nExportBody = true\nDumpComfort = true\nDumpOnStart = true\n" +
                "CensusOnStart = true\nCensusAround = 12,0\nCensusLocations = StartTemple\nCommandInbox = true\nPerfLog = true\n");
            // Eleven lines, of which the blank one and the # note are skipped, leaving nine
            // commands. ITEMDUMP checks that case is ignored, "findnames (" is a pattern that
            // fails to parse, and Nobody is a prefab that does not exist.
            File.WriteAllText(Path.Combine(Data, "commands.txt"), "census\n\n  # a note\nbiomemap\nprefabinfo Wolf\nfindnames (\nfindnames ^Armor\n" +
                "exportbody Deer Nobody\nITEMDUMP\nanimposes Wolf 4\nsetkey dev_inbox\n");
            // One line for each rule ArmorSetParsing checks: a # line, a name with commas and
            // brackets, a name with colons, a line without a colon, a set with no items and an
            // item that can't be worn.
            File.WriteAllText(Path.Combine(Shots, "..", "armorsets.txt"), "# mine\nCarapace: HelmetCarapace, ArmorCarapaceChest, ArmorCarapaceLegs\n" +
                "Chieftain, deer (Southsil): ArmorWolfChest, chiefhelmdeer\nTime: 12:30: ArmorCarapaceLegs\nno colon here\nBare:\nOdd: Club\n");
            int port = Proc.FreePort();
            Server = new Proc(Dir, "server", "--port", port.ToString(), "--crossplay");
            Server.WaitFor("listening on 127.0.0.1:" + port);
            Ann = new Proc(AnnDir, "client", "Ann", "--id", "ann", "--server", "127.0.0.1:" + port);
            Ann.WaitFor("Ann spawned");
            // Sent without waiting for replies. Ann turns cheats on, spawns the ward, then places
            // pieces after moving to x 10, 50, 60 and 120, striking the chairs for 30. Each spawn
            // lands 2 m ahead, which puts the chairs at x 12 and 52 in damaged.csv.
            foreach (string line in ("devcommands|spawn BH_BastionWard|move 10 0|spawn piece_chair|hit piece_chair 30|spawn piece_groundtorch|move 50 0|" +
                "spawn piece_chair|hit piece_chair 30|move 60 0|spawn rug_fur|move 120 0|spawn piece_chair|hit piece_chair 30|armorshots").Split('|'))
                Ann.Send(line);
        }

        // Waits for the n-th line of a game's log that matches.
        public static void Logged(string dir, string pattern, int seconds = 40, int n = 1)
        {
            string path = Path.Combine(dir, "BepInEx", "LogOutput.log"), text = "";
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200))
                if (File.Exists(path) && Regex.Matches(text = File.ReadAllText(path), pattern).Count >= n) return;
            Assert.Fail($"No \"{pattern}\" (x{n}) within {seconds} s in {path}:\n{text}");
        }

        public void Dispose() { Ann.Dispose(); Server.Dispose(); }
    }

    public class DevTests : IClassFixture<DevWorld>
    {
        private readonly DevWorld _w;
        public DevTests(DevWorld w) { _w = w; }
        private string Read(string name) => File.ReadAllText(Path.Combine(_w.Data, name));
        private void Has(string file, params string[] parts) => Assert.All(parts, p => Assert.Contains(p, Read(file)));
        private void Exist(params string[] files) => Assert.All(files, f => Assert.True(File.Exists(Path.Combine(_w.Data, f)), f));
        /// <summary>
        /// Waits in the server's log, with a timeout of 40 s unless one is given.
        /// </summary>
        private void Server(string pattern, int seconds = 40, int n = 1) => DevWorld.Logged(_w.Dir, pattern, seconds, n);

        // D1: the player's body, three armour pieces and three creatures.
        [Fact]
        public void BodyExportWritesSkeletons()
        {
            // The exporter's done line is awaited first, so the files are complete when read.
            Server("BodyExport written");
            var body = JObject.Parse(Read("body/player_body.json"));
            // The player's skeleton has Hips as its root and one bind pose per bone, 21 of each,
            // plus one weight entry per vertex.
            Assert.Equal(("Hips", 21, 21), ((string)body["rootBone"], body["bones"].Count(), body["bindposes"].Count()));
            Assert.Equal((int)body["vertexCount"], body["weights"].Count());
            Exist("body/ArmorCarapaceChest.json", "body/ArmorCarapaceLegs.json", "body/ArmorWolfChest.json", "body/wolf_0_body.json", "body/lox_0_body.json", "body/boar_0_Poly Art Boar.json");
        }

        // D2
        [Fact]
        public void ComfortDumpWritesPiecesAndRecipes()
        {
            Server(@"ComfortDump: \d+ recipes written");
            Has("comfort.csv", "\"rug_fur\",\"Lox rug\",1,Carpet,\"Hammer\",\"Workbench\",\"4 Deer hide\"");
            Has("recipes.csv", "\"QueensJam\",\"Queens jam\",\"Cauldron\",1,1,\"8 Raspberries + 6 Blueberries\"");
        }

        // D3
        [Fact]
        public void DumpOnStartWritesShadersAndPrefabs()
        {
            Server("Dump written");
            Has("dump.txt", "  Particles/Standard Unlit\n", "== Player hierarchy\n  Player  {", "Chest    ArmorWolfChest",
                "Torch: model[Standard] flame[Particles/Standard Unlit] lights:1", "piece_groundtorch: model[Standard] flame[");
        }

        // D4: a minute after the start (the inbox's census came first).
        [Fact]
        public void CensusComesAMinuteAfterStart()
        {
            // Two "Census written" lines are needed: the inbox's census command writes the first
            // early on and the timed census writes the second, hence the 120 s limit.
            Server("Census written", 120, 2);
            Has("census.txt", "Busiest zones", "== Around zone", "== Frame-rate suspects", "== Locations matching StartTemple\n  StartTemple ", "== Pieces with unreadable",
                "== Wards (1)\n  BASTION ", "== Bastion Ward at (0,2), bubble 32 m", "== Everything within 40 m of (12,0)\n    0.0 m  piece_");
        }

        // In the bubble: the ward, a struck chair, a torch; 40 m around: a struck chair, a rug; not the chair at 120 m.
        [Fact]
        public void CensusCountsPiecesInAndAroundTheBubble()
        {
            Server("Census written", 120, 2);
            // Inside the 32 m bubble are the ward, the chair at 12 and the torch; within 40 m
            // beyond its edge are the chair at 52 and the undamaged rug at 62. The chair at 122 is
            // counted in neither.
            Has("census.txt", "pieces inside the bubble: 3 (1 damaged); within 40 m outside it: 2 (1 damaged)");
            // Skips the header, drops each row's first column and turns -0.0 into 0.0, so the sign
            // of a zero coordinate doesn't matter. The rows are then sorted so their order doesn't
            // matter either.
            var rows = Read("damaged.csv").Trim().Split('\n').Skip(1).Select(r => r.Substring(r.IndexOf(',') + 1).Replace("-0.0", "0.0")).OrderBy(r => r);
            // Both struck chairs are at 70 of 100 health after a 30 hit, and the last field tells
            // whether each lies in the bubble.
            Assert.Equal(new[] { "piece_chair,12.0,0.0,70,100,0/2,12,yes", "piece_chair,52.0,0.0,70,100,0/2,52,no" }, rows);
        }

        // D5
        [Fact]
        public void InboxRunsEachLine()
        {
            // This is the inbox's last line, so its log line means all the earlier ones have run.
            Server("Command inbox: setkey dev_inbox");
            Exist("census.txt", "biomes.txt", "prefabinfo.txt", "findnames.txt", "body/deer_0_body.json", "itemdump.tsv", "body/anim_wolf.json");
            // Once its lines have run, the inbox file no longer exists.
            Assert.False(File.Exists(Path.Combine(_w.Data, "commands.txt")));
            Has("prefabinfo.txt", "Animator on Visual: controller Wolf_controller\n  clips: idle, walk, attack");
            Has("findnames.txt", "prefab ArmorWolfChest: Transform, ZNetView,");
            var walk = JObject.Parse(Read("body/anim_wolf.json"))["clips"].First(c => (string)c["name"] == "walk")["samples"];
            // "animposes Wolf 4" asked for four samples per clip, and the first two must differ,
            // so the bones do move over time.
            Assert.Equal(4, walk.Count());
            Assert.NotEqual(walk[0]["bones"].ToString(), walk[1]["bones"].ToString());
        }

        // Blank and # lines skipped, any case, a failing line logged and the rest run, other words to the console.
        [Fact]
        public void InboxLineHandling()
        {
            Server("Setting global key dev_inbox");
            Server(@"Command inbox: 'findnames \(' failed: Invalid pattern");
            string log = File.ReadAllText(Path.Combine(_w.Dir, "BepInEx", "LogOutput.log"));
            // Nine commands log "Command inbox: " followed by their text; the failed one is logged
            // with a quote after the colon, so [^'] leaves it out of the count.
            Assert.Equal(9, Regex.Matches(log, "Command inbox: [^']").Count);
            Assert.Contains("BodyExport: no prefab Nobody", log);
        }

        // Nine columns; the dishes an ingredient goes into, the creatures (bosses marked) that drop it.
        [Fact]
        public void ItemDumpColumns()
        {
            // Waiting for animposes, the line after ITEMDUMP, makes sure the dump has been
            // written.
            Server("Command inbox: animposes");
            var rows = Read("itemdump.tsv").TrimEnd('\n').Split('\n').Select(r => r.Split('\t')).ToList();
            Assert.Equal("prefab name type value food stamina weight foodrecipes droppedby", string.Join(" ", rows[0]));
            Assert.All(rows, r => Assert.Equal(9, r.Length));
            // The raspberry row ends in an empty droppedby field, which leaves a trailing space
            // after the join.
            Assert.Equal("Raspberry Raspberries Consumable 0 10 10 0.5 piece_cauldron:1>QueensJam ", string.Join(" ", rows.First(r => r[0] == "Raspberry")));
            Assert.Equal("Eikthyr:500:boss:1", rows.First(r => r[0] == "TrophyEikthyr")[8]);
        }

        // A 400 x 400 grid, one letter a biome, the ocean as '.'.
        [Fact]
        public void BiomeMapLetters()
        {
            Server("Command inbox: prefabinfo");
            string[] lines = Read("biomes.txt").TrimEnd('\n').Split('\n');
            // One header line plus 400 rows.
            Assert.Equal(("grid 400 10500", 401), (lines[0], lines.Length));
            Assert.All(lines.Skip(1), l => Assert.Matches("^[MBSOPLAN.]{400}$", l));
            // Samples five cells: top-left, top-middle, the centre (grid row 200, since lines[0]
            // is the header), bottom-middle and bottom-right. Both sampled corners must be ocean.
            Assert.Equal(".NMA.", new string(new[] { lines[1][0], lines[1][200], lines[201][200], lines[400][200], lines[400][399] }));
        }

        // D7: the lobby is checked before it has a code; the fix logs it and asks for one, which comes.
        [Fact]
        public void JoinCodeCheckRecovers()
        {
            // Each pattern is waited for on its own from the start of the log, so their order in
            // the log isn't checked.
            foreach (string line in new[] { "check returned: ", "check threw InvalidOperationException: JoinCode does not exist", @"new join code \(attempt 1\)\.", @"Session has join code \d{6}\." })
                Server(line);
        }

        // At most five new codes are asked for, however often the check fails.
        [Fact]
        public void JoinCodeRegeneratesAtMostFiveTimes()
        {
            // Runs in this process: the private success handler is called directly, seven times,
            // each with an empty result.
            Boot.Load();
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            var lobby = new UnityEngine.GameObject("lobby").AddComponent<ZPlayFabMatchmaking>();
            var t = typeof(ZPlayFabMatchmaking);
            for (int i = 0; i < 7; i++) t.GetMethod("OnCheckJoinCodeSuccess", Private).Invoke(lobby, new object[] { new ZPlayFabMatchmaking.JoinCodeResult() });
            Assert.Equal(5, t.GetField("m_joinCodeRequests", Private).GetValue(lobby));
            // In this process the plug-in logs under Boot.Dir, where Boot.Load pointed BepInEx.
            string log = File.ReadAllText(Path.Combine(Boot.Dir, "BepInEx", "LogOutput.log"));
            Assert.Contains("(attempt 5).", log);
            Assert.DoesNotContain("(attempt 6)", log);
            UnityEngine.Object.DestroyImmediate(lobby.gameObject);
        }

        // D8
        [Fact]
        public void ArmorShotsPhotographsSets()
        {
            DevWorld.Logged(_w.AnnDir, @"armorshots: 10 pictures in .*armor-shots \(2 items not found", 60);
            // Every picture must begin with the JPEG start-of-image bytes FF D8 FF.
            Assert.All(Directory.GetFiles(_w.Shots, "*.jpg"), f => Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(f).Take(3)));
        }

        // # and colon-less lines skipped, the last colon ends the name, bare sets kept, file names cleaned, bad items noted.
        [Fact]
        public void ArmorSetParsing()
        {
            DevWorld.Logged(_w.AnnDir, "armorshots: 10 pictures", 60);
            // Each kept set is written as file name|display name|items. Commas, brackets, spaces
            // and colons in the file name become single dashes, and the name ends at the last
            // colon, so "Time: 12:30" keeps its time.
            Assert.Equal(new[] { "Carapace|Carapace|HelmetCarapace,ArmorCarapaceChest,ArmorCarapaceLegs", "Chieftain-deer-Southsil|Chieftain, deer (Southsil)|ArmorWolfChest,chiefhelmdeer",
                "Time-12-30|Time: 12:30|ArmorCarapaceLegs", "Bare|Bare|", "Odd|Odd|Club" }, File.ReadAllLines(Path.Combine(_w.Shots, "sets.txt")));
            // The missing helmet and the Club that can't be worn are both reported, yet their sets
            // are still kept above.
            Assert.Equal(new[] { "Chieftain, deer (Southsil): chiefhelmdeer", "Odd: Club (not wearable)" }, File.ReadAllLines(Path.Combine(_w.Shots, "missing.txt")));
            // Ten pictures for the five kept sets, with back shots named like the file checked
            // next.
            Assert.Equal(10, Directory.GetFiles(_w.Shots, "*.jpg").Length);
            Assert.True(File.Exists(Path.Combine(_w.Shots, "Chieftain-deer-Southsil-back.jpg")));
        }

        // D9
        [Fact]
        public void PerfLogsOnceAMinute() => Server(@"Perf: \d+\.\d fps average over 60 s, slowest frame \d+ ms\.", 120);
    }
}
