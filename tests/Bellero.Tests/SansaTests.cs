using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Bellero.Tests
{
    // Sansa Bean (P1), her visits (P2) and Sansa's Bone (P3) on a dedicated server with Ann (admin) and Bob.
    public class SansaTests
    {
        private readonly int _port = Proc.FreePort();
        private readonly string _dir = Proc.NewDir("server");

        private Proc Server()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "adminlist.txt"), "ann\n");
            var server = new Proc(_dir, "server", "--port", _port.ToString());
            server.WaitFor("listening on 127.0.0.1:" + _port);
            return server;
        }

        // A player's game (joined, or on a local world), with [Sansas Bone] settings written before it starts.
        private Proc Client(string name, string bone = "", string world = null)
        {
            string dir = Path.Combine(Path.GetDirectoryName(_dir), name);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "quanerio.bellero.cfg"), "[Sansas Bone]\n" + bone + "\n");
            var p = world != null ? new Proc(dir, "client", name, "--world", world)
                : new Proc(dir, "client", name, "--id", name.ToLowerInvariant(), "--server", "127.0.0.1:" + _port);
            p.WaitFor(name + " spawned");
            return p;
        }

        // Types the lines, then waits for the answer.
        private static string Say(Proc p, string answer, params string[] lines)
        {
            foreach (string line in lines) p.Send(line);
            return p.WaitFor(answer);
        }

        private static float Health(Proc p, string who) =>
            float.Parse(Regex.Match(Say(p, who + ": .*health", "hover " + who), @"health ([0-9.]+)/").Groups[1].Value, CultureInfo.InvariantCulture);

        // P1: summoned before the admin, pet (ending her greeting), unhurt by hits, patrols where told, summoned anew.
        [Fact]
        public void SansaReportsForDutyPatrolsAndIsPetted()
        {
            using var server = Server();
            using var ann = Client("Ann");
            Say(ann, "Sansa Bean reporting for duty!", "sansa");
            server.WaitFor(@"Sansa: re-summoned for Ann \(removed 0 old\)");
            server.WaitFor("Sansa: greet Ann");
            ann.WaitFor(@"Sansa Bean says: .*Arf! \*wag wag\*");
            Say(ann, @"\[center\] Sansa Bean wags her tail!", "interact Sansa Bean");
            Say(ann, "You hit Sansa Bean", "hit Sansa Bean 50");
            Thread.Sleep(1000);
            Assert.Equal(80f, Health(ann, "Sansa Bean"));
            Say(ann, "Sansa Bean will patrol around here.", "move 45 0", "sansapatrol");
            Thread.Sleep(15000);
            Say(ann, @"Sansa Bean [0-9.]+ m at \((2[5-9]|[3-6]\d)\.", "look");
            ann.Send("sansa");
            server.WaitFor(@"Sansa: re-summoned for Ann \(removed 1 old\)");
            ann.WaitFor("Sansa Bean reporting for duty!");
        }

        // P2: 15 s after Bob arrives far from her, the server hands her to him: she greets, follows, and once pet walks home.
        [Fact]
        public void SansaGreetsAnArrivingPlayerAndGoesHome()
        {
            using var server = Server();
            using var ann = Client("Ann");
            Say(ann, "Sansa Bean reporting for duty!", "move 10 10", "sansa");
            using var bob = Client("Bob");
            bob.Send("move 70 10");
            server.WaitFor("Sansa: greet Bob", 40);
            bob.WaitFor(@"Sansa Bean says: .*Arf! \*wag wag\*");
            Say(bob, @"Sansa Bean ([0-9]|1[0-2])\.\d m", "look");
            Thread.Sleep(3000);
            Say(bob, @"Sansa Bean [0-3]\.\d m", "look");
            Say(bob, @"\[center\] Sansa Bean wags her tail!", "interact Sansa Bean");
            Thread.Sleep(20000);
            Say(ann, @"Sansa Bean ([0-9]|1\d)\.\d m", "look");
        }

        // P3: crafted at a workbench from the Recipe setting, the bone calls her behind Bob; she bites a wolf; then she naps.
        [Fact]
        public void BoneIsCraftedAndCallsSansaToFight()
        {
            using var server = Server();
            using var bob = Client("Bob", "Recipe = Wood:2,Coins:5");
            Say(bob, "BH_SansasBone needs a Workbench nearby.", "give Hammer", "give Wood 12", "give Coins 5", "craft BH_SansasBone");
            Say(bob, "Crafted BH_SansasBone.", "build piece_workbench", "craft BH_SansasBone");
            Say(bob, @"\[center\] Sansa Bean comes running!$", "use BH_SansasBone");
            Say(bob, @"Sansa Bean 2\.\d m", "look");
            Say(bob, "Spawning object Wolf", "devcommands", "spawn Wolf");
            Thread.Sleep(4000);
            float hp = Health(bob, "Wolf");
            Assert.True(hp < 80f && hp % 1f == 0f, "a wolf's bite halved with no boss beaten: " + hp);
            Say(bob, @"\[center\] Sansa is napping. Try again in 19:5\d.", "use BH_SansasBone");
            Say(bob, @"BH_SansasBone .*durability 0/100", "inv");
        }

        // A second clean arrival within 10 minutes is not greeted; one the Watch charges (cheats on a local world) is chased, siren on.
        [Fact]
        public void GreetingCooldownAndChase()
        {
            using var server = Server();
            using var ann = Client("Ann");
            Say(ann, "Sansa Bean reporting for duty!", "sansa");
            using (var bob = Client("Bob"))
            {
                server.WaitFor("Sansa: greet Bob", 40);
                bob.Send("logout");
                Assert.True(bob.Exited(10));
            }
            using (var bob = Client("Bob"))
            {
                server.WaitFor(@"Bob \(bob\) arrived .* - clean");
                Thread.Sleep(17000);
                bob.Send("logout");
                Assert.True(bob.Exited(10));
            }
            using (var home = Client("Bob", world: "Home"))
            {
                Say(home, "Spawning object Iron", "devcommands", "spawn Iron 5", "logout");
                Assert.True(home.Exited(10));
            }
            using (var bob = Client("Bob"))
            {
                Assert.Contains("- CHARGES", server.WaitFor(@"Sansa: greet Bob|Bob \(bob\) arrived"));
                server.WaitFor("Sansa: chase Bob", 20);
                bob.WaitFor(@"Sansa Bean says: .*WOOF! WOOF!");
                Say(bob, @"Sansa Bean .*lights lit: .*spot", "look");
            }
        }

        // The bone's cooldown (napping answer, the bar filling up, her leaving after Seconds), a ready time set by an older
        // world's clock not holding it on a younger one; the server's global keys opening a biome on Bob's game; no call
        // within 80 m of a living boss, and a bolt when one comes near.
        [Fact]
        public void BoneCooldownKeysAndBossRange()
        {
            using (var old = Client("Bob", "Seconds = 2\nCooldownMinutes = 0.1", "Old"))
            {
                Say(old, @"\[center\] Sansa Bean comes running!", "devcommands", "skiptime 100000", "give BH_SansasBone", "use BH_SansasBone", "logout");
                Assert.True(old.Exited(10));
            }
            using var server = Server();
            using var bob = Client("Bob", "Seconds = 2\nCooldownMinutes = 0.1");
            Say(bob, @"\[center\] Sansa Bean comes running! She's out of her depth here", "give BH_SansasBone", "move 0 2000", "use BH_SansasBone");
            Say(bob, @"\[center\] Sansa is napping. Try again in 0:0[56].", "use BH_SansasBone");
            Thread.Sleep(2500);
            Assert.InRange(int.Parse(Regex.Match(Say(bob, "BH_SansasBone .*durability", "inv"), @"durability (\d+)/100").Groups[1].Value), 25, 75);
            Assert.EndsWith(" near.", Say(bob, @"Sansa Bean [0-9.]+ m|\d+ near\.", "look"));
            Say(server, "Setting global key defeated_gdking", "devcommands", "setkey defeated_eikthyr", "setkey defeated_gdking");
            Thread.Sleep(4000);
            Say(bob, "BH_SansasBone .*durability 100/100", "inv");
            Say(bob, @"\[center\] Sansa Bean comes running!$", "use BH_SansasBone");
            Say(bob, "Spawning object Eikthyr", "devcommands", "spawn Eikthyr", "move 0 1926");
            Thread.Sleep(6500);
            Say(bob, @"\[center\] Sansa won't come anywhere near a boss.", "use BH_SansasBone");
            Say(bob, @"\[center\] Sansa Bean comes running!$", "move 0 1918", "use BH_SansasBone");
            Say(bob, @"\[center\] A boss! Sansa bolts for home.", "move 0 1940");
        }

        private static object Call(string method, params object[] args) =>
            typeof(Plugin).Assembly.GetType("Bellero.Pets.SansasBone").GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        // Her bite by bosses beaten (BiteByBosses, clamped, 1 when unreadable) and by biome (closed ones: DistractionBite).
        [Fact]
        public void BiteFactorsByBossesAndBiome()
        {
            Boot.Load();
            BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Guid].Instance.Config.TryGetEntry("Sansas Bone", "BiteByBosses", out ConfigEntry<string> bites);
            var world = new GameObject("world");
            ZoneSystem zones = world.AddComponent<ZoneSystem>();
            var gen = new WorldGenerator(7);
            Vector3 Ring(Heightmap.Biome b) => Enumerable.Range(0, 16).Select(i => Quaternion.Euler(0f, i * 22.5f + 11f, 0f) * new Vector3(0f, 0f, 2000f))
                .First(p => gen.GetBiome(p) == b);
            Vector3 meadows = new Vector3(30f, 0f, 40f), forest = Ring(Heightmap.Biome.BlackForest), swamp = Ring(Heightmap.Biome.Swamp);
            float Bite(Vector3 at) => (float)Call("BiteAt", at);
            try
            {
                Assert.Equal((0.5f, 0.1f, 0.1f), (Bite(meadows), Bite(forest), Bite(swamp)));
                zones.SetGlobalKey("defeated_eikthyr");
                Assert.Equal((0.75f, 0.75f, 0.1f), (Bite(meadows), Bite(forest), Bite(swamp)));
                foreach (string k in "gdking bonemass dragon goblinking queen fader".Split(' ')) zones.SetGlobalKey("defeated_" + k);
                Assert.Equal((4.5f, 4.5f), (Bite(swamp), Bite(forest)));
                bites.Value = "2,3,oops";
                Assert.Equal(1f, Bite(meadows));
            }
            finally
            {
                bites.Value = (string)bites.DefaultValue;
                Object.DestroyImmediate(world);
                WorldGenerator.instance = null;
            }
        }

        // The Recipe setting: "item:amount" pairs, spaces trimmed, anything else dropped.
        [Fact]
        public void RecipeParsing()
        {
            Boot.Load();
            var reqs = (Jotunn.Configs.RequirementConfig[])Call("ParseRecipe", " BoneFragments:10, LeatherScraps : 4,Coins:x,Resin,Wood:1:2");
            Assert.Equal(new[] { "BoneFragments=10", "LeatherScraps=4" }, reqs.Select(r => r.Item + "=" + r.Amount));
            Assert.Empty((Jotunn.Configs.RequirementConfig[])Call("ParseRecipe", "nothing here"));
        }
    }
}
