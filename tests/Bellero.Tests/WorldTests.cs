using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Bellero.Tests
{
    public class WorldTests
    {
        private static string BelleroDir(string dir) => Path.Combine(dir, "BepInEx", "config", "Bellero");

        // A player's local world (its own server), with Bellero's settings given as .cfg text.
        private static Proc Local(string cfg = "", string dir = null)
        {
            dir ??= Proc.NewDir("ann");
            Directory.CreateDirectory(BelleroDir(dir));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "quanerio.bellero.cfg"), cfg);
            return new Proc(dir, "client", "Ann", "--world", "W");
        }

        private static int Number(string line, string pattern) => int.Parse(Regex.Match(line, pattern).Groups[1].Value);

        // X1: the stone fence's unreadable collision model gets a readable copy on a player's game.
        [Fact]
        public void FenceFixGivesReadableColliders()
        {
            using var ann = Local();
            ann.WaitFor(@"FenceFix: gave 1 piece\(s\) readable collision models \(1 colliders\)\.");
        }

        // X2: visited zones are remembered; the preview counts the recent ones; start resets the rest, tells everyone.
        [Fact]
        public void LandRefreshLeavesVisitedZonesAlone()
        {
            int port = Proc.FreePort();
            string dir = Proc.NewDir("server");
            Directory.CreateDirectory(BelleroDir(dir));
            File.WriteAllText(Path.Combine(dir, "adminlist.txt"), "ann\n");
            string visits = Path.Combine(BelleroDir(dir), "visits.txt");
            long Ago(double days) => DateTime.UtcNow.AddDays(-days).Ticks;
            File.WriteAllText(visits, $"40,0,{Ago(1)}\n41,0,{Ago(10)}\n42,0,{Ago(40)}\n");
            using var server = new Proc(dir, "server", "--port", port.ToString());
            server.WaitFor("Land refresh: 3 visited zones remembered.");
            using var ann = new Proc(Path.Combine(Path.GetDirectoryName(dir), "ann"), "client", "Ann", "--id", "ann", "--server", "127.0.0.1:" + port);
            ann.WaitFor("Ann spawned at");
            // The server samples players every 20 s: once Ann's zones are on file, she walks into land she has not been to.
            for (int i = 0; i < 60 && !File.ReadAllLines(visits).Any(l => l.StartsWith("0,0,")); i++) Thread.Sleep(1000);
            ann.Send("move 1500 0");
            ann.Send("give Hammer");
            ann.Send("give Wood 10");
            ann.Send("build piece_workbench");
            ann.WaitFor("Built piece_workbench");
            Thread.Sleep(1000);
            ann.Send("blyssrefresh");
            int recent = Number(ann.WaitFor("zones visited in the last 3 days"), @"and (\d+) zones");
            string[] kept = File.ReadAllLines(visits);
            Assert.Equal(kept.Count(l => new DateTime(long.Parse(l.Split(',')[2])) > DateTime.UtcNow.AddDays(-3)), recent);
            Assert.Contains(kept, l => l.StartsWith("0,0,"));
            Assert.Contains(kept, l => l.StartsWith("41,0,"));
            Assert.DoesNotContain(kept, l => l.StartsWith("42,0,"));
            ann.WaitFor("Type blyssrefresh start to do it.");

            ann.Send("blyssrefresh start");
            ann.WaitFor(@"^\[center\] The land stirs\. Ore and crypts are returning to the wilds\.\.\.");
            ann.WaitFor("^Land refresh started:");
            string veg = server.WaitFor("vegetation_reset: removed");
            Assert.True(Regex.IsMatch(veg, @"removed (\d+) and placed \1 of MineRock_Copper, MineRock_Tin, mudpile, MineRock_Obsidian, silvervein in 16 zones; 34 zones left alone\."), veg);
            Assert.True(Number(veg, @"removed (\d+)") > 0, veg);
            server.WaitFor(@"locations_reset: rebuilt \d+ placed locations");
            // With no graphics device the server copies no collision models.
            Assert.DoesNotContain("FenceFix", File.ReadAllText(Path.Combine(dir, "BepInEx", "LogOutput.log")));
        }

        // Rule: 'auto' finds every vegetation rock dropping ore, scrap or obsidian (own table, on destruction, or its
        // broken form's); a list is taken as written.
        [Fact]
        public void OreListFindsOreRocksOrTakesTheList()
        {
            using var auto = Local();
            using var listed = Local("[Land refresh]\nOreIds = Foo, ,Bar\n");
            auto.WaitFor("Land refresh: silvervein gives SilverOre");
            auto.WaitFor("^\\[Info   :Bellero\\] Land refresh: ore that would regrow: MineRock_Copper, MineRock_Obsidian, MineRock_Tin, mudpile, silvervein$");
            listed.WaitFor("Land refresh: ore that would regrow: Foo, Bar$");
        }

        // X3: a fire's puffs are fewer and short-lived.
        [Fact]
        public void LessSmokeThinsTheFire()
        {
            using var ann = Local();
            ann.Send("devcommands");
            ann.Send("spawn fire_pit");
            ann.WaitFor(@"Smoke: normal puff lasts 10 s \(fade 3 s\); now x0\.2, limit 40");
            Thread.Sleep(5000);
            ann.Send("camera");
            Assert.InRange(Number(ann.WaitFor("smoke puffs"), @"(\d+) smoke puffs"), 1, 3);
        }

        // Rule: the lifetime share stays within 0.05-1, the fade within 0.5 s and half the life, the interval factor 1-5.
        [Fact]
        public void SmokeSettingsAreClamped()
        {
            Boot.Load();
            ConfigFile cfg = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
            cfg.TryGetEntry("Smoke", "Lifetime", out ConfigEntry<float> life);
            cfg.TryGetEntry("Smoke", "Interval", out ConfigEntry<float> interval);
            float oldLife = life.Value, oldInterval = interval.Value;
            var go = new GameObject("fire");
            try
            {
                foreach (var (share, ttl, fade) in new[] { (0.01f, 0.5f, 0.5f), (5f, 10f, 3f), (0.2f, 2f, 1f) })
                {
                    life.Value = share;
                    Smoke puff = go.AddComponent<Smoke>();
                    Assert.Equal((ttl, fade), (puff.m_ttl, puff.m_fadetime));
                }
                foreach (var (factor, seconds) in new[] { (0.1f, 0.5f), (9f, 2.5f) })
                {
                    interval.Value = factor;
                    Assert.Equal(seconds, go.AddComponent<SmokeSpawner>().m_interval, 3);
                }
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                life.Value = oldLife;
                interval.Value = oldInterval;
            }
        }

        // X4: with NoCameraShake a slam next to the player leaves the camera still; without it, it shakes.
        [Fact]
        public void NoCameraShakeStopsShakes()
        {
            using var still = Local("[Accessibility]\nNoCameraShake = true\n");
            using var shaken = Local();
            foreach (Proc p in new[] { still, shaken })
            {
                p.Send("devcommands");
                p.Send("spawn fx_groundslam");
                p.WaitFor("Spawning object fx_groundslam");
            }
            Thread.Sleep(200);
            still.Send("camera");
            shaken.Send("camera");
            Assert.Contains("shake 0.00;", still.WaitFor("Camera at"));
            Assert.Matches(@"shake 0\.[1-9]\d;", shaken.WaitFor("Camera at"));
        }

        // X5: the trees' drifting leaves are off around the player, and back with FallingLeaves.
        [Fact]
        public void StillLeavesStopsDriftingLeaves()
        {
            using var still = Local();
            using var falling = Local("[Trees]\nFallingLeaves = true\n");
            still.WaitFor(@"Still leaves: switched off 2 leaf effects on 2 kinds of tree \(Beech1, Oak1\)\.");
            foreach (Proc p in new[] { still, falling }) p.WaitFor("Ann spawned at");
            Thread.Sleep(1000);
            still.Send("camera");
            falling.Send("camera");
            Assert.Contains("and 0 falling-leaf effects", still.WaitFor("Camera at"));
            Assert.True(Number(falling.WaitFor("Camera at"), @"and (\d+) falling-leaf") > 0);
            Assert.DoesNotContain("Still leaves", File.ReadAllText(Path.Combine(falling.Dir, "BepInEx", "LogOutput.log")));
        }

        private static void Inbox(Proc p, params string[] lines)
        {
            string file = Path.Combine(BelleroDir(p.Dir), "commands.txt");
            File.WriteAllLines(file + ".new", lines);
            File.Move(file + ".new", file);
        }

        // D6: guard puts the zones out of Upgrade World's reach; prune drops the unplaced locations there, sparing placed ones.
        [Fact]
        public void GuardAndPruneKeepUpgradeWorldAway()
        {
            using var ann = Local("[Dev]\nCommandInbox = true\n");
            ann.WaitFor("Ann spawned at");
            Thread.Sleep(1000);
            Inbox(ann, "locations_reset StartTemple", "guard 0,0 3000", "prune Crypt|StartTemple", "locations_reset StartTemple start");
            ann.WaitFor(@"locations_reset: would rebuild 1 placed locations \(StartTemple at \(0, 0\)\); 0 left alone\.");
            ann.WaitFor(@"Guard: (\d+) zones off limits \(\1 within 3000 m of 0,0; the rest around 0 built pieces and terrain changes\)\.");
            ann.WaitFor(@"Prune: dropped 100 unspawned locations in off-limits zones\. Spawned there anyway: StartTemple at \(0, 0\)$");
            ann.WaitFor(@"locations_reset: rebuilt 0 placed locations; 1 left alone\.");
        }

        // Rule: guard takes the zones whose centre lies within the radius (and 46 m more), and the 3x3 around every built piece.
        [Fact]
        public void GuardTakesZonesInRadiusAndAroundBuilds()
        {
            using var ann = Local("[Dev]\nCommandInbox = true\n");
            ann.Send("give Hammer");
            ann.Send("give Wood 10");
            ann.Send("build piece_workbench");
            ann.WaitFor("Built piece_workbench");
            Inbox(ann, "guard 640,0 0", "guard 640,0 100");
            ann.WaitFor(@"Guard: 10 zones off limits \(1 within 0 m of 640,0; the rest around 1 built pieces and terrain changes\)\.");
            ann.WaitFor(@"Guard: 30 zones off limits \(21 within 100 m of 640,0; the rest around 1 built pieces and terrain changes\)\.");
        }

        // Rule: LeafTrees names the start of tree prefab names, case counted, blanks dropped.
        [Fact]
        public void LeafTreesFilterPicksTrees()
        {
            using var ann = Local("[Trees]\nLeafTrees = Oak, ,beech\n");
            ann.WaitFor(@"Still leaves: switched off 1 leaf effects on 1 kinds of tree \(Oak1\)\.");
            ann.WaitFor("Ann spawned at");
            Thread.Sleep(1000);
            ann.Send("camera");
            Assert.True(Number(ann.WaitFor("Camera at"), @"and (\d+) falling-leaf") > 0);
        }
    }
}
