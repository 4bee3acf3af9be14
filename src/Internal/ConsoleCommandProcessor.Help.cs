/*
 * Writes the help listing: a header line, then one line per registered command, sorted by command
 * name.
 */
using System.Linq;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.AkkaUtilities.Internal
{
    internal partial class ConsoleCommandProcessor
    {
        /// <summary>
        /// Prints every registered command with its short description.
        /// </summary>
        private void ShowAvailableCommands()
        {
            Console.WriteLine("Available commands:");
            foreach (var command in _commands.Values.OrderBy(c => c.Command))
            {
                // The name is padded to ten columns, so "exit" gets six spaces, plus the separator
                // space, before its help text.
                Console.WriteLine("  {0,-10} {1}", command.Command, command.HelpText);
            }
        }
    }
}
