using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities.Internal;

namespace NationalInstruments.Skyline.AkkaUtilities
{
    /// <summary>
    ///     Attribute to mark classes as Console Commands
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
        /// <summary>
        ///     The Command that starts this command
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     A list of aliases separated by commas that can start this command
        /// </summary>
        public string Aliases { get; set; }

        /// <summary>
        ///     A description of the command for the Help screen
        /// </summary>
        public string ShortDescription { get; set; }

        /// <summary>
        ///     Does this implement the PrintUsage message
        /// </summary>
        public bool HasPrintUsage { get; set; }

        /// <summary>
        ///     Constructor
        /// </summary>
        public ConsoleCommandAttribute()
        {
            // Every property starts as an empty string rather than null, so an attribute that sets
            // only Name still gives empty aliases and description.
            Name = string.Empty;
            HasPrintUsage = false;
            Aliases = string.Empty;
            ShortDescription = string.Empty;
        }
    }

    /// <summary>
    ///     Information on all console commands supported by the Console Shell
    /// </summary>
    public class ConsoleShell : SkylineReceiveActor
    {
		/// <summary>
        ///     Factory that creates commands
        /// </summary>
        /// <param name="context">Akka context for creating the new command actor</param>
        public delegate IActorRef ConsoleCommandFactory(IUntypedActorContext context);

        /// <summary>
        ///     Information about a single Command
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class CommandInfo
        {
            /// <summary>
            ///     Factory that instantiates the command and gets the Actor reference
            /// </summary>
            public ConsoleCommandFactory Factory { get; private set; }

            /// <summary>
            ///     The Primary flag used to activate this Console Command
            /// </summary>
            public string Command { get; private set; }

            /// <summary>
            ///     The full list of valid command flags for this console command.
            /// </summary>
            public ImmutableArray<string> Aliases { get; private set; }

            /// <summary>
            ///     A one-line description of the command used by the Help screen
            /// </summary>
            public string HelpText { get; private set; }

            /// <summary>
            ///     Whether this command has a PrintUsage message
            /// </summary>
            public bool HasPrintUsage { get; private set; }

            /// <summary>
            ///     Constructor
            /// </summary>
            /// <param name="factory">Factory that creates tne Console Command Actor</param>
            /// <param name="command">Command that starts this Console Command</param>
            /// <param name="shortHelpText">Help line description</param>
            public CommandInfo(ConsoleCommandFactory factory, string command, string shortHelpText) : this(factory, command, shortHelpText, false)
            {                
            }
			
			/// <summary>
            /// Constructor
            /// </summary>
            /// <param name="factory">Factory that creates tne Console Command Actor</param>
            /// <param name="command">Command that starts this Console Command</param>
            /// <param name="shortHelpText">Help line description</param>
            /// <param name="hasPrintUsage">Whether the command has PrintUsage support</param>
            public CommandInfo(ConsoleCommandFactory factory, string command, string shortHelpText, bool hasPrintUsage)
            {
                Factory = factory;
                Command = command;
                HelpText = shortHelpText;
                HasPrintUsage = hasPrintUsage;
                // Aliases start empty rather than default. A default ImmutableArray would throw
                // when enumerated before SetAliases is called.
                Aliases = ImmutableArray<string>.Empty;
            }

            /// <summary>
            ///     Set the Alias list for this Console Command
            /// </summary>
            /// <param name="aliases">The full list of all command flags for this console command</param>
            public void SetAliases(IEnumerable<string> aliases)
            {
                // A snapshot is taken, so later changes to the source sequence do not affect the
                // command. A null argument throws.
                Aliases = aliases.ToImmutableArray();
            }
        }

        /// <summary>
        ///     Contains the arguments passed into the console command
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class CommandArgs
        {
            /// <summary>
            ///     The arguments supplied on the command line
            /// </summary>
            public ImmutableArray<string> Args { get; private set; }

            /// <summary>
            ///     Constructor
            /// </summary>
            /// <param name="args">All the arguments passed in from the command line</param>
            public CommandArgs(IEnumerable<string> args)
            {
                // A null argument list becomes an empty array, so command actors can always
                // enumerate Args.
                Args = args == null ? ImmutableArray<string>.Empty : args.ToImmutableArray();
            }
		}
		
        /// <summary>
        ///     Marks a Console Command Actor to print its usage when the console is started, or when
        ///     their usage is invalid.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class PrintUsage
        {
        }

        /// <summary>
        ///     Message sent to the shell telling it to start the reader actor that processes commands input in the console.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class StartReader
        {
        }

        /// <summary>
        ///     Message sent to the shell to tell it to start shutting down all the actors.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class Shutdown
        {
        }
		
		// Programmatically execute a console command
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class ProcessConsoleCommand
        {
            /// <summary>
            /// Command to be processed
            /// </summary>
            public string Command { get; private set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="command">Commands to be processed</param>
            public ProcessConsoleCommand(string command)
            {
                // The text is forwarded unchanged to the command processor, which does the
                // parsing.
                Command = command;
            }
        }
		
        /// <summary>
        ///     Messages a list of types to register as console commands.  The console can be reconstructed after it is created.
        /// </summary>
        /// <remarks>
        /// <para>
        ///     These types must be derived from ConsoleCommandActor<> and must possess the
        ///     ConsoleCommand attribute, which gives all the necessary Console Command info.
        /// </para>
        /// </remarks>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class RegisterConsoleCommands
        {
            /// <summary>
            ///     The List of Console Command actors and information.
            /// </summary>
            public List<Type> Types { get; private set; }

            /// <summary>
            ///     Constructor
            /// </summary>
            /// <param name="types">Console command types to register</param>
            public RegisterConsoleCommands(IEnumerable<Type> types) 
            {
                // The types are copied into a new list, so the caller's sequence is enumerated
                // once, here. A null argument throws.
                Types = types.ToList();
            }
        }
		
		// Notification that the processing of the last console command has been completed.
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class CommandComplete
        {
        }

        /// <summary>
        ///     Each Akka.Net Module should have a unique module name.
        ///     The Skyline Process and Module Logging trace identifier should be equal to this name.
        /// </summary>
        public static readonly string ModuleName = "ConsoleShell";
    
		/// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="commands">List of commands to add to the shell</param>
        /// <param name="terminationString">String to output to the user after the console process exits</param>
        /// <remarks>
        /// The commands list may be an empty list.
        ///</remarks>
        public ConsoleShell(RegisterConsoleCommands commands, string terminationString)
			: base(ModuleName)
        {
            // Registrations received after construction go to the command processor, which owns
            // the command table, and Forward keeps the original sender.
            Receive<RegisterConsoleCommands>(m => _commandProcessor.Forward(m));			
			// Any plain string sent to the shell is treated as console output and goes to the
			// writer actor, so a reply to the sender would reach the writer as well.
			Receive<string>(m => _consoleWriter.Forward(m));
            // The shell watches only the command processor. Terminated messages for other actors
            // are ignored in the handler.
            Receive<Terminated>(m => Handle(m));
            Receive<StartReader>(m => HandleStartReader());
            Receive<ProcessConsoleCommand>(m => Handle(m));
            Receive<ConsoleCommandReader.ReadKeyboardCommand>(m => Handle(m));
            // Shutdown is only a request. The shell stops itself later, when the processor's
            // termination shows up in the Terminated handler.
            Receive<Shutdown>(m => _commandProcessor.Tell(new ConsoleCommandProcessor.ShutdownRequested()));

            // Build list of Console Commands
            var commandList = new List<Type>
            {
                typeof(ConsoleQuitCommand),
                typeof(ConsoleClearCommand),
                typeof(ConsoleWhoAmICommand),
                typeof(ConsoleNodesCommand)
            };
            // The built-in commands come first and caller-supplied types follow. How a caller type
            // that reuses a built-in name or alias is resolved depends on the processor. A null
            // commands argument throws here.
            commandList.AddRange(commands.Types);            

            // The termination string is stored before the children are created. It is only read
            // when the processor terminates.
            _terminationString = terminationString;
            // The writer is created before the processor so that a reference to it exists as soon
            // as string messages can arrive.
            _consoleWriter = Context.ActorOf(Props.Create(() => new ConsoleWriter()), ConsoleWriter.ModuleName);
            // The command list is captured by the Props lambda. The processor receives the
            // built-ins plus the caller's types in this order.
            _commandProcessor = Context.ActorOf(Props.Create(() => new ConsoleCommandProcessor(commandList)), ConsoleCommandProcessor.ModuleName);                        
            // Without this watch the shell would never see the processor stop and would stay alive
            // after a quit.
            Context.Watch(_commandProcessor);
        }

        /// <summary>
        ///     Stops the shell when the command processor terminates
        /// </summary>
        private void Handle(Terminated message)
        {
            // Terminated can also arrive for other watched actors. Only the processor's end stops
            // the shell.
            if (!message.ActorRef.Equals(_commandProcessor))
            {
                return;
            }

            // A null termination string means nothing is printed. It is printed here rather than
            // told to the writer, which stops with the shell before it could print.
            if (_terminationString != null)
            {
                MessageBus.Console.WriteLine(_terminationString);
            }

            // Stopping the shell also stops its children, the writer and the reader.
            Context.Stop(Self);
        }

        /// <summary>
        ///     Starts up the console reader which will run in its own thread.
        /// </summary>
        private void HandleStartReader()
        {
            // When the process is not interactive, for example running as a service, no reader is
            // created and keyboard input is never consumed. A second StartReader while interactive
            // would try to create a second child with the same name, which Akka rejects.
            if (Environment.UserInteractive)
            {
                // The reader sends commands straight to the processor rather than through the
                // shell.
                _consoleReader = Context.ActorOf(Props.Create(() => new ConsoleCommandReader(_commandProcessor)), ConsoleCommandReader.ModuleName);
            }
        }
        
		/// <summary>
        ///     Reads input from the keyboard.
        /// </summary>
        private void Handle(ConsoleCommandReader.ReadKeyboardCommand message)
        {
            // The reader is null until StartReader runs in an interactive session. Until then,
            // read requests are dropped.
            if (_consoleReader != null)
            {
                _consoleReader.Forward(message);
            }
			
			// ReadKeyboardCommand arriving at the shell marks the end of the previous command. Any
			// caller of ProcessConsoleCommand is told at that point, only once, and the requester
			// is then cleared.
			if (_lastCommandRequester != null)
			{
				_lastCommandRequester.Tell(new CommandComplete());
				_lastCommandRequester = null;
			}
        }

        /// <summary>
        ///     Forwards a console command to the command processor.
        /// </summary>
        private void Handle(ProcessConsoleCommand message)
        {
            // Only one requester is remembered. A second ProcessConsoleCommand sent before the
            // first finishes replaces it, and the first sender never gets CommandComplete.
            _lastCommandRequester = Sender;
            _commandProcessor.Forward(message);
        }

        private readonly string _terminationString;
        private readonly IActorRef _consoleWriter;
        private readonly IActorRef _commandProcessor;

        private IActorRef _consoleReader;
		/// <summary>
		/// This is null when no programmatic command is pending. Commands typed at the keyboard
		/// leave it null.
		/// </summary>
		private IActorRef _lastCommandRequester;
    }
}
