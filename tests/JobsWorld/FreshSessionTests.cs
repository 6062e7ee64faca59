using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsWorld
{
    // Two sessions in one process: the second starts from a fresh world, as the first did.
    [Collection("Start")]
    public class FreshSessionTests
    {
        [Fact]
        public void EachSessionStartsFresh()
        {
            string first = Host.Run("lc_spawn", "frames 60", "lc_spawn", "spawn Beech1", "give Bogus 1");
            Assert.Contains("The companion appeared", first);
            Assert.Contains("A second copy was not created", first);
            Assert.Contains("No item Bogus", first);
            string second = Host.Run("lc_spawn", "frames 60", "look", "key E", "frames 2");
            Assert.Contains("The companion appeared", second);
            Assert.DoesNotContain("A second copy was not created", second);
            Assert.Equal(1, second.Split("Registered inactive human companion prefab").Length - 1);
            Assert.DoesNotContain("Exception", first + second);
        }
    }
}
