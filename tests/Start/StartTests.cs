using System;
using System.IO;
using Xunit;

// The host's world and the stand-ins' instances are process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Altarex.Valheim.LivingCompanion.Tests.Start
{
    [CollectionDefinition("Start", DisableParallelization = true)]
    public class StartCollection { }

    // The host's frame loop and world are process-wide, so this runs alone.
    [Collection("Start")]
    public class StartTests
    {
        // The host's start as the README runs it: the loader starts the plug-in, the companion is
        // spawned, the conversation window opens on E and answers one typed order.
        [Fact]
        public void SpawnOpenTheWindowAndOrderFollow()
        {
            var output = new StringWriter();
            TextReader oldIn = System.Console.In; TextWriter oldOut = System.Console.Out;
            System.Console.SetIn(new StringReader("lc_spawn\nframes 60\nlook\nkey E\nframes 2\nscreen\ntype follow me\nkey Return\nframes 30\nscreen\n"));
            System.Console.SetOut(output);
            try { Example.Program.Main(Array.Empty<string>()); }
            finally { System.Console.SetIn(oldIn); System.Console.SetOut(oldOut); }
            string text = output.ToString();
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
