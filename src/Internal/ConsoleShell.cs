/*
 * Three console actors work together here: ConsoleCommandReader reads lines from the keyboard and
 * passes them to a command processor, ConsoleWriter turns local text into a broadcast and prints
 * broadcasts it receives, and ConsoleWhoAmICommand prints the current node name. The reader drives
 * itself with ReadKeyboardCommand messages sent to Self, starting from PreStart.
 */
using Akka.Actor;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities.Loggers;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace NationalInstruments.Skyline.AkkaUtilities.Internal
{
    [ConsoleCommand(Name = "whoami", ShortDescription = "What node am I currently on?", HasPrintUsage = false)]
    internal class ConsoleWhoAmICommand : SkylineReceiveActor
    {
        #region Constuctors
        public ConsoleWhoAmICommand() : base(ModuleName)
        {
            // The CommandArgs content is ignored, so any arguments give the same output.
            Receive<ConsoleShell.CommandArgs>(m => PrintCurrentNode());
        }

        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new ConsoleWhoAmICommand()));
        }
        #endregion

        #region Helpers
        private void PrintCurrentNode()
        {
            MessageBus.Console.WriteLine("Current node: {0}", SkylineUtilities.ManagedServiceBase.NodeName);
            // Replies to the sender so the caller knows the command has finished.
            Sender.Tell(new ConsoleShell.CommandComplete());
        }
        #endregion

        #region Fields
        private static readonly string ModuleName = nameof(ConsoleWhoAmICommand);
        #endregion
    }

    internal class ConsoleWriter : SkylineReceiveActor
    {
        #region Constructors
        public ConsoleWriter() : base(ModuleName)
        {
            Receive<string>(m => Handle(m));
            // Broadcasts received under this message name are converted to the typed message and
            // written to the console.
            ReceiveSkylineInstanceMessage<SvcMgrConsoleWriteLineBroadcast>(nameof(SvcMgrConsoleWriteLineBroadcast), m => Handle(m.ToSvcMgrConsoleWriteLineBroadcast()));
        }

        private static void Handle(SvcMgrConsoleWriteLineBroadcast message)
        {
            MessageBus.Console.WriteLine(message.ConsoleWrite);
        }

        private void Handle(string message)
        {
            // Text is not printed here; it is published as a broadcast and reaches the console
            // only through the broadcast handler of a receiving ConsoleWriter.
            PublishBroadcast(new SvcMgrConsoleWriteLineBroadcast(message));
        }

        #endregion

        #region Fields
        public static readonly string ModuleName = nameof(ConsoleWriter);
        #endregion
    }

    internal class ConsoleCommandReader : SkylineReceiveActor
    {
        #region Message
        internal class ReadKeyboardCommand { };
        #endregion

        #region Constructors

        public ConsoleCommandReader(IActorRef commandProcessor) : base(ModuleName)
        {
            _commandProcessor = commandProcessor;

            Receive<ReadKeyboardCommand>(m => ReadNextCommand());
            // Forward keeps the original sender, so the processor replies to it rather than to
            // this reader.
            Receive<ConsoleShell.CommandInfo>(m => _commandProcessor.Forward(m));
        }

        protected override void PreStart()
        {
            // Queues the first read, which starts the read loop.
            Self.Tell(new ReadKeyboardCommand());
        }

        #endregion

        #region Helpers
        private void ReadNextCommand()
        {
            // Nothing is read here and no further read is queued, so the loop stops in
            // non-interactive processes.
            if (!Environment.UserInteractive)
            {
                TraceLogger.Error("Attempt to read from the console in a service.");
                return;
            }

            Console.Write(">> ");
            // ReadLine blocks this actor until a line or the end of input arrives.
            string command = Console.ReadLine();
            if (command == null)
            {
                // The input has ended, so there is nothing more to read and no further
                // ReadKeyboardCommand is queued.
                return;
            }

            if (String.IsNullOrWhiteSpace(command))
            {
                // Command line is empty, so we just enqueue a new ReadKeyboardCommand.
                Self.Tell(new ReadKeyboardCommand());
            }
            else
            {
                // Surrounding whitespace is trimmed, so "  whoami " becomes "whoami". This method
                // queues no further read after a non-empty command.
                _commandProcessor.Tell(new ConsoleShell.ProcessConsoleCommand(command.Trim()));
            }
        }
        #endregion

        #region Fields
        private readonly IActorRef _commandProcessor;
        public static readonly string ModuleName = nameof(ConsoleCommandReader);
        #endregion
    }
}
