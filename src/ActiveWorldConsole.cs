namespace Altarex.Valheim.LivingCompanion;

// The ActiveWorld operator console: the far-work status report, and the kill switch that stops
// every kept-loaded trip at once, resumes, or clears a latched fault.
internal static class ActiveWorldConsole
{
    internal static void Register()
    {
        new Terminal.ConsoleCommand("lc_activeworld",
            "lc_activeworld [status|kill|resume|reset] - far work with the area kept loaded: status; kill stops every far trip now "
            + "and keeps them stopped; resume lifts the kill switch; reset also clears a latched fault. Does not edit the config",
            args => Run(args));
    }

    internal static void Run(Terminal.ConsoleEventArgs args)
    {
        // With no argument the command shows status; the argument is matched case-insensitively.
        string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
        switch (action)
        {
            case "status": break;
            case "kill": ActiveWorldKeepAlive.SetKilled(true); break;
            case "resume": ActiveWorldKeepAlive.SetKilled(false); break;
            case "reset": ActiveWorldKeepAlive.Reset(); break;
            default: args.Context.AddString("Usage: lc_activeworld [status|kill|resume|reset]"); return;
        }
        foreach (string line in ActiveWorldKeepAlive.StatusLines()) args.Context.AddString(line);
    }
}
