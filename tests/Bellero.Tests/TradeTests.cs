/*
 * End-to-end trader tests: each starts one client in a local world with the given [Traveling
 * Traders] settings, turns dev commands on, and drives it with console commands (give, move,
 * build, interact, skiptime) while waiting for expected output. Helpers move the clock to a chosen
 * hour, teleport to the Bog Witch camp, build pieces and read a store listing. The tests cover
 * visiting hours, the spoken line chosen from day and position, and how George's sell and buy
 * lists are parsed and paid. Proc.WaitFor consumes output in order, so waits must follow the order
 * in which lines are printed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Bellero.Tests
{
    public class TradeTests
    {
        private const string Arrive = "The bog sent me. Mind your step.|Hehe... what's brewing in your village?|The moon is up, and so am I.";

        /// <summary>
        /// Escapes each '|'-separated line and joins them again into a regex alternation; for
        /// example "*scuttles off" becomes "\*scuttles\ off".
        /// </summary>
        private static string Lines(string lines) => string.Join("|", lines.Split('|').Select(Regex.Escape));

        // Ann's local world, with these [Traveling Traders] settings, cheats on.
        private static Proc Play(string settings = "")
        {
            string dir = Proc.NewDir("Ann");
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The settings text goes right after the section header so its keys land in that
            // section.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "quanerio.bellero.cfg"), "[Traveling Traders]\n" + settings);
            var p = new Proc(dir, "client", "Ann", "--world", "W");
            p.WaitFor("Ann spawned");
            p.Send("devcommands");
            return p;
        }

        // Moves the clock on to the next `hour` o'clock (a game hour is 50 s); returns the day it is then.
        private static int SkipTo(Proc p, double hour)
        {
            // Skipping zero seconds only makes the game print the current day and time.
            p.Send("skiptime 0");
            var now = Regex.Match(p.WaitFor(@"^Skipping 0 seconds: day"), @"(\d+):(\d+)$");
            double h = int.Parse(now.Groups[1].Value) + int.Parse(now.Groups[2].Value) / 60.0;
            // Seconds to wait at 50 per game hour, with the double modulo keeping the gap in 0-24
            // when the target hour is earlier; from 22:00 to 6 gives ((6-22)%24+24)%24 = 8, so 400
            // s; from 10:30 to 12 gives 75 s.
            p.Send("skiptime " + (((hour - h) % 24 + 24) % 24 * 50).ToString("0", CultureInfo.InvariantCulture));
            // The day number is read from the second skip's reply, so it is the day at the target
            // hour.
            return int.Parse(Regex.Match(p.WaitFor(@"^Skipping \d+ seconds: day"), @"day (\d+)").Groups[1].Value);
        }

        private static void ToCamp(Proc p)
        {
            p.Send("find BogWitch_Camp");
            // Coordinates may be negative whole numbers.
            var at = Regex.Match(p.WaitFor("^BogWitch_Camp at "), @"at (-?\d+) (-?\d+)");
            p.Send("move " + at.Groups[1].Value + " " + at.Groups[2].Value);
            p.WaitFor("^Bog Witch says: Welcome.");
        }

        private static void Build(Proc p, params string[] pieces)
        {
            p.Send("give Hammer");
            p.Send("give Wood 10");
            p.Send("build piece_workbench 0 3");
            foreach (string piece in pieces)
            {
                p.Send("build " + piece);
                // A piece argument is its name followed by its position; only the name appears in
                // the built message.
                p.WaitFor("^.*Built " + piece.Split(' ')[0]);
            }
        }

        // The wares of the store that opens, up to the owner's opening line.
        private static List<string> Store(Proc p, string owner)
        {
            p.WaitFor("^" + owner + "'s store");
            var wares = new List<string>();
            // Collects lines indented by two spaces until the first non-indented match, the
            // owner's spoken line, which ends the list and is consumed.
            for (string l; (l = p.WaitFor(@"^  \w+ ""| says: ")).StartsWith("  "); ) wares.Add(l.Trim());
            return wares;
        }

        // B5: the Bog Witch sells her charm and George's stump at her camp, George buys junk there; at home their spots
        // bring them by the clock, with their lines, the puff and the schedule.
        [Fact]
        public void WaystonesBringTheBogWitchAndGeorgeByTheClock()
        {
            using var p = Play();
            // 4 × 999 = 3996 coins, enough for the charm and the stump (2500 + 750 = 3250).
            for (int i = 0; i < 4; i++) p.Send("give Coins 999");
            ToCamp(p);
            p.Send("interact Bog Witch");
            Assert.Equal(new[] { "Pukeberries \"Pukeberries\" x1: 20 coins", "BH_Invite_BogWitch \"Bog Witch's Charm\" x1: 2500 coins",
                "BH_GreydwarfStump \"Greydwarf's Stump\" x1: 750 coins" }, Store(p, "Bog Witch"));
            p.Send("buy BH_Invite_BogWitch");
            p.WaitFor(@"^\[center\] Bought 1 Bog Witch's Charm for 2500 coins.");
            p.Send("buy Greydwarf's Stump");
            p.WaitFor(@"^\[center\] Bought 1 Greydwarf's Stump for 750 coins.");
            p.Send("give Stone 25");
            p.Send("interact George alt");
            p.WaitFor(@"^\[center\] George takes 20 Stone and gives you 2 coins.");

            p.Send("move 0 0");
            // At noon George's hours (4:00 to 16:00) have begun and the Bog Witch's (16:00 to
            // 6:00) have not, which is why the stump opens George's store below.
            SkipTo(p, 12);
            Build(p, "BH_Spot_BogWitch 2 0", "BH_Spot_Greydwarf -2 0");
            p.Send("hover BH_Spot_BogWitch");
            p.WaitFor("Bog Witch visits 16:00 to 6:00");
            Thread.Sleep(1500);
            p.Send("interact BH_Spot_Greydwarf");
            p.WaitFor(@"^George's store");
            p.Send("give RawMeat 5");
            p.Send("useon BH_Spot_Greydwarf RawMeat");
            // Five meat are given but only four are taken, for one coin.
            p.WaitFor(@"^\[center\] George takes 4 Boar meat and gives you 1 coin.");

            // At 16:30 the witch arrives and George leaves, so the two lines may come in either
            // order and each wait accepts both.
            SkipTo(p, 16.5);
            string came = "^(Bog Witch says: (" + Lines(Arrive) + ")|George says: (" + Lines("Hrrm. Bye-bye.|*scuttles off into the trees*|Too bright. Go now.") + "))$";
            var said = new[] { p.WaitFor(came), p.WaitFor(came) };
            Assert.Contains(said, l => l.StartsWith("George"));
            Assert.Contains(said, l => l.StartsWith("Bog Witch"));
            p.Send("look");
            // The witch and the spawn effect are both expected at the same distance.
            p.WaitFor(@"^.*  BogWitch 2\.1 m");
            p.WaitFor(@"^.*  vfx_spawn 2\.1 m");
            p.Send("interact BH_Spot_BogWitch");
            p.WaitFor(@"^\[Rune\] Bog Witch's Spot");
            p.WaitFor(@"^Bog Witch: 16:00 to 6:00  \(here now\)");
            p.WaitFor(@"^George: 4:00 to 16:00$");
            p.Send("interact BH_Spot_Greydwarf alt");
            // The alternate interaction on the stump with nobody there reports George's hours.
            p.WaitFor(@"^\[center\] Nobody's on the stump. George comes 4:00 to 16:00.");
        }

        // Hours: 22.5-2 runs past midnight, 8.999-24 reads 9:00 to 0:00, 6-6 never comes, an unreadable range says so.
        // Lines: the same day and place say the same line, picked from the day and the spot's whole metres.
        [Fact]
        public void HoursWrapMidnightAndLinesFollowDayAndPlace()
        {
            // 6-6 is never open, "soon" cannot be read, 22.5 shows as 22:30, and 8.999-24 shows as
            // 9:00 to 0:00.
            using var p = Play("HaldorHours = 6-6\nHildirHours = soon\nBogWitchHours = 22.5-2\nGreydwarfHours = 8.999-24\n");
            p.Send("spawn BH_Invite_BogWitch 3");
            SkipTo(p, 12);
            // Two spots share the position 2 0 and a third stands at -3 1; the three charms are
            // one for each spot.
            Build(p, "BH_Spot_BogWitch 2 0", "BH_Spot_BogWitch 2 0", "BH_Spot_BogWitch -3 1");
            p.Send("interact BH_Spot_BogWitch");
            p.WaitFor(@"^Visiting hours \(it is 12:\d\d now\):$");
            foreach (string line in new[] { "Haldor: 6:00 to 6:00", "Hildir: never \\(check the hours setting\\)", "Bog Witch: 22:30 to 2:00", @"George: 9:00 to 0:00  \(here now\)" })
                p.WaitFor("^" + line + "$");

            void Said(string lines, int day)
            {
                // Waits for three witch lines and sorts them, so the order in which the spots
                // speak does not matter.
                var got = Enumerable.Range(0, 3).Select(_ => p.WaitFor("^Bog Witch says: (" + Lines(lines) + ")$")).OrderBy(l => l).ToArray();
                var all = lines.Split('|');
                // Builds each spot's key from "BogWitch", the day and the spot's whole x and z
                // metres; on day 5 these are "BogWitch520" twice and "BogWitch5-31", and a
                // non-negative hash modulo the line count picks the line, so the two spots at 2 0
                // must say the same thing.
                Assert.Equal(new[] { "BogWitch" + day + "20", "BogWitch" + day + "20", "BogWitch" + day + "-31" }
                    .Select(k => "Bog Witch says: " + all[(k.GetStableHashCode() & int.MaxValue) % all.Length]).OrderBy(l => l), got);
            }
            // 22:36 is just past the 22:30 start, so all three spots bring the witch with arrival
            // lines.
            Said(Arrive, SkipTo(p, 22.6));
            // 0:30 lies inside the range that wraps past midnight, while George's 9:00 to 0:00 has
            // ended.
            SkipTo(p, 0.5);
            p.Send("interact BH_Spot_BogWitch");
            p.WaitFor(@"^Bog Witch: 22:30 to 2:00  \(here now\)$");
            p.WaitFor("^George: 9:00 to 0:00$");
            // 2:30 is after the 2:00 end, so the leaving lines are expected.
            Said("The swamp misses me.|Back to the mire... back to the mire.|Don't follow me. You won't like it.", SkipTo(p, 2.5));
            // The following evening has a new day number, so the keys and possibly the lines
            // change.
            Said(Arrive, SkipTo(p, 22.6));
        }

        // George's wares: broken or unknown entries are left out, names are trimmed, a boss key keeps a ware (and a
        // junk he buys) back until the world has it.
        [Fact]
        public void GeorgeSkipsBadEntriesAndWaitsForBosses()
        {
            // Among these entries the test expects only Wood and the space-padded FineWood on
            // sale, with Resin held back until the key is set.
            using var p = Play("GeorgeSells = Wood:20:20,Stone:x:5,Flint:0:5,Nope:1:1,Coal:1:2:3:4:5, FineWood : 5 : 9 ,Resin:10:10:defeated_eikthyr\n" +
                "GeorgeBuys = Stone:10:1,FineWood:10:2:defeated_eikthyr\n");
            ToCamp(p);
            p.Send("interact George");
            Assert.Equal(new[] { "Wood \"Wood\" x20: 20 coins", "FineWood \"Fine wood\" x5: 9 coins" }, Store(p, "George"));
            p.Send("give Stone 10");
            p.Send("give FineWood 10");
            p.Send("interact George alt");
            // Before the key only Stone is bought, 10 for 1 coin; the Fine wood in the bag is left
            // alone.
            p.WaitFor(@"^\[center\] George takes 10 Stone and gives you 1 coin.");
            // Setting the key releases both the Resin ware and the Fine wood purchase.
            p.Send("setkey defeated_eikthyr");
            p.Send("interact George");
            Assert.Contains("Resin \"Resin\" x10: 10 coins", Store(p, "George"));
            p.Send("interact George alt");
            p.WaitFor(@"^\[center\] George takes 10 Fine wood and gives you 2 coins.");
        }

        // Shift+E sells every whole lot of junk across the bags; a handed stack sells only itself, and food only that
        // way; nothing goes when the coins would not fit.
        [Fact]
        public void GeorgeBuysAllJunkOrTheHandedStackWhenCoinsFit()
        {
            using var p = Play();
            ToCamp(p);
            p.Send("give Stone 20");
            // So much Wood fills the bags, so the coins from a sale would have nowhere to go.
            p.Send("give Wood 1550");
            foreach (string hand in new[] { "interact George alt", "useon George Stone" })
            {
                p.Send(hand);
                p.WaitFor("^George says: Hrrm\\? No room for shinies. Bag full.$");
            }
            p.Send("inv");
            // The refused sales left all 20 Stone in the bag.
            p.WaitFor("Stone \"Stone\" x20:");
            p.Send("drop Wood");
            p.Send("give Stone 50");
            // Only the handed stack of 50 sells, leaving the earlier 20 Stone.
            p.Send("useon George Stone");
            p.WaitFor(@"^\[center\] George takes 50 Stone and gives you 5 coins.");
            p.Send("give RawMeat 9");
            p.Send("give Wood 5");
            p.Send("interact George alt");
            // Selling everything takes the remaining 20 Stone but not the meat, which only goes
            // when handed, nor the 5 Wood.
            p.WaitFor(@"^\[center\] George takes 20 Stone and gives you 2 coins.");
            p.Send("interact George alt");
            p.WaitFor("^Nothing he wants in your bag.");
            p.WaitFor("^George says: Hrrk. Nothing good.");
            p.Send("useon George RawMeat");
            // Of 9 meat only 8 go, two whole lots of 4 paying 1 coin each, as the single lot of 4
            // out of 5 did earlier.
            p.WaitFor(@"^\[center\] George takes 8 Boar meat and gives you 2 coins.");
            p.Send("useon George Wood");
            // Five Wood is short of the 10 George wants per lot.
            p.WaitFor("^George says: Hrrm. More. 10 Wood!");
            p.Send("give Hammer");
            p.Send("useon George Hammer");
            p.WaitFor("^George says: \\*sniffs it\\* Grr. No want.");
        }
    }
}
