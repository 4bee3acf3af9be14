// Stand-in for the service manager messages of the message library, which no registry serves.
// See README.md.
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    ///     Whether a node's heartbeat is current.
    /// </summary>
    public enum NodeStatus
    {
        /// <summary>The heartbeat is current.</summary>
        Responding,
        /// <summary>The heartbeat is late.</summary>
        NotResponding
    }

    /// <summary>
    ///     A node known to the service manager.
    /// </summary>
    public sealed class ServiceManagerNode
    {
        /// <summary>
        ///     Name of the node.
        /// </summary>
        public string NodeName { get; set; }

        /// <summary>
        ///     Whether its heartbeat is current.
        /// </summary>
        public NodeStatus Status { get; set; }

        /// <summary>
        ///     Time of its last heartbeat, in UTC.
        /// </summary>
        public DateTime LastHeartbeatTime { get; set; }
    }

    /// <summary>
    ///     Asks the service manager for the running nodes.
    /// </summary>
    public sealed class SvcMgrRunningServiceManagersRequest : RequestMessage
    {
    }

    /// <summary>
    ///     The running nodes.
    /// </summary>
    public sealed class SvcMgrRunningServiceManagersResponse : ResponseMessage
    {
        /// <summary>
        ///     The nodes.
        /// </summary>
        public List<ServiceManagerNode> Nodes { get; set; }
    }

    /// <summary>
    ///     A line for the console of every listening service.
    /// </summary>
    public sealed class SvcMgrConsoleWriteLineBroadcast : BroadcastMessage
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="consoleWrite">The line</param>
        public SvcMgrConsoleWriteLineBroadcast(string consoleWrite)
        {
            ConsoleWrite = consoleWrite;
        }

        /// <summary>
        ///     The line.
        /// </summary>
        public string ConsoleWrite { get; private set; }
    }

    /// <summary>
    ///     Conversions of arriving messages.
    /// </summary>
    public static class GenericMessageExtensions
    {
        /// <summary>
        ///     The running nodes that the message carries.
        /// </summary>
        public static SvcMgrRunningServiceManagersResponse ToSvcMgrRunningServiceManagersResponse(this GenericMessage message)
        {
            return (SvcMgrRunningServiceManagersResponse)message.Message;
        }

        /// <summary>
        ///     The console line that the message carries.
        /// </summary>
        public static SvcMgrConsoleWriteLineBroadcast ToSvcMgrConsoleWriteLineBroadcast(this GenericMessage message)
        {
            return (SvcMgrConsoleWriteLineBroadcast)message.Message;
        }
    }
}
