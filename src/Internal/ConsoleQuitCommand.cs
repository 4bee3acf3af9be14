/*
 * Handles the 'exit' command and its 'quit' alias: whatever arguments arrive, it prints
 * 'Exiting...' and tells its parent, the command processor whose context created it through
 * Factory, to quit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.AkkaUtilities;
using Akka.Actor;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.AkkaUtilities.Internal
{
    [ConsoleCommand(Name = "exit", ShortDescription = "Exit the application", HasPrintUsage = false, Aliases = "quit")]
    internal class ConsoleQuitCommand : SkylineReceiveActor
    {
        private static readonly string ModuleName = nameof(ConsoleQuitCommand);

        public ConsoleQuitCommand() : base(ModuleName)
        {
            Receive<ConsoleShell.CommandArgs>(m => Shutdown());
        }

        /// <summary>
        /// Found by reflection as the public static Factory and called with the processor's
        /// context, which makes this actor its child.
        /// </summary>
        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new ConsoleQuitCommand()));
        }

        private void Shutdown()
        {
            Console.WriteLine("Exiting...");
            // Only QuitCommandIssued is sent: the processor stops itself, and with it this actor,
            // without asking for another keyboard read.
            Context.Parent.Tell(new ConsoleCommandProcessor.QuitCommandIssued());
        }
    }
}
