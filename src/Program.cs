using System;
using Akka.Actor;

namespace NationalInstruments.Skyline.AkkaUtilities
{
    /// <summary>
    ///     A service process with its console shell.
    /// </summary>
    public static class Program
    {
        /// <summary>
        ///     Starts the actor system, the gateway and the shell, and returns once the shell has stopped.
        /// </summary>
        public static void Main()
        {
            var system = ActorSystem.Create("AkkaUtilities");
            var gateway = new SkylineGateway(system, "AkkaUtilities");
            var shell = system.ActorOf(Props.Create(() => new ConsoleShell(new ConsoleShell.RegisterConsoleCommands(Array.Empty<Type>()), "Goodbye.")), ConsoleShell.ModuleName);
            shell.Tell(new ConsoleShell.StartReader());
            shell.WatchAsync().ContinueWith(t => system.Terminate());
            gateway.AwaitTermination();
        }
    }
}
