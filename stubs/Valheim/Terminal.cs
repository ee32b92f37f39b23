// Stand-in for the game's Terminal (the base of the chat and the console): its lines, its commands by name and
// the cheat switch. InitTerminal builds the command table once; TryRunCommand runs a typed line.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour { }

public partial class Terminal
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_terminalInitialized;

    public bool m_cheat;
    public readonly List<string> m_chatBuffer = new List<string>();

    public bool IsCheatsEnabled() => m_cheat;

    /// <summary>Builds the game's own command table once (the stand-in has none of the game's commands).</summary>
    public static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
    }

    /// <summary>A line said by a user: kept with its speaker.</summary>
    public void AddString(Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        AddString((type == Talker.Type.Shout ? "[shout] " : type == Talker.Type.Whisper ? "[whisper] " : "") + text);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }

    protected virtual void UpdateChat() { }

    /// <summary>Runs a typed line: its first word names a command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        InitTerminal();
        string[] args = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        }
        else if (!silentFail)
        {
            AddString("Unknown command: " + args[0]);
        }
    }
}
