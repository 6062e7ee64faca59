// Stand-in for the game: Terminal, the console command registry: a typed line runs its command, AddString prints.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;
    protected readonly List<string> m_chatBuffer = new List<string>();

    public static void InitTerminal() => m_terminalInitialized = true;

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        // Runs any registered command and ignores skipAllowedCheck and the cheat, network and
        // server-only flags that the game checks first.
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        // Writes to the process console, while the game shows the line in its on-screen log.
        System.Console.WriteLine(text);
    }
}
