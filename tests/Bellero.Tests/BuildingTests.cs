/*
 * End-to-end and in-process tests of the plug-in's building pieces: the Bastion Ward, shared beds
 * and the Oblitereturn. Most tests start a server and one or two client games as separate
 * processes through Proc. Each player gets a folder beside the server's with its own plug-in
 * config. The tests drive the games by sending console lines and waiting for log output that
 * matches a pattern. The in-process ward test instead loads the plug-in through Boot and reads a
 * wall's health directly. Sleeps give networked changes time to reach the other games before the
 * next check.
 */
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Bellero.Tests
{
    public class BuildingTests
    {
        /// <summary>
        /// Returns only after the server logs that it listens on the loopback port, so clients
        /// started next can connect.
        /// </summary>
        private static Proc Server(string dir, int port)
        {
            var server = new Proc(dir, "server", "--port", port.ToString());
            server.WaitFor("listening on 127.0.0.1:" + port);
            return server;
        }

        // A player's game with its own settings (.cfg lines), joined to the server or on a local world.
        private static Proc Client(string dir, string name, string join, string cfg = "")
        {
            // The player's folder sits beside dir and is named after the player, and its config
            // file is overwritten with cfg, so each game starts from only the given lines.
            string own = Path.Combine(Path.GetDirectoryName(dir), name);
            Directory.CreateDirectory(Path.Combine(own, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(own, "BepInEx", "config", "quanerio.bellero.cfg"), cfg);
            // A join that starts with 127 is taken as a server address; anything else names a
            // local world, as with "Obli" in the Oblitereturn test.
            var p = new Proc(own, "client", name, join.StartsWith("127") ? "--server" : "--world", join);
            // Returns only once the player is in the world, so no command is sent too early.
            p.WaitFor(name + " spawned");
            return p;
        }

        /// <summary>
        /// Sends each ;-separated command in turn, then blocks until a line matching last appears;
        /// only the final expected line is checked.
        /// </summary>
        private static void Say(Proc p, string lines, string last)
        {
            foreach (string line in lines.Split(';')) p.Send(line.Trim());
            p.WaitFor(last);
        }

        // B1: creature blows on what the Bastion Ward covers do nothing, a player's blow lands and is logged; anyone may build inside.
        [Fact]
        public void BastionWardStopsCreaturesNotPlayers()
        {
            int port = Proc.FreePort();
            string dir = Proc.NewDir("server"), at = "127.0.0.1:" + port;
            using var server = Server(dir, port);
            using var ann = Client(dir, "Ann", at);
            // Only Bob logs WardDebug lines, so the wolf's hit is checked in his log.
            using var bob = Client(dir, "Bob", at, "[Dev]\nWardDebug = true\n");
            Say(ann, "give Hammer; give Wood 15; give TrophyEikthyr; give SurtlingCore; build piece_workbench 3 0; build BH_BastionWard -3 0", @"Built BH_BastionWard at \(-3.0, 0.0\)");
            ann.Send("hover BH_BastionWard");
            string look = ann.WaitFor("Host\\] BH_BastionWard:");
            // The colour's last hex pair must start with C to F, which means a blue channel of at
            // least 0xC0.
            Assert.Matches(@"Bastion Ward \(on, 32 m, 0 on its list\).*glows #[0-9A-F]{2}[0-9A-F]{2}[C-F][0-9A-F]$", look);
            // Gives the ward time to reach Bob's game before he builds inside it.
            Thread.Sleep(1000);
            Say(bob, "move 0 -3; give Hammer; give Wood 2; build woodwall 0 1", @"Built woodwall at \(0.0, 1.0\)");
            Say(ann, "devcommands; spawn Wolf", "Spawning object Wolf");
            bob.WaitFor(@"WardDebug: hit on woodwall\(Clone\) .*attacker Wolf\(Clone\), creature=True.*protected=True");
            Say(ann, "hit woodwall 10", "You hit woodwall for 10.");
            bob.WaitFor(@"Bastion Ward: let a hit through on woodwall\(Clone\) at .*: from player Ann, type Melee, 10 damage");
            Thread.Sleep(1000);
            // 100 health minus Ann's 10 is 90, which also shows that the wolf's blows took
            // nothing.
            Say(bob, "hover woodwall", @"Host\] woodwall: .*health 90/100");
        }

        // The bubble: no attacker and gone attackers, its edge, and a ward switched off; its access against a plain ward's.
        [Fact]
        public void BastionWardCoversCreatureBlowsInsideItsBubbleOnly()
        {
            // Loads the plug-in in this process so its BastionWard type can be found and added
            // below.
            Boot.Load();
            var ward = new GameObject("ward").AddComponent<PrivateArea>();
            ward.m_radius = 32f;
            // The type is fetched by name through reflection, since it is not referenced directly
            // from here.
            ward.gameObject.AddComponent(typeof(Plugin).Assembly.GetType("Bellero.Building.BastionWard"));
            var plain = new GameObject("plain").AddComponent<PrivateArea>();
            // A plain ward at x 100 with its default radius, used to compare access rules.
            plain.transform.position = new Vector3(100f, 0f, 0f);
            var wall = new GameObject("wall").AddComponent<WearNTear>();
            // Moves the wall, strikes it with 5 blunt damage and returns the health it lost: 5
            // means the blow landed and 0 that it was stopped.
            float Hit(float x, bool attacker)
            {
                // The wall is 5 m up, so at x 31.9 its straight-line distance from the ward is
                // about 32.29 m. The test still expects protection there, so the bubble is
                // expected to be measured across the ground, ignoring height.
                wall.transform.position = new Vector3(x, 5f, 0f);
                float before = wall.GetHealth();
                wall.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f }, m_attacker = attacker ? new ZDOID(7L, 7u) : ZDOID.None });
                return before - wall.GetHealth();
            }
            try
            {
                Assert.Equal(5f, Hit(10f, false));      // weather, fire: no attacker
                Assert.Equal(0f, Hit(10f, true));       // an attacker no longer known counts as a creature
                Assert.Equal(0f, Hit(31.9f, true));
                Assert.Equal(5f, Hit(32f, true));       // the edge itself is outside
                ward.SetEnabled(false);
                Assert.Equal(5f, Hit(10f, true));
                ward.SetEnabled(true);
                // Inside the Bastion Ward anyone may build; 5 m from the plain ward's centre,
                // access is refused.
                Assert.True(PrivateArea.CheckAccess(new Vector3(10f, 0f, 0f)));
                Assert.False(PrivateArea.CheckAccess(new Vector3(100f, 0f, 5f)));
            }
            finally
            {
                // The plug-in stays loaded for the whole test process, so these objects are
                // destroyed even when an assertion fails, leaving nothing behind for later
                // in-process tests.
                Object.DestroyImmediate(ward.gameObject);
                Object.DestroyImmediate(plain.gameObject);
                Object.DestroyImmediate(wall.gameObject);
            }
        }

        private static void Bed(Proc ann)
        {
            // Ann owns the bed and her first use sets her spawn there; the bed tests rely on her
            // being its first sleeper.
            Say(ann, "give Hammer; give Wood 30; give DeerHide 4; build piece_workbench 3 0; build piece_bed02 0 2; interact piece_bed02", @"^\[center\] Spawn point set");
            Say(ann, "interact piece_bed02", "Nothing happens.");
            Thread.Sleep(1000);     // the bed and its sleeper reach the other games
        }

        // B2: a second player sets spawn on the owner's dragon bed and lies down beside the owner.
        [Fact]
        public void SharedBedSleepsTwoSideBySide()
        {
            int port = Proc.FreePort();
            string dir = Proc.NewDir("server"), at = "127.0.0.1:" + port;
            using var server = Server(dir, port);
            using var ann = Client(dir, "Ann", at);
            using var bob = Client(dir, "Bob", at);
            Bed(ann);
            // The hover text is checked in two parts: the owner's name on its first line, then the
            // use prompt for setting spawn.
            Say(bob, "hover piece_bed02", @"Host\] piece_bed02: ""Ann's Bed$");
            bob.WaitFor(@"E</b></color>\] Set spawn point""");
            Say(bob, "interact piece_bed02", @"^\[center\] Spawn point set");
            Thread.Sleep(500);
            // Bob's second use lays him down, and look then lists Ann 1.1 m away, the gap between
            // two places side by side.
            Say(bob, "interact piece_bed02; look", @"Host\]   Ann 1\.1 m");
        }

        // Places: one place taken is a full bed until its sleeper gets up.
        [Fact]
        public void BedWithOnePlaceTakesOneSleeper()
        {
            int port = Proc.FreePort();
            // Both games read Places = 1, so the bed holds a single sleeper in either.
            string dir = Proc.NewDir("server"), at = "127.0.0.1:" + port, cfg = "[Beds]\nPlaces = 1\n";
            using var server = Server(dir, port);
            using var ann = Client(dir, "Ann", at, cfg);
            using var bob = Client(dir, "Bob", at, cfg);
            Bed(ann);
            Say(bob, "interact piece_bed02", @"^\[center\] Spawn point set");
            Thread.Sleep(500);
            // Ann already lies in the only place, so Bob is turned away even though his spawn is
            // set.
            Say(bob, "interact piece_bed02", @"^\[center\] There's no room left in this bed.");
            Say(ann, "wake", "You get up.");
            Thread.Sleep(1000);
            // Once Ann is up, Bob takes the single place, and Ann now stands 0.5 m off instead of
            // the 1.1 m of the two-place bed.
            Say(bob, "interact piece_bed02; look", @"Host\]   Ann 0\.5 m");
        }

        /// <summary>
        /// Builds the Oblitereturn beside a workbench and forge, then turns cheats on so the tests
        /// can spawn upgraded items.
        /// </summary>
        private static void Oblitereturn(Proc ann) =>
            Say(ann, "give Hammer; give Wood 20; give Stone 24; give Coal 4; give Iron 10; give SurtlingCore 4; build piece_workbench 3 0; build forge -3 0; "
                + "build BH_Oblitereturn 0 3; devcommands", @"Built BH_Oblitereturn at \(0.0, 3.0\)");

        // B4: an upgraded item and a stack of nails break into their materials, every level counted, the odd nails kept.
        [Fact]
        public void OblitereturnBreaksItemsBackDown()
        {
            int port = Proc.FreePort();
            string dir = Proc.NewDir("server");
            using var server = Server(dir, port);
            using var ann = Client(dir, "Ann", "127.0.0.1:" + port);
            Oblitereturn(ann);
            Say(ann, "spawn ArmorCarapaceChest 1 3; give BronzeNails 25; interact Oblitereturn; drop ArmorCarapaceChest; drop BronzeNails; close; interact Lever",
                @"^\[center\] Broken down into its materials\.$");
            // A level-1 chest in the next test gives Carapace x14 and LeatherScraps x4, and this
            // level-3 chest doubles both, so the upgrade levels are counted too. The nails give
            // Bronze x2 and keep 5, which is 10 nails per Bronze with the remainder left whole.
            Say(ann, "interact Oblitereturn; inv", @"Host\] In Oblitereturn: BronzeNails x5, Carapace x28, Iron x4, LeatherScraps x8, Bronze x2\.");
        }

        // An empty box, a box of nothing breakable, then a full one whose materials overflow onto the ground.
        [Fact]
        public void OblitereturnKeepsTheUnbreakableAndDropsWhatDoesNotFit()
        {
            // No server here: a join without 127 starts Ann on a local world, in a folder beside a
            // fresh one.
            using var ann = Client(Proc.NewDir("x"), "Ann", "Obli");
            Oblitereturn(ann);
            Say(ann, "interact Lever", @"^\[center\] There is nothing inside\.");
            // Stone can't be broken down, so it stays in the box and fills 11 slots (550 at 50 a
            // stack) for the next step.
            Say(ann, "give Stone 550; interact Oblitereturn; drop Stone; close; interact Lever", @"^\[center\] Nothing in there can be broken down\.");
            Thread.Sleep(4500);
            // Carapace x14 takes the box's last slot, so the Iron and LeatherScraps have nowhere
            // to go and must drop to the ground.
            Say(ann, "spawn ArmorCarapaceChest; interact Oblitereturn; drop ArmorCarapaceChest; close; interact Lever",
                @"^\[center\] Broken down into its materials \(some didn't fit and dropped out\)\.");
            Say(ann, "interact Oblitereturn; inv", @"Host\] In Oblitereturn: (Stone x50, ){11}Carapace x14\.");
            // Both hovers run, but only the last one's line is awaited, which checks that the
            // scraps lie on the ground as one pile of 4.
            Say(ann, "hover Iron; hover LeatherScraps", @"Host\] LeatherScraps: ""Leather scraps x4""");
        }
    }
}
