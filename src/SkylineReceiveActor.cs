/*
 * Base actor that connects derived actors to the message bus through the shared gateway singleton.
 * The constructor builds a trace logger for the module name. The Receive helpers add a
 * GenericMessage handler and register Self with the gateway so matching messages are delivered
 * here, while the Publish methods pass straight through to the gateway. Every derived actor also
 * answers WalkActorTreeRequest with its own path and those of its descendants, and Dispose
 * unregisters the actor from the gateway once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities.Interfaces;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;

namespace NationalInstruments.Skyline.AkkaUtilities
{
    public class SkylineReceiveActor : ReceiveActor, IDisposable
    {
        private readonly ISkylineGateway _skylineGateway;
        private bool _disposed;

        protected SkylineReceiveActor(string moduleName)
        {
            // Every instance uses the same gateway Instance.
            _skylineGateway = SkylineGateway.Instance;
            TraceLogger = _skylineGateway.MakeTraceLogger(moduleName);
            TraceInfo = TraceLogger.MakeTracePoint("Info");

            // Registered in the base constructor, before any derived handler, so every derived
            // actor answers tree walks.
            Receive<WalkActorTreeRequest>(m => HandleWalkActorTree());
        }

        protected ITraceLogger TraceLogger { get; private set; }

        protected TracePoint TraceInfo { get; private set; }

        /// <summary>
        /// Builds a depth-first list of actor paths: own path first, then each child's subtree in
        /// the order GetChildren returns. Example: with child A (which has child A1) listed before
        /// the console reader child R, the reply is [self, A, A1, R]. The reader is listed by path
        /// without being asked.
        /// </summary>
        private void HandleWalkActorTree()
        {
            var tree = new List<string> { Self.Path.ToString() };

            var children = Context.GetChildren().ToList();
            if (children.Any())
            {
                foreach (var childActor in children)
                {
                    if (childActor.Path.Name == Internal.ConsoleCommandReader.ModuleName)
                    {
                        tree.Add(childActor.Path.ToString());
                    }
                    else
                    {
                        var future = childActor.Ask<WalkActorTreeResponse>(new WalkActorTreeRequest());
                        // Result blocks this actor until the child replies.
                        var response = future.Result;
                        tree.AddRange(response.Tree);
                    }
                }
            }

            Sender.Tell(
                new WalkActorTreeResponse
                {
                    Tree = tree
                });
        }

        protected class WalkActorTreeRequest
        {
        }

        protected class WalkActorTreeResponse
        {
            public List<string> Tree { get; set; }
        }

        protected void ReceiveSkylineWorkMessage<T>(string name, Action<GenericMessage> handler) where T : MessageBase
        {
            // The predicate limits this handler to GenericMessages whose MessageName equals name.
            Receive<GenericMessage>(m => m.MessageName == name, handler);
            _skylineGateway.RegisterWorkMessage<T>(name, Self);            
        }

        protected void ReceiveSkylineInstanceMessage<T>(string name, Action<GenericMessage> handler)
            where T : MessageBase
        {
            Receive<GenericMessage>(m => m.MessageName == name, handler);
            _skylineGateway.RegisterInstanceMessage<T>(name, Self);
        }

        protected void ReceiveBasicReturnMessage(Action<GenericMessage> handler)
        {
            // Matches every GenericMessage. Akka tries same-type handlers in registration order,
            // so this one takes whatever an earlier named handler did not.
            Receive<GenericMessage>(_ => true, handler);
            _skylineGateway.RegisterBasicReturnMessage(Self);
        }

        /// <summary>
        /// Returns the fresh GUID string published with the request, so the caller holds the id it
        /// was sent under.
        /// </summary>
        protected string PublishRequest(RequestMessage message)
        {
            var id = Guid.NewGuid().ToString();
            _skylineGateway.PublishRequest(message, id);

            return id;
        }

        protected void PublishResponse(ResponseMessage message)
        {
            _skylineGateway.PublishResponse(message);
        }

        protected void PublishRoutedMessage(RoutedMessage message)
        {
            _skylineGateway.PublishRoutedMessage(message);
        }

        protected void PublishBroadcast(BroadcastMessage message)
        {
            _skylineGateway.PublishBroadcast(message);
        }

        protected void PublishGenericResponse(RoutedMessage message)
        {
            _skylineGateway.PublishGenericResponse(message);
        }

        protected void PublishGenericResponse(RoutedMessage message, Error error)
        {
            _skylineGateway.PublishGenericResponse(message, error);
        }

        /// <summary>
        /// The synchronous overloads return the gateway's reply: GenericMessage for requests and
        /// GenericResponse for routed messages. The timeout overloads pass the int through
        /// unchanged.
        /// </summary>
        protected GenericMessage PublishSynchronousMessage(RequestMessage message)
        {
            return _skylineGateway.PublishSynchronousMessage(message);
        }

        protected GenericMessage PublishSynchronousMessage(RequestMessage message, int timeout)
        {
            return _skylineGateway.PublishSynchronousMessage(message, timeout);
        }

        protected GenericResponse PublishSynchronousMessage(RoutedMessage message)
        {
            return _skylineGateway.PublishSynchronousMessage(message);
        }

        protected GenericResponse PublishSynchronousMessage(RoutedMessage message, int timeout)
        {
            return _skylineGateway.PublishSynchronousMessage(message, timeout);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose call does work, and _disposed makes a second call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing || _disposed)
            {
                return;
            }

            _skylineGateway.UnregisterActor(Self);

            _disposed = true;
        }
    }
}
