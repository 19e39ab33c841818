using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Bellero.Tests
{
    /// <summary>A dedicated server with an admin's game (Ann, ShameSeconds 3) and a player's game (Bob), shared by the Warden tests.</summary>
    public sealed class WardenGames : Games
    {
        public WardenGames() : base("[Realm Warden]\nShameSeconds = 3\n", "") { }

        public string Read(string who, string name) => System.IO.File.ReadAllText(Path.Combine(Path.GetDirectoryName(Dir), who, "BepInEx", name));
    }

    public class WardenTests : IClassFixture<WardenGames>
    {
        private readonly WardenGames G;
        private Proc Ann => G.Ann;
        private Proc Bob => G.Bob;

        public WardenTests(WardenGames games) => G = games;

        private static void Say(Proc p, string lines, string last) => Games.Say(p, lines, last);

        // Looks until a line matches (what travels between games takes a moment).
        private static string Seen(Proc p, string pattern)
        {
            for (int i = 0; ; i++)
            {
                p.Send("look");
                string line = p.WaitFor("(" + pattern + ")|^\\[Message:Host\\] \\d+ near\\.");
                if (!line.EndsWith(" near.")) return line;
                Assert.True(i < 20, "never seen: " + pattern);
                Thread.Sleep(300);
            }
        }

        // Nothing matching shows on that game within a moment.
        private static void Quiet(Proc p, string pattern)
        {
            Thread.Sleep(1500);
            p.Send("look");
            Assert.EndsWith(" near.", p.WaitFor("(" + pattern + ")|^\\[Message:Host\\] \\d+ near\\."));
        }

        private void Kit() => Say(Ann, "warden", "^The Realm Warden is on duty.");

        // Bob stands at (x, z); Ann at the origin, facing +z.
        private void Stand(string x, string z)
        {
            Say(Bob, "move " + x + " " + z, "You stand at");
            Say(Ann, "move 0 -1; move 0 0", @"You stand at \(0.00, 0.00, 0.00\)");
            Seen(Ann, $@"  Bob [\d.]+ m at \({N(x)}, 0.00, {N(z)}\)");
        }

        private static string N(string v) => float.Parse(v, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);

        // R1: the admin gets the Regalia and the club; a plain player is refused.
        [Fact]
        public void WardenGivesTheKitToAdminsOnly()
        {
            Kit();
            Say(Ann, "inv", "BH_WardenRegalia \"Realm Warden Regalia\"");
            Ann.WaitFor("BH_WardenClub \"Warden's Billy Club\"");
            Say(Bob, "warden", "^Only admins can be the Realm Warden.");
            Say(Bob, "inv", @"^\[Message:Host\] 0 items.");
        }

        // R2: costume copies with no set, no durability, icons from the assets; a club that does no damage.
        [Fact]
        public void WardenItemsAreHarmless()
        {
            Assert.Contains("Realm Warden items added.", G.Read("Ann", "LogOutput.log"));
            Kit();
            Say(Ann, "inv", "BH_WardenRegalia .*: Chest, damage 0, force 30, durability off, set \"\" 0, icon icon_regalia");
            Ann.WaitFor("BH_WardenClub .*: OneHandedWeapon, damage 0, force 120, durability off, set \"\" 0, icon icon_club");
        }

        // R3: every game shows the Regalia with the helm model and the rune rig (clothes on players' games); taking it off clears them.
        [Fact]
        public void RegaliaShowsOnEveryGame()
        {
            Kit();
            Say(Ann, "equip BH_WardenRegalia", "Equipped BH_WardenRegalia.");
            const string worn = "  Ann .*; helmet none, chest BH_WardenRegalia, legs none;.* shows Bellero_helm, body";
            foreach (Proc p in new[] { Ann, Bob }) Seen(p, worn + ", Bellero_warden_coat, Bellero_warden_pants; lights lit: BelleroWardenRig x2");
            Seen(G.Server, worn + ", BelleroWardenRig x16; lights lit: BelleroWardenRig x2");
            Say(Ann, "unequip BH_WardenRegalia", "Unequipped");
            Seen(Bob, "  Ann .*; helmet none, chest none, legs none;.* shows body; lights lit: none");
        }

        // R4: the siren runs the beacon and WEE WOO on every game until it ends.
        [Fact]
        public void SirenSoundsOnEveryGame()
        {
            Kit();
            Say(Ann, "equip BH_WardenRegalia; siren 3", null);
            Bob.WaitFor("^Ann says: .*WEE WOO");
            G.Server.WaitFor("^Ann says: .*WEE WOO");
            Seen(Bob, "  Ann .*lights lit: BelleroWardenRig x4");
            Seen(Bob, "  Ann .*lights lit: BelleroWardenRig x2");
            Say(Ann, "unequip BH_WardenRegalia", "Unequipped");
        }

        // R5: the club staggers the one in front, marks him OFFENDER on every game and the server files it.
        [Fact]
        public void BillyClubMarksTheOneInFront()
        {
            Kit();
            Stand("0", "1.5");
            Say(Ann, "equip BH_WardenClub; attack", "You swing BH_WardenClub.");
            Bob.WaitFor(@"^\[center\] .*OFFENDER");
            Ann.WaitFor("^Bob says: .*OFFENDER");
            G.Server.WaitFor("^Bob says: .*OFFENDER");
            Seen(Bob, @"  Bob 0.0 m at \(0.00, 0.00, 1.80\)");
            Assert.Contains("marked OFFENDER with the billy club", G.Read("server", "config/Bellero/records.json"));
        }

        // R6: the model commands save the fit and re-place the live helm; no arguments shows the values.
        [Fact]
        public void ModelCommandsRefitTheLiveHelm()
        {
            Kit();
            Say(Ann, "equip BH_WardenRegalia", "Equipped");
            Seen(Ann, "  Ann .*Bellero_helm");
            Say(Ann, "wardenhelm 0 0.1 0 1.2 0 90 0; wardenstretch helm 1 1.5 1; wardenlook 1.2 0.5 1.1", "^wardenlook 1.2 0.5 1.1");
            Say(Ann, "wardendebug", @"Bellero_helm active=True local=\(0.00, 0.10, 0.00\) scale=\(1.20, 1.80, 1.20\)");
            Say(Ann, "wardenhelm", "^wardenhelm 0 0.1 0 1.2 0 90 0");
            string cfg = G.Read("Ann", "config/quanerio.bellero.cfg");
            foreach (string set in new[] { "HelmOffset = 0,0.1,0", "HelmSize = 1.2", "HelmRotation = 0,90,0", "HelmStretch = 1,1.5,1", "ModelBrightness = 1.2", "ModelShine = 0.5", "ModelContrast = 1.1" })
                Assert.Contains(set, cfg);
            Say(Ann, "wardenhelm 0 0 0 1 0 0 0; wardenstretch helm 1 1 1; wardenlook 1 1 1; unequip BH_WardenRegalia", "Unequipped");
        }

        // Who gets the kit: on one's own world the game is its own server and grants it at once, and answers its admin asks.
        [Fact]
        public void WardenOnOwnWorldNeedsNoList()
        {
            using Proc solo = G.Client("Solo", "--world", "Solo");
            Say(solo, "warden", "^The Realm Warden is on duty.");
            Say(solo, "book bob stole", "^Booked bob: stole");
        }

        // R3 on another body model (other bindposes): each wearer's skinned piece is bound to its own body.
        [Fact]
        public void SkinnedPieceFitsEachBody()
        {
            Boot.Load();
            var attach = typeof(Plugin).Assembly.GetType("Bellero.Warden.WardenSkinned").GetMethod("AttachTo");
            foreach (float y in new[] { 1f, 2f })
            {
                var body = new UnityEngine.GameObject("body").AddComponent<UnityEngine.SkinnedMeshRenderer>();
                body.transform.SetParent(new UnityEngine.GameObject("wearer").transform, false);
                body.sharedMesh = new UnityEngine.Mesh { bindposes = new[] { UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(0f, y, 0f), UnityEngine.Quaternion.identity, UnityEngine.Vector3.one) } };
                var piece = (UnityEngine.GameObject)attach.Invoke(null, new object[] { body, "warden_coat" });
                Assert.Equal(body.sharedMesh.bindposes, piece.GetComponent<UnityEngine.SkinnedMeshRenderer>().sharedMesh.bindposes);
            }
        }

        // The club reaches 2.8 m, 70 degrees either side of ahead, and only as the club.
        [Fact]
        public void BillyClubReachesOnlyCloseAndAhead()
        {
            Kit();
            Say(Ann, "equip BH_WardenClub", "Equipped");
            foreach (var (x, z) in new[] { ("0", "3.5"), ("1.5", "0.3"), ("0", "-1.5") })
            {
                Stand(x, z);
                Say(Ann, "attack", "You swing");
                Quiet(Bob, @"\[center\] .*OFFENDER");
            }
            Stand("1.8", "1.5");
            Say(Ann, "unequip BH_WardenClub; attack", "You swing your fists.");
            Quiet(Bob, @"\[center\] .*OFFENDER");
            Say(Ann, "equip BH_WardenClub; attack", "You swing BH_WardenClub.");
            Bob.WaitFor(@"^\[center\] .*OFFENDER");
        }

        // Key Y switches the siren on and off only while the Regalia is worn; a plain player cannot sound it.
        [Fact]
        public void SirenKeyTogglesInTheRegaliaOnly()
        {
            Kit();
            Say(Bob, "siren", "^Only admins can be the Realm Warden.");
            Say(Ann, "key Y", "Pressed Y.");
            Quiet(Bob, "WEE WOO");
            Say(Ann, "equip BH_WardenRegalia; key Y", "Pressed Y.");
            Bob.WaitFor("^Ann says: .*WEE WOO");
            Seen(Bob, "  Ann .*lights lit: BelleroWardenRig x4");
            Say(Ann, "key Y", "Pressed Y.");
            Seen(Bob, "  Ann .*lights lit: BelleroWardenRig x2");
            Say(Ann, "unequip BH_WardenRegalia", "Unequipped");
        }

        // The label lasts the warden's ShameSeconds (3 here), then no more bubbles.
        [Fact]
        public void ShameLabelExpires()
        {
            Kit();
            Stand("0", "1.5");
            Say(Ann, "equip BH_WardenClub; attack", "You swing BH_WardenClub.");
            Ann.WaitFor("^Bob says: .*OFFENDER");
            Thread.Sleep(3500);
            Say(Ann, "look", @"\d+ near\.");
            Quiet(Ann, "^Bob says");
        }

        // Model settings: too few numbers only show, bad numbers keep the old value or place at the origin, unknown parts get the usage.
        [Fact]
        public void ModelSettingsParseSafely()
        {
            Kit();
            Say(Ann, "equip BH_WardenRegalia; wardenhelm 0 0 0 1 0 0 0; wardenstretch helm 1 1 1; wardenlook 1 1 1", "^wardenlook 1 1 1");
            Seen(Ann, "  Ann .*Bellero_helm");
            Say(Ann, "wardenhelm 0.3 0.2", "^wardenhelm 0 0 0 1 0 0 0$");
            Say(Ann, "wardenhelm 0 0.2 0 1,5", "^wardenhelm 0 0.2 0 1 0 0 0$");
            Say(Ann, "wardenhelm a b c", "^wardenhelm a b c 1 0 0 0$");
            Say(Ann, "wardendebug", @"Bellero_helm active=True local=\(0.00, 0.00, 0.00\) scale=\(1.00, 1.00, 1.00\)");
            Say(Ann, "wardenstretch hat 1 2 1", "^Stretch a Warden model: wardenstretch");
            Say(Ann, "wardenlook x 0.4", "^wardenlook 1 0.4 1$");
            Say(Ann, "wardenhelm 0 0 0; wardenlook 1 1 1; unequip BH_WardenRegalia", "Unequipped");
        }
    }
}
