/*
 * Runs the 'nodes' console command. On CommandArgs, whose words it ignores, it sends a synchronous
 * running-service-managers request over the message bus. It prints each reported node with its
 * liveness and last heartbeat, or 'No active nodes'. It then replies CommandComplete to the
 * sender, also when no response came back, which lets the command processor stop it and cancel its
 * timeout.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.AkkaUtilities.Internal
{
    [ConsoleCommand(Name = "nodes", ShortDescription = "List all the nodes currently active in the cluster", HasPrintUsage = false)]
    internal class ConsoleNodesCommand : SkylineReceiveActor
    {
        private static readonly string ModuleName = nameof(ConsoleNodesCommand);

        public ConsoleNodesCommand () : base(ModuleName)
        {
            Receive<ConsoleShell.CommandArgs>(m => RequestNodes());
        }

        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new ConsoleNodesCommand()));
        }

        #region Request Nodes

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void RequestNodes()
        {
            var request = new SvcMgrRunningServiceManagersRequest();

            // Blocks this actor until the gateway returns; a null response skips all printing.
            GenericMessage response = PublishSynchronousMessage(request);
            if (response != null)
            {
                var res = response.ToSvcMgrRunningServiceManagersResponse();
                if (!res.Nodes.Any())
                {
                    Console.WriteLine();
                    Console.WriteLine("No active nodes");
                    Console.WriteLine();
                }
                else
                {
                    // Month/day and 24-hour time with no year, applied after converting the
                    // heartbeat to local time.
                    string timeFormat = "MM/dd HH:mm:ss";
                    Console.WriteLine();
                    Console.WriteLine("Active Nodes:");
                    Console.WriteLine();
                    Console.WriteLine("Node       Status      Last Heartbeat");
                    Console.WriteLine("--------------------------------------------");
                    foreach (var node in res.Nodes)
                    {
                        // Name and status are left-aligned in 10-character columns; any status
                        // other than Responding shows as 'Missed HB'.
                        Console.WriteLine("{0,-10} {1,-10}  {2}",
                            node.NodeName,
                            node.Status == NodeStatus.Responding ? "Live" : "Missed HB",
                            node.LastHeartbeatTime.ToLocalTime().ToString(timeFormat));
                    }
                    Console.WriteLine();
                }
            }
            Sender.Tell(new ConsoleShell.CommandComplete());
        }

        #endregion
    }
}
