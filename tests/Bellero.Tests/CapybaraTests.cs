using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Bellero.Tests
{
    // P4: wild capybaras on a player's local world, Barley tossed and handed, a saddle put on and ridden.
    public class CapybaraTests
    {
        private readonly string _dir = Proc.NewDir("Ann");

        // Ann's game on a local world, with [Capybara] settings written before it starts.
        private Proc Start(string settings)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(_dir, "BepInEx", "config", "quanerio.bellero.cfg"), "[Capybara]\nFriendlyChance = 0\n" + settings + "\n");
            var p = new Proc(_dir, "client", "Ann", "--world", "Capy");
            p.WaitFor("Ann spawned");
            p.Send("devcommands");
            return p;
        }

        private Proc Ann(string settings)
        {
            Proc p = Start(settings);
            Say(p, "Spawning object BH_Capybara x3", "spawn BH_Capybara 3");
            return p;
        }

        // How many capybaras Ann sees around her.
        private static int Near(Proc p) => int.Parse(Regex.Match(Say(p, @"^\[Message:Host\] \d+ near\.", "look"), @"(\d+) near").Groups[1].Value) - 1;

        // Wild packs of PackMin to PackMax come to the Plains by day only. On a line out from the centre one of
        // 4000 m and 6000 m lies in the Plains, the other not; the world starts at midnight.
        [Fact]
        public void WildPacksComeToThePlainsByDay()
        {
            using var ann = Start("SpawnChance = 100\nPackMin = 4\nPackMax = 4");
            foreach (int seen in new[] { 0, 4 })
            {
                int near = 0;
                foreach (string x in new[] { "4000", "6000" })
                {
                    Say(ann, "You stand at", "move " + x + " 0");
                    Thread.Sleep(4500);
                    near += Near(ann);
                }
                Assert.Equal(seen, near);
                Say(ann, "Skipping 600 seconds", "skiptime 600");
            }
        }

        private static string Say(Proc p, string answer, params string[] lines)
        {
            foreach (string line in lines) p.Send(line);
            return p.WaitFor(answer);
        }

        // Barley tossed, stepped back from: the nearest one eats it and gets interested; handed more, it is tamed,
        // takes the saddle and is ridden.
        [Fact]
        public void TossedBarleyThenHandFeedingTamesOneToRide()
        {
            using var ann = Ann("BarleyInterest = 100\nInterestedTame = 100");
            Say(ann, "You put 1 Barley on the ground", "give Barley 5", "drop Barley 1");
            Say(ann, "This capybara seems interested in you", "move 0 -20");
            ann.Send("move 3 -1");
            Thread.Sleep(3000);
            Say(ann, @"Capybara: ""Capybara \(tame\)""", "useon Capybara Barley", "hover Capybara");
            Say(ann, "You pick up 1 BH_CapybaraSaddle", "give BH_CapybaraSaddle");
            Say(ann, @"Capybara Saddle: ""Capybara \(tame\)""", "useon Capybara BH_CapybaraSaddle", "hover Capybara Saddle");
            Say(ann, @"\[center\] You ride the Capybara", "interact Capybara Saddle");
        }

        // Walks up to the nearest capybara (1.5 m short of it).
        private static void Approach(Proc p)
        {
            Match m = Regex.Match(Say(p, @"Capybara [0-9.]+ m at", "look"), @"at \(([-0-9.]+), [-0-9.]+, ([-0-9.]+)\)");
            p.Send(string.Format(CultureInfo.InvariantCulture, "move {0} {1}", float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1.5f));
        }

        // Anger, attack picking and fleeing: a hit sets the whole pack on Ann, each bite the boar's 2 scaled by
        // BoarDamage; once the one hit is badly hurt the pack runs.
        [Fact]
        public void AHitSetsThePackOnYouUntilOneIsBadlyHurt()
        {
            using var ann = Ann("BoarDamage = 0.25");
            Thread.Sleep(1500);
            Approach(ann);
            Say(ann, "You hit Capybara for 100", "hit Capybara 100");
            // Attack picking: the boar's triggers are tried until one plays a clip named in Attacks (Bite).
            ann.WaitFor(@"Capybara: base_attack0 plays BAttack Bite \(used from now on\)", 15);
            ann.Send("look");
            for (int i = 0; i < 3; i++) ann.WaitFor(@"Capybara [0-2]\.\d m at", 2);
            float lost = 25f - float.Parse(Regex.Match(Say(ann, "Your health:", "health"), @"health: ([0-9.]+)/25").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.True(lost > 0f && lost % 0.5f == 0f, "lost " + lost);
            Say(ann, "You hit Capybara for 480", "hit Capybara 480");
            Thread.Sleep(2500);
            ann.Send("look");
            for (int i = 0; i < 3; i++) ann.WaitFor(@"Capybara (1\d|[2-9]\d)\.\d m at", 2);
        }

        // The barley rules: a wild one that is not friendly refuses Barley from the hand; a stack on the ground is left.
        [Fact]
        public void UnfriendlyOneRefusesTheHandAndStacksOnTheGround()
        {
            using var ann = Ann("BarleyInterest = 100\n[Dev]\nCapybaraDebug = true");
            ann.Send("give Barley 5");
            Thread.Sleep(1500);
            Approach(ann);
            Say(ann, "won't take food from your hand. Toss some barley and step back", "useon Capybara Barley");
            Say(ann, "You put 3 Barley on the ground", "drop Barley 3");
            Say(ann, "barley stack of 3: only single pieces count", "move 0 -30");
        }

        // Friendliness and hand-feeding tries: a friendly one takes Barley from the hand; a failed try (its Barley taken) leaves it sulking and refusing.
        [Fact]
        public void AFriendlyOneTakesTheHandButSulksAfterAFailedTry()
        {
            using var ann = Ann("FriendlyChance = 100\nFriendlyTame = 0");
            ann.Send("give Barley 5");
            Thread.Sleep(1500);
            Approach(ann);
            Say(ann, "The capybara gets bored and wanders off. One more try", "useon Capybara Barley");
            Say(ann, "The capybara is sulking. Give it a moment", "useon Capybara Barley");
            Say(ann, @"Barley ""Barley"" x4:", "inv");
        }

        // Enabled off: wild ones go as soon as their brain first runs.
        [Fact]
        public void SwitchedOffWildOnesGo()
        {
            using var ann = Ann("Enabled = false");
            Thread.Sleep(1500);
            Say(ann, @"^\[Message:Host\] 1 near\.", "look");
        }
    }
}