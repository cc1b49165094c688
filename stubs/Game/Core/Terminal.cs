// Stand-in for the game's console and chat (Terminal, its command table, Console, Chat): the game can't
// be had here. A typed line runs the command registered under its first word, as a player typing it.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    // Every command of the game, by name.
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    // The first word names the command; the whole line goes to it.
    public void TryRunCommand(string text, bool silentFail = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(args);
        }
        else if (!silentFail)
        {
            AddString("Unknown command: " + args.Args[0]);
        }
    }
}

public partial class Console : Terminal
{
    public static Console instance { get; private set; }
    public GameObject m_chatWindow;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance && instance.m_chatWindow && instance.m_chatWindow.activeInHierarchy;

    public void Print(string text) => AddString(text);
}

public partial class Chat : Terminal
{
    public static Chat instance { get; private set; }
    private bool m_focused;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus() => m_focused;
}
