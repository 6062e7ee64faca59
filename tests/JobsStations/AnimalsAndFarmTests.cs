/*
 * Runs animal, farming and fishing jobs through the host's lines; the static import lets Run,
 * Open, Say and Config be called unqualified. Each test places objects with spawn and give, opens
 * the window and gives orders. It then closes the window for a long frame wait, reopens it with
 * look and E, asks for status and checks the replies and the absence of exceptions.
 */
using Xunit;
using static Altarex.Valheim.LivingCompanion.Tests.Start.Host;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsStations
{
    // Animals fed and tamed, the cultivator's and hoe's ground work, crops, and fishing by the sea.
    public class AnimalsAndFarmTests
    {
        [Fact]
        public void FeedTheHungryTameHens()
        {
            // Two tame hens are spawned, and the 15 carrot seeds the companion takes serve as
            // their feed.
            string text = Run("spawn Hen 2 tame", Open, "give CarrotSeeds 15", Say("take my carrot seeds"), Say("feed the hens"), "key Escape\nframes 1500");
            Assert.Contains("Feeding the animals: hens", text);
            Assert.Contains("The animals are fed: 2.", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void TillPlantAndGrowCarrots()
        {
            // Same script as the class-level Wait; the local constant hides it inside this method.
            const string Wait = "key Escape\nframes 2500\nlook\nkey E\nframes 2";
            // Terraform status is asked before any job to get "no ground work". After tilling and
            // planting 3 seeds, the extra 6000-frame wait lets them ripen, so the last status
            // shows 0 growing and 3 ripe.
            string text = Run(Open, Say("terraform status"), "give Cultivator 1", "give CarrotSeeds 5", Say("take my cultivator"), Say("take my carrot seeds"),
                Say("till the plot 4 by 4"), Wait, Say("terraform status"), Say("tend the garden here"), Say("plant 3 carrot seeds"), Wait,
                Say("garden status"), "key Escape\nframes 6000\nlook\nkey E\nframes 2", Say("garden status"));
            Assert.Contains("I have no ground work now", text);
            Assert.Contains("Last job: tilled the plot", text);
            Assert.Contains("planted 3 of 3", text);
            Assert.Contains("Carrot seeds: 0 growing, 3 ripe", text);
            Assert.DoesNotContain("Exception", text);
        }

        /// <summary>
        /// Shared by the harvest, levelling and path tests below.
        /// </summary>
        const string Wait = "key Escape\nframes 2500\nlook\nkey E\nframes 2";

        [Fact]
        public void TameABoarInAPen()
        {
            // A fence on every side of the boar: rows ahead of the player, turned by looking at a pole.
            const string Pen = "tp 0 -9\nspawn wood_fence 8\ntp 0 -19\nspawn wood_fence 8\ntp -7 -14\nspawn wood_pole\ntp 7 -14\nspawn wood_pole\n"
                + "tp -20 -10\nlook wood_pole\nspawn wood_fence 8\ntp 20 -10\nlook wood_pole\nspawn wood_fence 8\ntp 3 -10\nspawn Boar\ntp 0 0";
            // The player steps away; taming takes the game's 30 minutes (90000 frames), then the player asks.
            string text = Run(Pen, Open, Say("take my raspberries"), Say("tame 1 boar"), "key Escape\ntp 0 20\nframes 95000\nlook\nkey E\nframes 2", Say("how many boars do we have"));
            // The 95000-frame wait leaves 5000 frames beyond the taming time, so the count is
            // asked after taming has ended.
            Assert.Contains("Taming: boar, food: Raspberries", text);
            Assert.Contains("boars: tame 1", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void CountAnimals()
        {
            // A freshly spawned boar is wild, so the count of tame boars is 0.
            string text = Run("spawn Boar", Open, Say("how many boars do we have"));
            Assert.Contains("boars: tame 0", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void HarvestTheCrops()
        {
            // Picking other people's crops is allowed before the harvest order, and the report
            // must count the 3 carrots really landing in the pack.
            string text = Run("spawn Pickable_Carrot 3", Open, Say("tend the garden here"), Say("you may pick my crops in the garden"), Say("harvest the crops"), Wait, Say("garden status"));
            Assert.Contains("Last order: picked 3 crops, 3 units really landed in my pack", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void LevelTheGround()
        {
            string text = Run(Open, "give Hoe 1", Say("take my hoe"), Say("level the ground"), Wait, Say("terraform status"));
            // At the start spot there is nothing to level, so the job ends without work.
            Assert.Contains("Last job: levelled nothing: nothing to do: the ground is already fine", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void LayAPath()
        {
            string text = Run(Open, "give Hoe 1", Say("take my hoe"), Say("lay a path to me"), Wait, Say("terraform status"));
            Assert.Contains("Last job: laid the path", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void CatchThreeFish()
        {
            // Fishing runs only when its config section enables it, and the config must be written
            // before Run.
            Config("[Fishing]\nEnabled = true\n");
            // The player starts at x -28, by the sea. The 3000-frame wait covers three catches,
            // and the status lists the catch as "[Perch]".
            string text = Run("tp -28 0", Open, "give FishingRod 1", Say("take my fishing rod"), "give FishingBait 10", Say("take my fishing bait"),
                Say("catch 3 fish"), "key Escape\nframes 3000\nlook\nkey E\nframes 2", Say("fishing status"));
            Assert.Contains("Going fishing: up to 3 fish", text);
            Assert.Contains("caught 3 of 3", text);
            Assert.Contains("[Perch]", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void StopFishing()
        {
            Config("[Fishing]\nEnabled = true\n");
            // Fishing is stopped right after it starts, with no wait in between, so 0 fish are
            // caught.
            string text = Run(Open, "give FishingRod 1", "give FishingBait 10", Say("take my fishing rod"), Say("take my fishing bait"), Say("go fishing"), Say("stop fishing"));
            Assert.Contains("Giving up fishing: caught 0.", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
