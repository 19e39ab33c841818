using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Bellero.Tests
{
    public class DyeTests
    {
        // A player's local world with a workbench (and a forge) built beside the spawn.
        private static Proc Game(bool forge = true)
        {
            var p = new Proc(Proc.NewDir("Ann"), "client", "Ann", "--world", "Dye");
            p.WaitFor("Ann spawned");
            Say(p, "give Hammer; give Wood 10; build piece_workbench 3 0", "Built piece_workbench");
            if (forge) Say(p, "give Wood 10; give Stone 4; give Coal 4; build forge -3 0", "Built forge");
            return p;
        }

        private static void Say(Proc p, string lines, string last)
        {
            foreach (string line in lines.Split(';')) p.Send(line.Trim());
            p.WaitFor(last);
        }

        private static float Brightness(string line) => float.Parse(Regex.Match(line, @"brightness ([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        // B3: a Blackened twin for each armor piece; crafted at the forge from the piece and one Black Dye, darker
        // in the inventory and on the body; undye turns it back.
        [Fact]
        public void BlackDyeAndUndye()
        {
            using var ann = Game();
            string report = File.ReadAllText(Path.Combine(ann.Dir, "BepInEx", "config", "Bellero", "blackdye.txt"));
            foreach (string piece in new[] { "ArmorCarapaceChest\tChest", "ArmorCarapaceLegs\tLegs", "HelmetCarapace\tHelmet", "CapeDeerHide\tShoulder" })
                Assert.Contains(piece, report);
            Say(ann, "give Carapace 14; give Iron 2; give LeatherScraps 4; craft ArmorCarapaceChest; inv", "Crafted ArmorCarapaceChest");
            float plain = Brightness(ann.WaitFor("ArmorCarapaceChest \"Carapace breastplate\" x1: .*icon icon_ArmorCarapaceChest, quality 1, durability 1000/1000, by Ann"));
            Say(ann, "give DyeBlack_TW; craft BH_Black_ArmorCarapaceChest; equip BH_Black_ArmorCarapaceChest; inv", "Crafted BH_Black_ArmorCarapaceChest");
            float dark = Brightness(ann.WaitFor("BH_Black_ArmorCarapaceChest \"Blackened Carapace breastplate\" x1 \\(equipped\\): Chest, .*icon icon_ArmorCarapaceChest_black, quality 1, durability 1000/1000, by Ann"));
            Assert.InRange(dark, 0.1f, plain / 2f);
            ann.WaitFor(" 2 items");   // the hammer and the twin: the plain piece and the dye are spent
            ann.Send("look");
            float worn = Brightness(ann.WaitFor("chest BH_Black_ArmorCarapaceChest, legs none; body paint: chest ArmorCarapaceChest_armor_ChestTex_black"));
            Say(ann, "undye", "Undyed 1 piece.");
            ann.Send("look");
            float back = Brightness(ann.WaitFor("chest ArmorCarapaceChest, legs none; body paint: chest ArmorCarapaceChest_armor_ChestTex "));
            Assert.InRange(worn, 0.05f, back / 2f);
            ann.Send("inv");
            ann.WaitFor("ArmorCarapaceChest \"Carapace breastplate\" x1 \\(equipped\\): .*, quality 1, durability 1000/1000, by Ann");
        }

        // Twins only of armor; each dyed at its piece's station (the workbench for a piece with no recipe) for the piece and
        // one dye, nothing else; a twin's upgrade costs what the original's does.
        [Fact]
        public void TwinsOfArmorDyeAtTheirStationForThePieceAndOneDye()
        {
            using var ann = Game(forge: false);
            string[] report = File.ReadAllLines(Path.Combine(ann.Dir, "BepInEx", "config", "Bellero", "blackdye.txt"));
            Assert.All(report, l => Assert.Matches("^scene\t[^\t]+\t(Helmet|Chest|Legs|Shoulder)\t", l));
            Assert.Contains(report, l => l.Contains("\tHelmetDverger\t"));
            Say(ann, "devcommands; spawn ArmorCarapaceChest; give DyeBlack_TW 3; craft BH_Black_ArmorCarapaceChest", "BH_Black_ArmorCarapaceChest needs a Forge nearby.");
            Say(ann, "craft BH_Black_Club", "No recipe for BH_Black_Club.");
            Say(ann, "give DeerHide 9; give BoneFragments 2; craft CapeDeerHide; craft BH_Black_CapeDeerHide", "Crafted BH_Black_CapeDeerHide.");
            Say(ann, "spawn HelmetDverger; craft BH_Black_HelmetDverger", "Crafted BH_Black_HelmetDverger.");
            Say(ann, "craft BH_Black_HelmetDverger", "You need the piece and 1 Black Dye.");
            Say(ann, "craft BH_Black_CapeDeerHide upgrade", "needs 0 CapeDeerHide, 0 DyeBlack_TW, 2 DeerHide, 1 BoneFragments.");
            Say(ann, "give BoneFragments 1; craft BH_Black_CapeDeerHide upgrade", "Upgraded BH_Black_CapeDeerHide to quality 2.");
            Say(ann, "give Wood 10; give Stone 4; give Coal 4; build forge -3 0; craft BH_Black_ArmorCarapaceChest; inv", "Crafted BH_Black_ArmorCarapaceChest.");
            ann.WaitFor("DeerHide \"Deer hide\" x3:");   // 9, less 4 for the cape and 2 for its upgrade
            ann.WaitFor(" 5 items.");                    // the hammer, the hide and three twins: no piece or dye left
        }

        // The spare piece is dyed before the worn one, the better of two spares first; quality, maker and being worn carry
        // over both ways; a full pack still dyes.
        [Fact]
        public void SparePieceIsDyedFirstAndKeepsWhatItWas()
        {
            using var ann = Game();
            Say(ann, "devcommands; spawn ArmorCarapaceChest 1 3; give Carapace 14; give Iron 2; give LeatherScraps 4; craft ArmorCarapaceChest", "Crafted ArmorCarapaceChest.");
            Say(ann, "equip ArmorCarapaceChest; give DyeBlack_TW 2; craft BH_Black_ArmorCarapaceChest; inv", "Crafted BH_Black_ArmorCarapaceChest.");
            ann.WaitFor("ArmorCarapaceChest \"Carapace breastplate\" x1 \\(equipped\\): .*quality 3,");
            ann.WaitFor("BH_Black_ArmorCarapaceChest \"Blackened Carapace breastplate\" x1: .*quality 1, durability 1000/1000, by Ann,");
            Say(ann, "craft BH_Black_ArmorCarapaceChest; inv", "Crafted BH_Black_ArmorCarapaceChest.");
            ann.WaitFor("BH_Black_ArmorCarapaceChest \"Blackened Carapace breastplate\" x1 \\(equipped\\): .*quality 3,");
            Say(ann, "spawn ArmorCarapaceLegs 1 2; spawn ArmorCarapaceLegs 1 4; give DyeBlack_TW 2; craft BH_Black_ArmorCarapaceLegs; inv", "Crafted BH_Black_ArmorCarapaceLegs.");
            ann.WaitFor("ArmorCarapaceLegs \"Carapace greaves\" x1: .*quality 2,");
            ann.WaitFor("BH_Black_ArmorCarapaceLegs \"Blackened Carapace greaves\" x1: .*quality 4,");
            for (int i = 0; i < 27; i++) ann.Send("give Stone 50");
            Say(ann, "inv", " 32 items.");
            Say(ann, "craft BH_Black_ArmorCarapaceLegs; undye; inv", "Undyed 4 pieces.");
            ann.WaitFor("ArmorCarapaceChest \"Carapace breastplate\" x1 \\(equipped\\): .*quality 3,");
            ann.WaitFor(" 31 items.");
        }

        // undye takes the twins whose name holds the words (any case), or all; the dye does not come back.
        [Fact]
        public void UndyeTakesTheTwinsItsWordsName()
        {
            using var ann = Game();
            Say(ann, "undye", "You have no Blackened armor.");
            Say(ann, "devcommands; spawn ArmorCarapaceChest; spawn ArmorCarapaceLegs; spawn CapeDeerHide; give DyeBlack_TW 3", "DyeBlack_TW");
            Say(ann, "craft BH_Black_ArmorCarapaceChest; craft BH_Black_ArmorCarapaceLegs; craft BH_Black_CapeDeerHide", "Crafted BH_Black_CapeDeerHide.");
            Say(ann, "undye nothing", "No Blackened armor matching \"nothing\".");
            Say(ann, "undye GREAVES", "Undyed 1 piece.");
            Say(ann, "undye deer hide; inv", "Undyed 1 piece.");
            ann.WaitFor("BH_Black_ArmorCarapaceChest \"Blackened Carapace breastplate\" x1:");
            ann.WaitFor("ArmorCarapaceLegs \"Carapace greaves\" x1:");
            ann.WaitFor("CapeDeerHide \"Deer hide cape\" x1:");
            ann.WaitFor(" 4 items.");
            Say(ann, "undye", "Undyed 1 piece.");
        }
    }
}
