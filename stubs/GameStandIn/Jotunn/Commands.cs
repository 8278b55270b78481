// Stand-in for Jotunn (Jotunn.Entities.ConsoleCommand, Jotunn.Managers.CommandManager): console commands
// that the game console dispatches typed lines to.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        public virtual void Run(string[] args) { }

        public virtual void Run(string[] args, Terminal context) => Run(args);

        /// <summary>Completions for the first argument.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        /// <summary>Adds the command unless one of that name is already there.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (Find(cmd.Name) == null) commands.Add(cmd);
        }

        private ConsoleCommand Find(string name) =>
            commands.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Runs a typed line (`name arg1 arg2 ...`) if it names a command; false if none has that name.</summary>
        public bool TryRun(string line, Terminal context)
        {
            string[] words = (line ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            ConsoleCommand cmd = words.Length == 0 ? null : Find(words[0]);
            if (cmd == null) return false;
            cmd.Run(words.Skip(1).ToArray(), context);
            return true;
        }
    }
}
