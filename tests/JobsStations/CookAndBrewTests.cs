/*
 * Cooks on a cooking rack spawned by the base's fire pit and brews at a spawned fermenter. Cooking
 * and brewing are each enabled in config before Run. A status or refusal is asked first, then the
 * materials and permission are given, the window is left for a long wait, and the final status is
 * checked.
 */
using Xunit;
using static Altarex.Valheim.LivingCompanion.Tests.Start.Host;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsStations
{
    // Cooking on a rack over the base's fire pit, and brewing at a fermenter.
    public class CookAndBrewTests
    {
        [Fact]
        public void CookTwoMeatOverTheFire()
        {
            Config("[Cooking]\nEnabled = true\n");
            // The player moves to 13.5, 1.5 before the rack is spawned. "allow campaigns" comes
            // before "cook 2 meat", and 6000 frames let both pieces cook and reach the pack.
            string text = Run("tp 13.5 1.5", "spawn piece_cookingstation", Open, Say("cooking status"), "give RawMeat 2", Say("take my boar meat"),
                Say("allow campaigns"), Say("cook 2 meat"), "key Escape\nframes 6000\nlook\nkey E\nframes 2", Say("cooking status"));
            Assert.Contains("No cooking order", text);
            Assert.Contains("Received in the pack: 2/2", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void CookCancel()
        {
            Config("[Cooking]\nEnabled = true\n");
            // Cancelling at once must leave both raw boar meat in the companion's pack.
            string text = Run("tp 13.5 1.5", "spawn piece_cookingstation", Open, "give RawMeat 2", Say("take my boar meat"), Say("allow campaigns"),
                Say("cook 2 meat"), Say("cancel cooking"), "key Escape\nframes 300\nlook\nkey E\nframes 2\nclick Inventory\nframes 2\nscreen");
            Assert.Contains("Cooking cancelled", text);
            Assert.Matches(@"Companion inventory[^\n]*2  \[Boar meat\]", text);
        }

        [Fact]
        public void BrewMeadAtTheFermenter()
        {
            Config("[Brewing]\nEnabled = true\n");
            // The first "brew mead" comes before brewing is allowed and is refused. After
            // permission, one mead base gives 6 MeadHealthMinor in the pack.
            string text = Run("tp -10 -14.5", "spawn fermenter", Open, Say("brew mead"), "give MeadBaseHealthMinor 1", Say("take my mead base"), Say("allow brewing"),
                Say("brew mead"), "key Escape\nframes 5000\nlook\nkey E\nframes 2", Say("brewing status"));
            Assert.Contains("Brewing has no permission", text);
            Assert.Contains("Accepted brewing 6 MeadHealthMinor", text);
            Assert.Contains("Confirmed 6 real MeadHealthMinor received into my pack", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
