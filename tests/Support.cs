/*
 * Supplies fixtures for testing a console shell and the message bus: a text reader that blocks
 * until a line is typed, a base test kit, an actor that relays bus traffic to a probe, and console
 * command actors with different attributes. ShellTestKit sends Console output into a buffer and
 * builds the gateway over an actor system that runs on the test scheduler. Tests start a shell
 * with some command types, then Run sends one command line and waits for CommandComplete before
 * they read Printed. The assembly attribute turns off parallel tests, because they all share the
 * process-wide Console.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Akka.Actor;
using Akka.TestKit.Xunit2;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using Console = System.Console;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.AkkaUtilities.Tests
{
    /// <summary>
    /// A keyboard: ReadLine blocks until a line is typed, as it does in a terminal.
    /// </summary>
    public sealed class Keyboard : TextReader
    {
        /// <summary>
        /// With no collection given, BlockingCollection uses a queue, so lines come out in the
        /// order they were typed.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public void Type(string line)
        {
            _lines.Add(line);
        }

        public override string ReadLine()
        {
            // Take blocks the caller until Type adds a line and never returns null, so a reading
            // loop never sees end of input.
            return _lines.Take();
        }
    }

    /// <summary>
    /// An actor system on virtual time with a gateway on the bus, as the program joins them, and the
    /// console captured.
    /// </summary>
    public abstract class ShellTestKit : TestKit
    {
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// With the test scheduler, scheduled work only runs when a test advances the virtual
        /// clock.
        /// </summary>
        protected ShellTestKit() : base(@"akka.scheduler.implementation = ""Akka.TestKit.TestScheduler, Akka.TestKit""")
        {
            // Every constructed kit replaces Console output with its own empty buffer, so Printed
            // shows only what was written after that.
            Console.SetOut(_output);
            Gateway = new SkylineGateway(Sys, "Tests");
        }

        protected SkylineGateway Gateway { get; private set; }

        protected string Printed
        {
            get
            {
                // Console.SetOut wraps the buffer in a synchronized writer that locks on itself,
                // so taking the same lock keeps this read from overlapping a write.
                lock (Console.Out)
                {
                    return _output.ToString();
                }
            }
        }

        protected IActorRef StartShell(params Type[] commands)
        {
            return Sys.ActorOf(Props.Create(() => new ConsoleShell(new ConsoleShell.RegisterConsoleCommands(commands), "Bye")));
        }

        protected void Run(IActorRef shell, string command)
        {
            shell.Tell(new ConsoleShell.ProcessConsoleCommand(command));
            // Waits for the default timeout, so a command that never completes makes the test fail
            // here.
            ExpectMsg<ConsoleShell.CommandComplete>();
        }
    }

    public class WorkRequest : RequestMessage
    {
    }

    public class UnclaimedRequest : RequestMessage
    {
    }

    public class Notice : BroadcastMessage
    {
    }

    public class Reply : ResponseMessage
    {
    }

    public class Ping : RoutedMessage
    {
    }

    /// <summary>
    /// A service's actor: it hands what it gets from the bus to the probe, publishes what it is
    /// sent, and walks the tree of an actor it is sent.
    /// </summary>
    public class BusActor : SkylineReceiveActor
    {
        public BusActor(IActorRef probe) : base(nameof(BusActor))
        {
            ReceiveSkylineWorkMessage<WorkRequest>(nameof(WorkRequest), m => probe.Tell(m));
            ReceiveSkylineInstanceMessage<Notice>(nameof(Notice), m => probe.Tell(m));
            ReceiveBasicReturnMessage(m => probe.Tell(m));
            // Other requests are published, and the probe gets what PublishRequest returns so the
            // test can inspect it.
            Receive<RequestMessage>(m => probe.Tell(PublishRequest(m)));
            Receive<Notice>(m => PublishBroadcast(m));
            // Result blocks this actor until the other actor answers with its tree.
            Receive<IActorRef>(m => probe.Tell(m.Ask<WalkActorTreeResponse>(new WalkActorTreeRequest()).Result.Tree));
        }
    }

    [ConsoleCommand(Name = "greet", Aliases = "hi, hello", ShortDescription = "Greets", HasPrintUsage = true)]
    public class GreetCommand : ReceiveActor
    {
        public GreetCommand()
        {
            // The arguments are joined with spaces, so Args of "big" and "world" prints "Hello big
            // world".
            Receive<ConsoleShell.CommandArgs>(m => Reply("Hello " + string.Join(" ", m.Args)));
            Receive<ConsoleShell.PrintUsage>(m => Reply("Usage: greet <name>"));
        }

        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new GreetCommand()));
        }

        private void Reply(string text)
        {
            MessageBus.Console.WriteLine(text);
            // This is the completion message Run waits for.
            Sender.Tell(new ConsoleShell.CommandComplete());
        }
    }

    /// <summary>
    /// Shares the alias "hi" with GreetCommand.
    /// </summary>
    [ConsoleCommand(Name = "wave", Aliases = "hi")]
    public class WaveCommand : GreetCommand
    {
        /// <summary>
        /// new hides the inherited Factory, so this subclass is created instead of GreetCommand.
        /// </summary>
        public static new IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new WaveCommand()));
        }
    }

    [ConsoleCommand(Name = "whoami")]
    public class CallerWhoAmICommand : GreetCommand
    {
        public static new IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new CallerWhoAmICommand()));
        }
    }

    /// <summary>
    /// Never completes.
    /// </summary>
    [ConsoleCommand(Name = "hang", Aliases = "stall")]
    public class HangCommand : ReceiveActor
    {
        public HangCommand()
        {
            // Prints but never sends CommandComplete, so Run on this command times out.
            Receive<ConsoleShell.CommandArgs>(m => MessageBus.Console.WriteLine("hanging"));
        }

        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new HangCommand()));
        }
    }

    public class NoAttributeCommand
    {
        public static IActorRef Factory(IUntypedActorContext context)
        {
            return null;
        }
    }

    /// <summary>
    /// Has the attribute but no static Factory method.
    /// </summary>
    [ConsoleCommand(Name = "nofactory")]
    public class NoFactoryCommand
    {
    }
}
