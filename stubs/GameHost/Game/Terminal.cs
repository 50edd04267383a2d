// Stand-in for the game's in-game console (Terminal): the registered console commands, running a
// typed line, and the lines the console shows.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        /// <summary>The typed words; Args[0] is the command word.</summary>
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool hidden = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    private void Awake() => InitTerminal();

    /// <summary>Registers the game's own console commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the console commands.", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Host: every line the console has shown, oldest first.</summary>
    public IReadOnlyList<string> Lines => m_chatBuffer;

    /// <summary>Runs a typed line; an unknown command word is answered on the console.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
        {
            AddString("Unknown command: " + words[0]);
            return;
        }
        command.RunAction(new ConsoleEventArgs { Args = words, Context = this });
    }
}
