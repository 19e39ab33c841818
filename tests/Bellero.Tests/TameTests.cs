using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Bellero.Tests
{
    // Pets on a player's local world: tame deer (P5), pet fetch (P7), stay home (P8).
    public class TameTests
    {
        // A player's game on a local world, with its own settings (.cfg lines) written before it starts.
        private static Proc Local(string name, string cfg)
        {
            string dir = Proc.NewDir(name);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "quanerio.bellero.cfg"), cfg);
            var p = new Proc(dir, "client", name, "--world", "W");
            p.WaitFor(name + " spawned");
            return p;
        }

        private static string Say(Proc p, string answer, params string[] lines)
        {
            foreach (string line in lines) p.Send(line);
            return p.WaitFor(answer);
        }

        private static float F(Group g) => float.Parse(g.Value, CultureInfo.InvariantCulture);

        // Where the first creature called NAME stands, as `look` tells.
        private static Vector3 Where(Proc p, string name)
        {
            Match m = Regex.Match(Say(p, "  " + name + " [0-9.]+ m at", "look"), @"at \((-?[0-9.]+), (-?[0-9.]+), (-?[0-9.]+)\)");
            return new Vector3(F(m.Groups[1]), F(m.Groups[2]), F(m.Groups[3]));
        }

        // P5: a calm wild deer eats dropped raspberries, counts down while fed (shown in its hover), turns tame and follows.
        [Fact]
        public void FedDeerIsTamedAndFollows()
        {
            using var ann = Local("Ann", "[Deer]\nTamingMinutes = 0.25\n");
            Say(ann, "Spawning object Deer", "devcommands", "spawn Deer");
            var clock = Stopwatch.StartNew();
            Say(ann, "You put 1 Raspberry on the ground", "give Raspberry 2", "drop Raspberry 1");
            Thread.Sleep(5000);
            GoTo(ann, Where(ann, "Deer"));
            Match m = Regex.Match(Say(ann, @"\( Taming: \d+%, fed \)", "hover Deer"), @"(\d+)%");
            Assert.InRange(int.Parse(m.Groups[1].Value), 1, 99);
            Assert.Matches("0 on the ground", Say(ann, "on the ground", "ground"));
            ann.WaitFor(@"\[center\] A deer is tamed!", 30);
            // 15 s of being fed at the usual speed, without Ranching.
            Assert.True(clock.Elapsed.TotalSeconds >= 14.5, clock.Elapsed.ToString());
            Vector3 at = Where(ann, "Deer");
            GoTo(ann, at);
            Assert.Matches("Deer \\(tame\\)\", health 60/60", Say(ann, "health", "hover BH_TameDeer"));
            Say(ann, "Deer follows you", "interact BH_TameDeer");
            Say(ann, "You stand at", FormattableString.Invariant($"move {at.x + 12f} {at.z}"));
            Thread.Sleep(4000);
            Assert.InRange(Vector3.Distance(Where(ann, "Deer"), new Vector3(at.x + 12f, 0f, at.z)), 0f, 4f);
        }

        // P5 with Ranching: a master rancher near the deer (Taming Factor 2) tames it twice as fast.
        [Fact]
        public void RanchingSkillSpeedsUpTaming()
        {
            using var ann = Local("Ann", "[Deer]\nTamingMinutes = 0.25\n");
            Say(ann, "Ranching skill: 100", "devcommands", "raiseskill Ranching 100");
            var clock = Stopwatch.StartNew();
            Say(ann, "You put 1 Raspberry on the ground", "spawn Deer", "give Raspberry 2", "drop Raspberry 1");
            ann.WaitFor("Tame deer: Ranching's skill speeds up deer taming.");
            ann.WaitFor(@"\[center\] A deer is tamed!", 30);
            Assert.True(clock.Elapsed.TotalSeconds < 13, clock.Elapsed.ToString());
        }

        // P5 with Monstrum: a tame deer takes the Razorback saddle, which `deersaddle` refits and keeps in the config.
        [Fact]
        public void TameDeerWearsTheRazorbackSaddleFittedByDeersaddle()
        {
            using var ann = Local("Ann", "");
            Say(ann, "Spawning object SaddleRazorback_TW", "devcommands", "spawn BH_TameDeer", "tame", "spawn SaddleRazorback_TW");
            Say(ann, "0 items", "useon BH_TameDeer SaddleRazorback_TW", "inv");
            Assert.Matches("shows Antlers, RazorbackSaddle, body", Say(ann, "  Deer ", "look"));
            Say(ann, @"Deer saddle: size 1.2, down 0.3 m, forward 0.5 m, tilt -10°, turn 0° \(1 deer nearby updated\)\.", "deersaddle 1.2 0.3 0.5 -10");
            // The size is held to 0.05-3; what is left off keeps its value.
            Say(ann, @"Deer saddle: size 3, down 0.3 m, forward 0.5 m, tilt -10°, turn 0°", "deersaddle 9");
            Say(ann, "Logged out", "logout");
            string cfg = File.ReadAllText(Path.Combine(ann.Dir, "BepInEx", "config", "quanerio.bellero.cfg"));
            Assert.Contains("SaddleScale = 3", cfg);
            Assert.Contains("SaddleTilt = -10", cfg);
        }

        // P5 with Valharvest: raspberries put in a feeding trough feed a taming deer (none lie on the ground).
        [Fact]
        public void TamingDeerEatsFromAFeedingTrough()
        {
            using var ann = Local("Ann", "[Deer]\nTamingMinutes = 1\n");
            Say(ann, "Built FeedingTrough", "devcommands", "give Hammer", "give Wood 10", "give Raspberry 3", "build FeedingTrough");
            Say(ann, "Closed", "interact Feeding trough", "drop Raspberry 3", "close");
            Say(ann, "Spawning object Deer", "move 0 -2", "spawn Deer");
            Thread.Sleep(6000);
            GoTo(ann, Where(ann, "Deer"));
            Say(ann, @"\( Taming: \d+%, fed \)", "hover Deer");
            Assert.Matches("^\\[Message:Host\\] 0 on the ground", Say(ann, "on the ground", "ground"));
        }

        // One meal keeps a wild deer fed FedMinutes; hungry again, it keeps its taming progress but makes none.
        [Fact]
        public void HungryDeerKeepsItsProgressButMakesNone()
        {
            using var ann = Local("Ann", "[Deer]\nTamingMinutes = 1\nFedMinutes = 0.05\n");
            Say(ann, "You put 1 Raspberry on the ground", "devcommands", "spawn Deer", "give Raspberry 1", "drop Raspberry 1");
            Thread.Sleep(9000);
            GoTo(ann, Where(ann, "Deer"));
            string first = Regex.Match(Say(ann, @"\( Taming: \d+%, hungry \)", "hover Deer"), @"\d+%").Value;
            Assert.InRange(int.Parse(first.TrimEnd('%')), 1, 10);
            Thread.Sleep(3000);
            GoTo(ann, Where(ann, "Deer"));
            Assert.Contains("( Taming: " + first + ", hungry )", Say(ann, @"\( Taming: ", "hover Deer"));
        }

        // P5: a tame fawn (no antlers) grows into a tame deer after FawnGrowMinutes.
        [Fact]
        public void FawnGrowsIntoTameDeer()
        {
            using var ann = Local("Ann", "[Deer]\nFawnGrowMinutes = 0.1\n");
            Say(ann, "Tamed 1 creatures", "devcommands", "spawn BH_Fawn", "tame");
            Assert.Matches("shows body;", Say(ann, "  Fawn ", "look"));
            Thread.Sleep(7000);
            GoTo(ann, Where(ann, "Deer"));
            Assert.Matches("shows Antlers, body", Say(ann, "  Deer ", "look"));
            Assert.Matches("\"Deer \\(tame\\)\", health 60/60", Say(ann, "health", "hover BH_TameDeer"));
        }

        private static void GoTo(Proc p, Vector3 at) => Say(p, "You stand at", FormattableString.Invariant($"move {at.x + 1f} {at.z}"));

        // A tame wolf following Ann, 30 m on, then a wild wolf in front of her that she wounds and the tame one finishes.
        private static void TameWolfFinishesWildOne(Proc ann)
        {
            Say(ann, "Tamed 1 creatures", "devcommands", "spawn Wolf", "tame");
            Say(ann, "Wolf follows you", "interact Wolf");
            Say(ann, "You stand at", "move 0 30");
            Thread.Sleep(4000);
            Say(ann, "You hit Wolf for 78", "spawn Wolf", "move 0 32.5", "hit Wolf 78");
        }

        // P7: the tame wolf's kill drops its loot before the player it follows, not at the body.
        [Fact]
        public void PetFetchBringsTheKillsDropsToItsPlayer()
        {
            using var ann = Local("Ann", "[Pets]\nFetchKills = true\n");
            TameWolfFinishesWildOne(ann);
            ann.WaitFor(@"Pet fetch: Wolf brought Wolf's drops \([1-9]\d* items\) to Ann\.", 20);
            // 0.6 m before her (she faces +z at z = 32.5), spread 0.4 m.
            Match m = Regex.Match(Say(ann, "  TrophyWolf x1", "ground"), @"at \((-?[0-9.]+), (-?[0-9.]+)\)");
            Assert.InRange(F(m.Groups[2]), 32.65f, 33.55f);
            Assert.InRange(F(m.Groups[1]), -0.45f, 0.45f);
        }

        // P8: a tame told to stay wanders within StayRadius of that spot; pulled off by a fight, it walks back.
        [Fact]
        public void StayingTameWandersWithinTheRadiusAndWalksBack()
        {
            using var ann = Local("Ann", "[Pets]\nStayRadius = 5\n");
            Say(ann, "Tamed 1 creatures", "devcommands", "spawn Wolf", "tame");
            Say(ann, "Wolf follows you", "interact Wolf");
            Say(ann, "Wolf stays here", "interact Wolf");
            Vector3 home = Where(ann, "Wolf");
            // It turns back once past the radius, so it may be a step beyond it.
            for (int i = 0; i < 4; i++)
            {
                Thread.Sleep(3000);
                Assert.InRange(Vector3.Distance(Where(ann, "Wolf"), home), 0f, 5.5f);
            }
            // A wild wolf 14 m off: the tame one runs over and kills it, then heads home (looked at every 0.3 s: fights take their time).
            Say(ann, "You hit Wolf for 78", "move 0 14", "spawn Wolf", "hit Wolf 78");
            float off = 0f;
            for (var clock = Stopwatch.StartNew(); off <= 5f && clock.Elapsed.TotalSeconds < 4; Thread.Sleep(300)) off = Vector3.Distance(Where(ann, "Wolf"), home);
            Assert.True(off > 5f);
            for (var clock = Stopwatch.StartNew(); off > 5.5f && clock.Elapsed.TotalSeconds < 12; Thread.Sleep(300)) off = Vector3.Distance(Where(ann, "Wolf"), home);
            Assert.InRange(off, 0f, 5.5f);
        }
    }
}
