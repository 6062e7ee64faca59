using System;
using System.IO;

namespace Altarex.Valheim.LivingCompanion.Tests.Start
{
    // Runs the host's lines through the start (Example.Program.Main), as tests/Start does, and returns
    // what it printed. A job's test is one session: the world is fresh each time.
    public static class Host
    {
        // Spawn the companion, come close and open its window.
        public const string Open = "lc_spawn\nframes 60\nlook\nkey E\nframes 2\n";

        // A typed phrase, sent, answered and the screen printed.
        public static string Say(string phrase) => "type " + phrase + "\nkey Return\nframes 10\nscreen\n";

        // A setting written before the session, as a player edits the .cfg ("[Section] Key = Value" lines).
        public static void Config(string text)
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", "altarex.valheim.livingcompanion.cfg"), text);
        }

        public static string Run(params string[] lines)
        {
            var output = new StringWriter();
            TextReader oldIn = System.Console.In; TextWriter oldOut = System.Console.Out;
            System.Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            System.Console.SetOut(output);
            try { Example.Program.Main(Array.Empty<string>()); }
            finally
            {
                System.Console.SetIn(oldIn); System.Console.SetOut(oldOut);
                // The config folder a session writes does not carry into the next one.
                if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            }
            return output.ToString();
        }
    }
}
