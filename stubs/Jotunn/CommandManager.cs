// Stand-in for the Jötunn library mod: console commands and their registration into the game console.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;

        public static CommandManager Instance => _instance ??= new CommandManager();

        // The game console runs a typed line by the command's lower-case name.
        public void AddConsoleCommand(ConsoleCommand cmd) => global::Console.Commands[cmd.Name.ToLowerInvariant()] = cmd.Run;
    }
}
