using System;
using Jotunn.Entities;
using UnityEngine;

namespace WhisperOfTheWorld.Core.Commands
{
    /// <summary>
    /// Base for console commands: runs the command and writes each line of
    /// its result to the console it was called from.
    /// </summary>
    internal abstract class WowCommand : ConsoleCommand
    {
        /// <summary>
        /// The returned text is split on '\n', so it must not be null. An empty string prints one
        /// empty line.
        /// </summary>
        protected abstract string Execute(WhisperPlugin plugin, string[] args);

        public override void Run(string[] args)
        {
            // The parameterless Run writes to the game console.
            this.Run(args, Console.instance);
        }

        public override void Run(string[] args, Terminal context)
        {
            WhisperPlugin plugin = WhisperPlugin.Instance;
            // Until the plugin instance exists, the command does nothing and prints nothing.
            if (plugin == null)
            {
                return;
            }

            string result = this.Execute(plugin, args);
            string[] lines = result.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // With no context, Execute still runs, but its output is dropped.
                context?.AddString(lines[i]);
            }
        }
    }
}
