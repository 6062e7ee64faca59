using Xunit;

// Test classes run side by side, each session a host process of its own; four at a time leave the
// sessions' real-time budgets (a plan's 40 ms) room on a machine of eight cores.
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace Altarex.Valheim.LivingCompanion.Tests.Start
{
    // A crafting plan has 40 ms of real time; a session's first plan also compiles the planner, so the
    // sessions that plan run alone, after the others.
    [CollectionDefinition("Planning", DisableParallelization = true)]
    public class PlanningSessions { }

    public class StartTests
    {
        // The host's start as the README runs it: the loader starts the plug-in, the companion is
        // spawned, the conversation window opens on E and answers one typed order.
        [Fact]
        public void SpawnOpenTheWindowAndOrderFollow()
        {
            string text = Host.Run("lc_spawn\nframes 60\nlook\nkey E\nframes 2\nscreen\ntype follow me\nkey Return\nframes 30\nscreen\n");
            Assert.Contains("Living Companion 0.3.4:", text);
            Assert.Contains("The companion appeared", text);
            Assert.Contains("[Follow]", text);
            Assert.Contains("[Say →]", text);
            Assert.Contains("The command is accepted", text);
            Assert.DoesNotContain("Exception", text);
            Assert.DoesNotContain("[Warning", text);
        }
    }
}
