// Plain stand-in for the service manager, which on a real system runs beside the bus and tracks
// the cluster's nodes. Started once per process by the first MessageService; it keeps this
// node's heartbeat as a file in a shared folder, so processes on this machine see each other.
// See README.md.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    ///     Records this node's heartbeat and answers which nodes are running.
    /// </summary>
    internal sealed class ServiceManager
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(15);
        private static readonly Lazy<ServiceManager> Instance = new Lazy<ServiceManager>(() => new ServiceManager());

        private readonly string _folder;
        private readonly Timer _heartbeat;

        private ServiceManager()
        {
            _folder = Environment.GetEnvironmentVariable("SKYLINE_HEARTBEAT_FOLDER") ?? Path.Combine(Path.GetTempPath(), "SkylineHeartbeats");
            Directory.CreateDirectory(_folder);
            Beat(null);
            _heartbeat = new Timer(Beat, null, HeartbeatInterval, HeartbeatInterval);
            InProcessBus.Subscribe(this, typeof(SvcMgrRunningServiceManagersRequest), Answer);
        }

        /// <summary>
        ///     Starts the service manager of this process, once.
        /// </summary>
        public static void Start()
        {
            GC.KeepAlive(Instance.Value);
        }

        private void Beat(object state)
        {
            File.WriteAllText(Path.Combine(_folder, ManagedServiceBase.NodeName), DateTime.UtcNow.ToString("o"));
        }

        private void Answer(GenericMessage request)
        {
            var nodes = new DirectoryInfo(_folder).GetFiles().Select(file => new ServiceManagerNode
            {
                NodeName = file.Name,
                LastHeartbeatTime = file.LastWriteTimeUtc,
                Status = DateTime.UtcNow - file.LastWriteTimeUtc < HeartbeatTimeout ? NodeStatus.Responding : NodeStatus.NotResponding
            });
            InProcessBus.Publish(new SvcMgrRunningServiceManagersResponse { CorrelationId = request.Message.CorrelationId, Nodes = nodes.ToList() }, true);
        }
    }
}
