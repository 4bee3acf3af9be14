using System.Collections.Generic;
using System.Threading;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.TraceLogging;

namespace NationalInstruments.Skyline.AkkaUtilities
{
    public sealed partial class SkylineGateway
    {
        /// <summary>
        ///     Initialize the Gateway.  Will also set the static Instance property.
        /// </summary>
        /// <param name="system">Akka system for the actors; the gateway is disposed when it terminates</param>
        /// <param name="serviceName">Internal name of the service connecting to the message bus used as the message
        /// bus public key for the subscriber queue.</param>
        /// <param name="instanceName">Instance of the service connecting to the message bus.</param>
        /// <param name="connectionTimeoutMilliseconds">Milliseconds allowed to connect to the message bus</param>
        public SkylineGateway(ActorSystem system, string serviceName, string instanceName, int connectionTimeoutMilliseconds)
        {
            _messageService = new MessageService(serviceName, instanceName, connectionTimeoutMilliseconds);
            _workSubscriber = new MessageSubscriber(serviceName);
            _processLogger = new ProcessLogger();
            _traceLogger = _processLogger.MakeTraceLogger(nameof(SkylineGateway), null);
            _traceInfo = _traceLogger.MakeTracePoint("Info");
            _actorInstanceQueueCallbacks = new Dictionary<string, List<IActorRef>>();
            _actorBasicReturnCallbacks = new List<IActorRef>();
            _actorWorkQueueCallbacks = new Dictionary<string, List<IActorRef>>();
            _shutdownEvent = new ManualResetEvent(false);
            Instance = this;
            system.RegisterOnTermination(Dispose);
        }
    }
}
