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

        public static readonly string ConfigFolder = Path.Combine("BepInEx", "config");
        static bool keep;

        // The next session starts with the config folder as it is now (files a test wrote, or what
        // the last session left); otherwise each session starts with none.
        public static void Keep() => keep = true;

        // A setting written before the session, as a player edits the .cfg ("[Section] Key = Value" lines).
        public static void Config(string text)
        {
            if (!keep && Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Directory.CreateDirectory(ConfigFolder);
            File.AppendAllText(Path.Combine(ConfigFolder, "altarex.valheim.livingcompanion.cfg"), text);
            keep = true;
        }

        public static string Run(params string[] lines) => Run((object[])lines);

        // Lines, and actions the test takes between them (editing a file the plug-in reads, say).
        public static string Run(params object[] lines)
        {
            if (!keep && Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            keep = false;
            var output = new StringWriter();
            TextReader oldIn = System.Console.In; TextWriter oldOut = System.Console.Out;
            System.Console.SetIn(new Lines(lines));
            System.Console.SetOut(output);
            try { Example.Program.Main(Array.Empty<string>()); }
            finally { System.Console.SetIn(oldIn); System.Console.SetOut(oldOut); }
            return output.ToString();
        }

        // Hands the host its lines one at a time; an action runs when the host reaches it.
        sealed class Lines : TextReader
        {
            readonly System.Collections.Generic.Queue<object> items = new System.Collections.Generic.Queue<object>();

            public Lines(object[] lines)
            {
                foreach (object item in lines)
                    if (item is string text) foreach (string line in text.Split('\n')) items.Enqueue(line);
                    else items.Enqueue(item);
            }

            public override string ReadLine()
            {
                while (items.Count > 0)
                {
                    object item = items.Dequeue();
                    if (item is Action action) action();
                    else return (string)item;
                }
                return null;
            }
        }
    }
}
