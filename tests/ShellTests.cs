/*
 * Tests the console shell by queuing keyboard lines or telling it commands and checking the text
 * collected in Printed. The tests cover the program's prompt and exit, the help listing and
 * aliases, built-in and caller-registered commands, and mistakes that run nothing. They also cover
 * command timeouts driven by the test scheduler, the shutdown order, console lines broadcast to
 * every listening service, and the walk of the actor tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.TestKit;
using NationalInstruments.Skyline.SkylineUtilities;
using Xunit;

namespace NationalInstruments.Skyline.AkkaUtilities.Tests
{
    public class ShellTests : ShellTestKit
    {
        [Fact]
        public async Task Program_PromptsAgainOnEmptyLine_AndExitPrintsTerminationStringAndEnds()
        {
            var keyboard = new Keyboard();
            Console.SetIn(keyboard);
            // Both lines are queued before Main starts, so the reader prompts again after the
            // empty line and then reads exit.
            keyboard.Type("");
            keyboard.Type("exit");

            // Main blocks until the shell has stopped, so it runs on a pool thread with a
            // twenty-second bound.
            var program = Task.Run(Program.Main);
            Assert.Same(program, await Task.WhenAny(program, Task.Delay(TimeSpan.FromSeconds(20))));
            // Two prompts are expected, one before the empty line and one after it, then the exit
            // text and the termination string passed in by Main.
            Assert.Contains(">> >> Exiting..." + Environment.NewLine + "Goodbye.", Printed);

            // When the input ends, the reader stops asking for lines.
            Console.SetIn(new StringReader(Environment.NewLine));
            StartShell().Tell(new ConsoleShell.StartReader());
            AwaitCondition(() => Regex.Matches(Printed, ">> ").Count >= 4);
            await Task.Delay(300);
            // The new input holds one empty line and then its end, so the count goes from 2 to 4:
            // one prompt before the empty line and one after it. After that the reader stops, and
            // waiting 300 ms more shows that no fifth prompt appears.
            Assert.Equal(4, Regex.Matches(Printed, ">> ").Count);
        }

        [Fact]
        public void Help_ListsCommands_ShowsAliases_AndReportsUnknown()
        {
            var shell = StartShell();

            Run(shell, "help");
            Run(shell, "help cls");
            Run(shell, "help nosuch");

            Assert.Contains("  exit       Exit the application", Printed);
            Assert.Contains("  nodes      List all the nodes currently active in the cluster", Printed);
            // Asking help about an alias shows the command's aliases followed by the no-help text.
            Assert.Contains("Aliases: clear " + Environment.NewLine + "No additional help for cls", Printed);
            // An unknown name gets an error line, followed by the full listing.
            Assert.Contains("No such command: nosuch" + Environment.NewLine + "Available commands:", Printed);
        }

        [Fact]
        public void Clear_ByAlias_Completes()
        {
            // The only check is that running the command by its alias cls completes through Run.
            Run(StartShell(), "cls");
        }

        [Fact]
        public void WhoAmI_PrintsNode_AndTellsCallerWhenComplete()
        {
            Run(StartShell(), "whoami");

            Assert.Contains("Current node: " + ManagedServiceBase.NodeName, Printed);
        }

        [Fact]
        public void Nodes_ListsThisNodeAsLive()
        {
            Run(StartShell(), "nodes");

            // The node name at the start of a line, followed by Live and a month/day time, is
            // expected because the heartbeat written at start is well inside the fifteen-second
            // timeout.
            Assert.Matches(new Regex("^" + ManagedServiceBase.NodeName + @" +Live +\d\d/\d\d \d\d:\d\d:\d\d", RegexOptions.Multiline), Printed);
        }

        [Fact]
        public void Mistakes_UnknownCommandAndSharedAlias_RunNothing()
        {
            var shell = StartShell(typeof(GreetCommand), typeof(WaveCommand));

            Run(shell, "foo");
            Run(shell, "hi");

            Assert.Contains("  Unknown Command 'foo'", Printed);
            // Both commands claim "hi", so the shell names both and runs neither, which is why
            // "Hello" must not appear.
            Assert.Contains("Multiple commands (greet,wave) have the same alias 'hi'", Printed);
            Assert.DoesNotContain("Hello", Printed);
        }

        [Fact]
        public void OwnCommands_RegisteredLater_RunWithAliasesAndUsage_AndBadTypesAreReported()
        {
            var shell = StartShell();
            // The commands are registered after start; the two bad types are reported and skipped
            // while GreetCommand still registers.
            shell.Tell(new ConsoleShell.RegisterConsoleCommands(new[] { typeof(NoAttributeCommand), typeof(NoFactoryCommand), typeof(GreetCommand) }));

            Run(shell, "hi Ann");
            Run(shell, "help greet");

            Assert.Contains("Error: Command '" + typeof(NoAttributeCommand) + "' is missing ConsoleCommand attribute", Printed);
            Assert.Contains("Error: Command 'nofactory' has no Factory method", Printed);
            Assert.Contains("Hello Ann", Printed);
            Assert.Contains("Aliases: hi hello" + Environment.NewLine + "Usage: greet <name>", Printed);
        }

        [Fact]
        public void RegistrationRules_AliasesAreTrimmed_AndCallerTakesOverName()
        {
            // The caller's whoami replaces the built-in one, so no "Current node" line may appear,
            // and the alias "hello" must still match after trimming.
            var shell = StartShell(typeof(CallerWhoAmICommand), typeof(GreetCommand));

            Run(shell, "whoami");
            Run(shell, "hello Bob");

            Assert.Contains("Hello " + Environment.NewLine, Printed);
            Assert.DoesNotContain("Current node", Printed);
            Assert.Contains("Hello Bob", Printed);
        }

        [Fact]
        public void Timeout_StopsCommandAndReturnsPrompt()
        {
            var shell = StartShell(typeof(HangCommand));

            // The command is told directly rather than run, because it never completes by itself.
            shell.Tell(new ConsoleShell.ProcessConsoleCommand("hang"));
            AwaitCondition(() => Printed.Contains("hanging"));
            ((TestScheduler)Sys.Scheduler).Advance(TimeSpan.FromSeconds(60));

            // The test actor sent the command, so it receives CommandComplete once the timeout
            // ends the command.
            ExpectMsg<ConsoleShell.CommandComplete>();
            Assert.Contains("Command 'hang' timed out.", Printed);
        }

        [Fact]
        public void DispatchPaths_LeadingSpaceIsIgnored_AndTimeoutNamesCommandStartedByAlias()
        {
            var shell = StartShell(typeof(HangCommand));

            Run(shell, "  whoami");
            // The command is started by its alias, yet the timeout message is expected to name it
            // 'hang'.
            shell.Tell(new ConsoleShell.ProcessConsoleCommand("stall"));
            AwaitCondition(() => Printed.Contains("hanging"));
            ((TestScheduler)Sys.Scheduler).Advance(TimeSpan.FromSeconds(60));
            ExpectMsg<ConsoleShell.CommandComplete>();

            Assert.Contains("Current node: ", Printed);
            Assert.Contains("Command 'hang' timed out.", Printed);
        }

        [Fact]
        public void Shutdown_StopsProcessorThenShell()
        {
            var shell = StartShell();
            Watch(shell);

            shell.Tell(new ConsoleShell.Shutdown());

            ExpectTerminated(shell);
            // The farewell must be the last text printed, because the shell stops only after its
            // processor has stopped.
            Assert.EndsWith("Bye" + Environment.NewLine, Printed);
        }

        [Fact]
        public void ConsoleOutput_IsPrintedByEveryListeningService()
        {
            var shell = StartShell();
            shell.Tell("first line");
            AwaitCondition(() => Printed.Contains("first line"));

            // A second gateway joins the shared bus, so a line told afterwards reaches two
            // listening services and is printed twice, while the earlier line is printed once.
            new SkylineGateway(Sys, "Other");
            StartShell().Tell("second line");

            AwaitCondition(() => Regex.Matches(Printed, "second line").Count == 2);
            Assert.Single(Regex.Matches(Printed, "first line"));
        }

        [Fact]
        public void TreeWalk_ListsEveryActor_WithoutAskingTheKeyboardReader()
        {
            var keyboard = new Keyboard();
            Console.SetIn(keyboard);
            var shell = StartShell();
            shell.Tell(new ConsoleShell.StartReader());
            AwaitCondition(() => Printed.Contains(">> "));

            // The shell's reference is told to the bus actor, which replies with the paths of the
            // actors under it. Only the last path segment of each is compared.
            Sys.ActorOf(Props.Create(() => new BusActor(TestActor))).Tell(shell);

            var names = ExpectMsg<System.Collections.Generic.List<string>>().Select(p => p.Split('/').Last()).ToList();
            // The reader is still waiting on the keyboard here, yet it must appear in the list.
            Assert.Equal(new[] { shell.Path.Name, "ConsoleCommandProcessor", "ConsoleCommandReader", "ConsoleWriter" }, names.OrderBy(n => n));
            Watch(shell);
            // Typing exit lets the waiting reader finish so that the shell stops.
            keyboard.Type("exit");
            ExpectTerminated(shell);
        }
    }
}
