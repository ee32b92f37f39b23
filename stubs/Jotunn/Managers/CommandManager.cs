// Stand-in for Jotunn's Jotunn.Managers.CommandManager: console commands added by mods, run by name.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ??= new CommandManager();

        public IReadOnlyList<ConsoleCommand> CustomCommands => _commands;

        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (command == null || _commands.Any(c => c.Name == command.Name)) return;
            _commands.Add(command);
            new Terminal.ConsoleCommand(command.Name, command.Help, args => command.Run(args.Args.Skip(1).ToArray()));
        }

        /// <summary>Runs a typed line when its first word names a custom command; false otherwise.</summary>
        public bool TryRun(string line)
        {
            string[] words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ConsoleCommand command = words.Length == 0 ? null : _commands.FirstOrDefault(c => string.Equals(c.Name, words[0], StringComparison.OrdinalIgnoreCase));
            if (command == null) return false;
            command.Run(words.Skip(1).ToArray());
            return true;
        }
    }
}
