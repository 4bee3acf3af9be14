using System;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.AkkaUtilities;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using System.IO;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.AkkaUtilities.Internal
{
    /// <summary>
    /// The alias list is a comma-separated string that the command processor splits.
    /// </summary>
    [ConsoleCommand(Name = "clear", ShortDescription = "Clear the console", HasPrintUsage = false, Aliases = "cls")]
    internal class ConsoleClearCommand : SkylineReceiveActor
    {
        private static readonly string ModuleName = nameof(ConsoleClearCommand);

        public ConsoleClearCommand() : base(ModuleName)
        {
            Receive<ConsoleShell.CommandArgs>(m => Clear());
        }

        /// <summary>
        /// The command processor finds this public static method by reflection under the exact name
        /// Factory.
        /// </summary>
        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new ConsoleClearCommand()));
        }

        private void Clear()
        {
            // We want to keep the console available for shell communication, so only clear if we are running
            // as user interactive. If we are running as a service, then log an error
            if (!Environment.UserInteractive)
            {
                TraceLogger.Error("Attempt to clear the console in a service.");
                Sender.Tell(new ConsoleShell.CommandComplete());
                return;
            }
            try
            {
                System.Console.Clear();
            }
            catch (IOException) 
            {
                // This exception happens when executing console command  in batch mode and the Akka IO is 
                // redirected.  So writing some info messages in exception.
                Console.WriteLine("The 'clear' or 'cls' command is not supported");
                Console.WriteLine("when standard I/O is redirected.  Specifically,");
                Console.WriteLine("many non-standard shells do not support this feature.");
                Console.WriteLine();
            }
            // Replying lets the processor cancel its timeout, stop this actor and resume reading
            // commands.
            Sender.Tell(new ConsoleShell.CommandComplete());
        }
    }
}
