using System;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Bellero.Tests
{
    // P6: tame cats (Cats) on a player's local world nap at the foot of the dragon bed Ann sleeps in.
    public class CatTests
    {
        // The foot of the bed built at (0, 2): on its surface (0.6 m up), at its far end.
        private const string OnFoot = @"Cat [0-9.]+ m at \(0\.00, 0\.62, 2\.90\)";

        // Ann's game on a local world with her dragon bed built and her spawn point set on it.
        private static Proc Ann()
        {
            var p = new Proc(Proc.NewDir("Ann"), "client", "Ann", "--world", "Cats");
            p.WaitFor("Ann spawned");
            Say(p, "give Hammer; give Wood 30; give DeerHide 4; build piece_workbench 3 0; build piece_bed02 0 2; interact piece_bed02; devcommands",
                "Dev commands: True");
            return p;
        }

        private static void Say(Proc p, string lines, string last)
        {
            foreach (string line in lines.Split(';')) p.Send(line.Trim());
            p.WaitFor(last);
        }

        // What one look shows: the cats and the count.
        private static string Look(Proc p)
        {
            p.Send("look");
            string all = "", line;
            do all += (line = p.WaitFor(@"Host\] +(Cat |\d+ near)")) + "\n";
            while (!line.Contains(" near."));
            return all;
        }

        // Looks every quarter second until what is seen fits.
        private static string LookUntil(Proc p, Func<string, bool> fits, string what)
        {
            string seen = "";
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(250))
                if (fits(seen = Look(p))) return seen;
            Assert.Fail("Never " + what + "; last look:\n" + seen);
            return null;
        }

        // A cat tamed beside the bed walks to its foot and lies on it while Ann sleeps; when she gets up, it steps down.
        [Fact]
        public void TameCatNapsAtTheFootOfTheBedUntilTheSleeperGetsUp()
        {
            using var ann = Ann();
            Say(ann, "spawn CT_Cat; tame", "Tamed 1 creatures");
            Say(ann, "interact piece_bed02", "Nothing happens.");
            LookUntil(ann, s => Regex.IsMatch(s, OnFoot), "on the bed's foot");
            Say(ann, "wake", "You get up.");
            LookUntil(ann, s => Regex.IsMatch(s, @"Cat [0-9.]+ m at \([-0-9.]+, 0\.10, "), "stepped off");
        }

        // One bed, two cats: one naps, the other keeps away. Called, the napper follows Ann and the other takes the bed;
        // hurt, that one gets off too.
        [Fact]
        public void OneCatABedAndCallingOrHurtingWakesIt()
        {
            using var ann = Ann();
            // Spawned 10 m off, so the one left out never strays nearer to Ann than the one on the bed.
            Say(ann, "move 0 -8; spawn CT_Cat 2; tame; move 0 0; interact piece_bed02", "Nothing happens.");
            LookUntil(ann, s => Regex.IsMatch(s, OnFoot), "a cat on the bed's foot");
            Thread.Sleep(2000);
            string seen = Look(ann);
            Assert.Single(Regex.Matches(seen, OnFoot));
            Assert.Single(Regex.Matches(seen, @"Cat [0-9.]+ m at \([-0-9.]+, 0\.00, "));

            Say(ann, "interact Cat", @"\[center\] Cat follows you");
            LookUntil(ann, s => s.Contains("(0.00, 0.10, 3.70)") && Regex.IsMatch(s, OnFoot), "the called one off and the other on");

            Say(ann, "hit Cat 1", "You hit Cat for 1.");
            LookUntil(ann, s => !Regex.IsMatch(s, OnFoot), "the hurt one off");
        }
    }
}
