using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Altarex.Valheim.LivingCompanion.Tests.Start
{
    // Runs the host's lines as a user runs the start: each session is a process of its own of the built host
    // (Example.dll, copied beside the tests), in the calling test's own working folder; returns what it printed.
    public static class Host
    {
        // Spawn the companion, come close and open its window.
        public const string Open = "lc_spawn\nframes 60\nlook\nkey E\nframes 2\n";

        // A typed phrase, sent, answered and the screen printed.
        public static string Say(string phrase) => "type " + phrase + "\nkey Return\nframes 10\nscreen\n";

        // A test runs on one thread, so a folder per thread is the test's own: its sessions share it, no other test's do.
        [ThreadStatic] static string folder;
        [ThreadStatic] static bool keep;
        static int folders;
        static string Folder => folder ??= Path.Combine("sessions", Interlocked.Increment(ref folders).ToString());
        public static string ConfigFolder => Path.Combine(Folder, "BepInEx", "config");

        // The next session starts with the config folder as it is now (files a test wrote, or what
        // the last session left); otherwise each session starts with none.
        public static void Keep() => keep = true;

        // A setting written before the session, as a player edits the .cfg ("[Section] Key = Value" lines).
        public static void Config(string text)
        {
            if (!keep && Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(ConfigFolder);
            File.AppendAllText(Path.Combine(ConfigFolder, "altarex.valheim.livingcompanion.cfg"), text);
            keep = true;
        }

        public static string Run(params string[] lines) => Run((object[])lines);

        // Lines, and actions the test takes between them (editing a file the plug-in reads, say).
        public static string Run(params object[] lines)
        {
            if (!keep && Directory.Exists(Folder)) Directory.Delete(Folder, true);
            keep = false;
            Directory.CreateDirectory(Folder);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetFullPath(Folder), RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            var output = new StringBuilder();
            var echoed = new ManualResetEventSlim();
            string mark = null; int marks = 0;
            using var host = Process.Start(start);
            host.OutputDataReceived += (_, e) => { if (e.Data == null) return; lock (output) output.AppendLine(e.Data); if (e.Data == mark) echoed.Set(); };
            host.BeginOutputReadLine();
            foreach (object item in lines)
                if (item is Action action)
                {
                    // The host echoes each line as it reads it, so once a harmless line is echoed, every line before it is carried out.
                    echoed.Reset();
                    mark = "> frames 0 " + ++marks;
                    host.StandardInput.WriteLine(mark.Substring(2));
                    host.StandardInput.Flush();
                    while (!echoed.Wait(100) && !host.HasExited) { }
                    action();
                }
                else host.StandardInput.WriteLine((string)item);
            host.StandardInput.Close();
            host.WaitForExit();
            lock (output) return output.ToString();
        }
    }
}
