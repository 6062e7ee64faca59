using Xunit;
using static Altarex.Valheim.LivingCompanion.Tests.Start.Host;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsStations
{
    // Animals fed from the pack, and the cultivator's ground work and crops.
    [Collection("Start")]
    public class AnimalsAndFarmTests
    {
        [Fact]
        public void FeedTheHungryTameHens()
        {
            string text = Run("spawn Hen 2 tame", Open, "give CarrotSeeds 15", Say("take my carrot seeds"), Say("feed the hens"), "key Escape\nframes 1500");
            Assert.Contains("Feeding the animals: hens", text);
            Assert.Contains("The animals are fed: 2.", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void TillPlantAndGrowCarrots()
        {
            const string Wait = "key Escape\nframes 2500\nlook\nkey E\nframes 2";
            string text = Run(Open, Say("terraform status"), "give Cultivator 1", "give CarrotSeeds 5", Say("take my cultivator"), Say("take my carrot seeds"),
                Say("till the plot 4 by 4"), Wait, Say("terraform status"), Say("tend the garden here"), Say("plant 3 carrot seeds"), Wait,
                Say("garden status"), "key Escape\nframes 6000\nlook\nkey E\nframes 2", Say("garden status"));
            Assert.Contains("I have no ground work now", text);
            Assert.Contains("Last job: tilled the plot", text);
            Assert.Contains("planted 3 of 3", text);
            Assert.Contains("Carrot seeds: 0 growing, 3 ripe", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
