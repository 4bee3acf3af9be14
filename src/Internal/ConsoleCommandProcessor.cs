/*
 * Turns each typed command line into a run of one console command actor. A line is split on
 * whitespace. Its first word is looked up by registered name, then by alias, and the matching
 * type's Factory creates a child actor. That child gets the remaining words as CommandArgs while a
 * 60-second CommandTimedOut timer runs. CommandComplete or the timeout stops the child and tells
 * the parent to read the next keyboard line; the running command is tracked by the single
 * _outstandingCommand and _scheduledMessage pair. 'help' is answered in place from the command
 * table, and quit or shutdown messages stop this actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using Console = NationalInstruments.Skyline.MessageBus.Console;

// ReSharper disable RedundantIfElseBlock

namespace NationalInstruments.Skyline.AkkaUtilities.Internal
{
    internal partial class ConsoleCommandProcessor : SkylineReceiveActor
    {
        public static readonly string ModuleName = nameof(ConsoleCommandProcessor);
        /// <summary>
        /// Keyed by each command's attribute Name with the default, case-sensitive string comparer.
        /// Aliases live on the CommandInfo values and are found by scanning every entry.
        /// </summary>
        private readonly Dictionary<string, ConsoleShell.CommandInfo> _commands;

        /// <summary>
        /// The command actor last dispatched, with its info. It is set when a command starts and
        /// read on completion or timeout to stop and name that actor.
        /// </summary>
        private OutstandingCommand _outstandingCommand;

        public ConsoleCommandProcessor(IEnumerable<Type> commands) : base(ModuleName)
        {
            _commands = new Dictionary<string, ConsoleShell.CommandInfo>();
            _outstandingCommand = null;

            Receive<ConsoleShell.ProcessConsoleCommand>(m => Handle(m));
            Receive<ConsoleShell.RegisterConsoleCommands>(m => Handle(m));
            // Stopping this actor also stops any command actor it created, since those were
            // created through its Context and are its children.
            Receive<QuitCommandIssued>(m => Context.Stop(Self));
            Receive<ShutdownRequested>(m => Context.Stop(Self));
            Receive<CommandTimedOut>(m => HandleCommandTimedOut());
            Receive<ConsoleShell.CommandComplete>(m => HandleCommandComplete());

            // Types given at construction go through the same registration as later
            // RegisterConsoleCommands messages.
            RegisterCommands(commands);
        }

        /// <summary>
        /// Cancel handle for the pending CommandTimedOut; null when no timer is armed.
        /// </summary>
        private ICancelable _scheduledMessage;

        private void Handle(ConsoleShell.RegisterConsoleCommands commands)
        {
            RegisterCommands(commands.Types);
        }

        /// <summary>
        /// A type is skipped, with a trace error and a console message, when it lacks the attribute
        /// or a public static Factory method; the remaining types still register.
        /// </summary>
        private void RegisterCommands(IEnumerable<Type> types)
        {
            foreach (Type command in types)
            {
                // Only an attribute declared on the type itself counts, and only one whose type is
                // exactly ConsoleCommandAttribute, not a derived attribute type.
                var attrib = command.GetCustomAttributes(typeof(ConsoleCommandAttribute), false)
                                .SingleOrDefault(a => a.GetType() == typeof(ConsoleCommandAttribute))
                            as ConsoleCommandAttribute;
                if (attrib == null)
                {
                    TraceLogger.Error("Command class '{0}' is missing ConsoleCommand attribute", command);

                    Console.WriteLine("Error: Command '{0}' is missing ConsoleCommand attribute", command);
                    continue;
                }

                MethodInfo factory = command.GetMethod("Factory", BindingFlags.Static | BindingFlags.Public);
                if (factory == null)
                {
                    TraceLogger.Error("Command {0} has no Factory method", attrib.Name);

                    Console.WriteLine("Error: Command '{0}' has no Factory method", attrib.Name);
                    continue;
                }

                // Binds the static Factory (null target) into a ConsoleCommandFactory. Because
                // throwOnBindFailure is false, a Factory whose signature does not fit yields a
                // null delegate instead of an exception.
                var info = new ConsoleShell.CommandInfo((ConsoleShell.ConsoleCommandFactory)Delegate.CreateDelegate(typeof(ConsoleShell.ConsoleCommandFactory), null, factory, false),
                    attrib.Name, attrib.ShortDescription, attrib.HasPrintUsage);

                // With no Aliases text, SetAliases is not called.
                if (!String.IsNullOrEmpty(attrib.Aliases))
                {
                    // Entries are trimmed, so "a, b" yields the aliases "a" and "b".
                    string[] aliases = attrib.Aliases.Split(',').Select(a => a.Trim()).ToArray();
                    info.SetAliases(aliases);
                }

                // A type that reuses a registered name takes it over, and the remaining types
                // still register.
                _commands[attrib.Name] = info;
            }
        }

        /// <summary>
        /// Example: '  help   clear ' trims to 'help   clear' and splits into ['help', 'clear']. An
        /// empty line becomes one empty token, which is looked up like any other name.
        /// </summary>
        private void Handle(ConsoleShell.ProcessConsoleCommand message)
        {
            // The text is trimmed first, so leading whitespace does not produce an empty token.
            var tokenizedCommand = Regex.Split(message.Command.Trim(), @"\s+");

            IActorRef commandActorRef = null;
            ConsoleShell.CommandInfo commandInfo;

            // Handle the 'help' command specially since it requires the processor state
            if (tokenizedCommand[0] == "help")
            {
                ProcessHelpCommand(tokenizedCommand);
                // Help creates no child and no timer, so no CommandComplete will follow and the
                // next read is requested here.
                Context.Parent.Tell(new ConsoleCommandReader.ReadKeyboardCommand());
                return;
            }

            string enteredCommand = tokenizedCommand[0];
            // An exact name wins over aliases, so an alias equal to another command's name is
            // never reached for that word.
            if (_commands.TryGetValue(enteredCommand, out commandInfo))
            {
                commandActorRef = commandInfo.Factory(Context);
            }
            else
            {
                // Zero matches fall through to Unknown Command, and one match runs that command.
                // More than one (for example two commands both aliased 'ls') prints the clash and
                // runs nothing.
                var aliasResults = _commands.Where(c => c.Value.Aliases.Contains(enteredCommand)).ToList();
                if (aliasResults.Any())
                {
                    if (aliasResults.Count == 1)
                    {
                        KeyValuePair<string, ConsoleShell.CommandInfo> item = aliasResults.First();
                        commandInfo = item.Value;
                        commandActorRef = item.Value.Factory(Context);
                    }
                    else
                    {
                        List<string> commandNames = aliasResults.Select(c => c.Value.Command).ToList();
                        Console.WriteLine("Multiple commands ({0}) have the same alias '{1}'", string.Join(",", commandNames), enteredCommand);
                        Context.Parent.Tell(new ConsoleCommandReader.ReadKeyboardCommand());
                        return;
                    }
                }

                if (commandActorRef == null)
                {
                    Console.WriteLine("  Unknown Command '{0}'", enteredCommand);
                    Context.Parent.Tell(new ConsoleCommandReader.ReadKeyboardCommand());
                    return;
                }
            }

            // This message will timeout if it fails to receive a response within 60 seconds
            _outstandingCommand = new OutstandingCommand() { ActorRef = commandActorRef, CommandInfo = commandInfo };
            // The timer tells Self with no sender; keeping the handle lets HandleCommandComplete
            // cancel it.
            _scheduledMessage =
                Context.System.Scheduler.ScheduleTellOnceCancelable(TimeSpan.FromSeconds(60.0), Self,
                    new CommandTimedOut(), ActorRefs.Nobody);

            // Arguments exclude the command word, so 'nodes x y' sends ['x', 'y']. Telling from
            // inside this actor makes it the Sender, so the command's CommandComplete reply comes
            // back here.
            commandActorRef.Tell(new ConsoleShell.CommandArgs(tokenizedCommand.Skip(1)));
        }

        /// <summary>
        /// Cancels the timeout first, then stops the finished command actor and asks the parent for
        /// the next line.
        /// </summary>
        private void HandleCommandComplete()
        {
            if (_scheduledMessage != null)
            {
                _scheduledMessage.Cancel();
                _scheduledMessage = null;
            }
            Context.Stop(_outstandingCommand.ActorRef);

            Context.Parent.Tell(new ConsoleCommandReader.ReadKeyboardCommand());
        }

        private void HandleCommandTimedOut()
        {
            // The timer has already fired, so there is nothing left to cancel.
            _scheduledMessage = null;
            Console.WriteLine("Command '{0}' timed out.", _outstandingCommand.CommandInfo?.Command);
            Context.Stop(_outstandingCommand.ActorRef);
            Context.Parent.Tell(new ConsoleCommandReader.ReadKeyboardCommand());
        }

        /// <summary>
        /// args[0] is 'help', and words after args[1] are ignored. 'help' alone goes to
        /// ShowAvailableCommands. Otherwise the name is resolved by exact name, then by alias, with
        /// the same ambiguity rule as dispatch.
        /// </summary>
        private void ProcessHelpCommand(string[] args)
        {
            if (args.Length == 1)
            {
                ShowAvailableCommands();
                return;
            }

            string enteredCommand = args[1];

            // Display help info for the help command
            if (enteredCommand == "help")
            {
                Console.WriteLine("No additional help for {0}", enteredCommand);
                return;
            }

            ConsoleShell.CommandInfo commandInfo;
            if (!_commands.TryGetValue(enteredCommand, out commandInfo))
            {
                var aliasResults = _commands.Where(c => c.Value.Aliases.Contains(enteredCommand)).ToList();
                if (aliasResults.Any())
                {
                    if (aliasResults.Count == 1)
                    {
                        commandInfo = aliasResults.First().Value;
                    }
                    else
                    {
                        var commandNames = aliasResults.Select(c => c.Value.Command).ToList();
                        Console.WriteLine("Multiple commands ({0}) have the same alias '{1}'", string.Join(",", commandNames), enteredCommand);
                        return;
                    }
                }
            }

            if (commandInfo == null)
            {
                Console.WriteLine("No such command: {0}", enteredCommand);
                ShowAvailableCommands();
            }
            else
            {
                // Lists the other names for what was typed. With 'clear' aliased 'cls', 'help
                // clear' prints 'Aliases: cls', while 'help cls' prints the primary name 'clear'
                // followed by the remaining aliases, here none.
                if (commandInfo.Aliases.Any())
                {
                    if (commandInfo.Command == enteredCommand)
                    {
                        Console.WriteLine("Aliases: {0}", string.Join(" ", commandInfo.Aliases));
                    }
                    else
                    {
                        Console.WriteLine("Aliases: {0} {1}", commandInfo.Command, string.Join(" ", commandInfo.Aliases.Where(a => a != enteredCommand)));
                    }
                }

                if (commandInfo.HasPrintUsage)
                {
                    // A throwaway command actor prints the usage. Wait blocks this actor until its
                    // CommandComplete reply arrives, and only then is the actor stopped.
                    IActorRef command = commandInfo.Factory(Context);
                    command.Ask<ConsoleShell.CommandComplete>(new ConsoleShell.PrintUsage()).Wait();
                    Context.Stop(command);
                }
                else
                {
                    Console.WriteLine("No additional help for {0}", enteredCommand);
                }
            }
        }

        /// <summary>
        /// Sent by the exit command's actor to its parent to stop this processor.
        /// </summary>
        public class QuitCommandIssued
        {
        }

        public class ShutdownRequested
        {
        }

        /// <summary>
        /// Private: only this actor's own scheduler call sends it.
        /// </summary>
        private class CommandTimedOut
        {
            
        }

        /// <summary>
        /// Pairs the running actor with its info so it can be stopped and named later.
        /// </summary>
        private class OutstandingCommand
        {
            public ConsoleShell.CommandInfo CommandInfo { get; set; }

            public IActorRef ActorRef { get; set; }
        }
        
    }
}
