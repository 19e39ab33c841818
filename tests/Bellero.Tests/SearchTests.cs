using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Bellero.Tests
{
    /// <summary>A dedicated server with an admin's game (Ann) and a player's game (Bob, LockEveryone on), for the search, access, tomb, notice and board jobs.</summary>
    public sealed class SearchGames : Games
    {
        public SearchGames() : base("", "[Tombstones]\nLockEveryone = true\n")
        {
            Say(Ann, "warden; give Hammer", "^The Realm Warden is on duty.");
            Say(Bob, "give Hammer; give Wood 40; give FineWood 20; give Resin 5", "You pick up 5 Resin");
        }

        public string Records => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "Bellero", "records.json"));
    }

    public class SearchTests : IClassFixture<SearchGames>
    {
        private readonly SearchGames G;
        private Proc Ann => G.Ann;
        private Proc Bob => G.Bob;

        public SearchTests(SearchGames games) => G = games;

        private static void Say(Proc p, string lines, string last) => Games.Say(p, lines, last);

        // Repeats a line until its answer matches (what travels between games takes a moment).
        private static void Until(Proc p, string line, string pattern, string done)
        {
            for (int i = 0; ; i++)
            {
                Say(p, line, null);
                if (System.Text.RegularExpressions.Regex.IsMatch(p.WaitFor(done), pattern)) return;
                Assert.True(i < 20, "never seen: " + pattern);
                Thread.Sleep(300);
            }
        }

        // Both stand at (x, z), Bob 1.5 m ahead of Ann (facing +z), with a workbench 3 m aside.
        private void Place(int x, int z)
        {
            Say(Bob, $"move {x} {z + 1.5}", "You stand at");
            Say(Ann, $"give Wood 12; move {x} {z - 1}; move {x} {z}; build piece_workbench {x + 3} {z}", null);
            Assert.StartsWith("[Message:Host] Built", Ann.WaitFor(@"Built piece_workbench|^\[center\]|build with|cannot build"));
            Until(Bob, $"hover piece_workbench", "piece_workbench:", "piece_workbench[: ]");
        }

        // R7: the club opens Bob's things as evidence; taking copies seizes the real ones before Ann; close gives back her own.
        [Fact]
        public void SearchAndSeizure()
        {
            Place(0, 0);
            Say(Bob, "give Stone 10; give Resin 3", "You pick up 3 Resin");
            Say(Ann, "give Coins 5; equip BH_WardenRegalia; equip BH_WardenClub; attack", "You swing BH_WardenClub.");
            Bob.WaitFor(@"^\[center\] .*The Realm Warden searched you.");
            G.Server.WaitFor("Watch: Bob was searched by the Realm Warden");
            Until(Ann, "inv", @"In Evidence: Bob: .*Stone x10", @"items\.|In Evidence");
            Say(Ann, "take Stone 4; take Stone 2; drop Coins 5; inv", @"In Evidence: Bob: .*Stone x4.*Coins x5\.");
            G.Server.WaitFor("seized 4 Stone from Bob");
            G.Server.WaitFor("seized 2 Stone from Bob");
            Assert.Contains("seized: 4 Stone, 2 Stone", G.Records);
            Until(Bob, "inv", @"Stone\W+x4:", @"Stone\W+x\d+:");
            Until(Ann, "hover Stone", "Stone x[42]\"", "Stone: \"|no Stone|Stone is out");
            Say(Ann, "close", "Closed.");
            Until(Ann, "inv", "x5:", @"Coins ""|\d+ items\.");
            Say(Ann, "drop Stone", "You carry no Stone.");
            Say(Ann, "unequip BH_WardenClub; unequip BH_WardenRegalia", "Unequipped BH_WardenRegalia");
        }

        // R8: Bob's ward and personal chest stay shut to Ann until she wears the Regalia.
        [Fact]
        public void RegaliaOpensWardsAndPrivateChests()
        {
            Place(100, 0);
            Say(Bob, "build guard_stone 102 3; build piece_chest_private 100 3; give Coins 9; interact piece_chest_private; drop Coins; close", "Closed.");
            Until(Ann, "interact piece_chest_private", "can't open", @"can't open|You used|no piece_chest|out of reach");
            Say(Ann, "build sign 98 1", @"^\[center\] .*(?i)private");
            Say(Ann, "equip BH_WardenRegalia; interact piece_chest_private; inv", "In Personal chest: Coins x9.");
            Say(Ann, "close; build sign 98 1; unequip BH_WardenRegalia", "Built sign");
        }

        // R9: an admin's tombstone opens for her and admins only; others read the seal.
        [Fact]
        public void AdminsTombstoneIsSealed()
        {
            Place(-100, 0);
            Say(Ann, "give Coins 7; die", "Ann spawned at");
            Until(Bob, "interact Player_tombstone", "Sealed by the Realm Warden.", @"Sealed|You used|no Player_tombstone|out of reach");
            Say(Ann, "move -100 0; interact Player_tombstone; inv", "In Tombstone: .*Coins x7");
            Say(Ann, "close; warden; give Hammer", "You pick up 1 Hammer");
        }

        // R10: only the admin builds or removes the notice; reading shows the verdict; no writing, no damage.
        [Fact]
        public void InspectionNoticeIsTheWardens()
        {
            Place(0, 100);
            Say(Ann, "build BH_InspectionNoticePiece 1 102", "Built BH_InspectionNoticePiece");
            Say(Bob, "build BH_InspectionNoticePiece -1 102", "Missing requirements");
            Until(Bob, "interact BH_InspectionNoticePiece", "You used", @"You used|no BH_Insp|out of reach");
            Say(Bob, "text GUILTY OF NOTHING", "No text box is open.");
            Say(Bob, "useon BH_InspectionNoticePiece Wood; hit BH_InspectionNoticePiece 500; hover BH_InspectionNoticePiece", "health 10000000/10000000");
            Say(Bob, "remove BH_InspectionNoticePiece", "You cannot remove");
            Bob.Send("interact BH_InspectionNoticePiece");
            Bob.WaitFor(@"^\[Rune\] NOTICE OF INSPECTION");
            Bob.WaitFor("Verdict: GUILTY.");
            Say(Ann, "remove BH_InspectionNoticePiece", "Removed BH_InspectionNoticePiece.");
        }

        // R11: the board counts game days (skiptime on the server's console); the admin resets and sets it; Bob can do neither, nor harm it.
        [Fact]
        public void OfficeBoardCountsDays()
        {
            Place(0, -100);
            Say(Ann, "build BH_WardensOfficeBoard 1 -98", "Built BH_WardensOfficeBoard");
            Say(Bob, "build BH_WardensOfficeBoard -1 -98", "Missing requirements");
            Until(Bob, "hover BH_WardensOfficeBoard", "incident: <b>000", @"incident|no BH_Ward|out of reach");
            Say(G.Server, "skiptime 2400", @"^Skipping 2400 seconds: day \d+");
            Until(Bob, "hover BH_WardensOfficeBoard", "incident: <b>002", "incident");
            Say(Bob, "interact BH_WardensOfficeBoard; hit BH_WardensOfficeBoard 500; hover BH_WardensOfficeBoard", "Nothing happens");
            Bob.WaitFor("health 10000000/10000000");
            Say(Bob, "remove BH_WardensOfficeBoard", "You cannot remove");
            Say(Ann, "interact BH_WardensOfficeBoard", "Days since last incident: 000");
            Until(Bob, "hover BH_WardensOfficeBoard", "incident: <b>000", "incident");
            Say(Ann, "interact BH_WardensOfficeBoard alt; text 5; hover BH_WardensOfficeBoard", "incident: <b>005");
            // The count stays within three digits: the box takes three characters, a day before the board reads 000.
            Say(Ann, "interact BH_WardensOfficeBoard alt; text 1234; hover BH_WardensOfficeBoard", "incident: <b>123");
            Say(Ann, "interact BH_WardensOfficeBoard alt; text -5; hover BH_WardensOfficeBoard", "incident: <b>000");
            Say(Ann, "remove BH_WardensOfficeBoard", "Removed BH_WardensOfficeBoard.");
        }
    }
}
