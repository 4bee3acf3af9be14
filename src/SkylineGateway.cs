using System;
using System.Collections.Generic;
using System.Threading;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Exceptions;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.TraceLogging;
using NationalInstruments.Skyline.AkkaUtilities.Interfaces;

namespace NationalInstruments.Skyline.AkkaUtilities
{
    /// <summary>
    ///     The SkylineGateway class provides the interface to the Skyline services, the main one being the MessageBus.
    /// </summary>
    public sealed partial class SkylineGateway : ISkylineGateway, IDisposable
    {
        /// <summary>
        ///     The Singleton instance of the SkylineGateway for communication.
        /// </summary>
        /// <remarks>
        ///     This instance is necessary for for MessageBus and Module Logging.
        ///     This field is available from the Akka.NET Module.
        /// </remarks>
        public static SkylineGateway Instance { get; private set; }

        /// <summary>
        /// This is ten seconds, passed by the shorter constructors to the full constructor as the
        /// connection timeout.
        /// </summary>
        private const int DefaultConnectionTimeoutMilliseconds = 10000;

        /// <summary>
        ///     Initialize the Gateway.  Will also set the static Instance property.
        /// </summary>
        /// <param name="system">Akka system for the actors</param>
        /// <param name="serviceName">Internal name of the service connecting to the message bus used as the message
        /// bus public key for the subscriber queue, crashes if null or empty.</param>
        public SkylineGateway(ActorSystem system, string serviceName)
            : this(system, serviceName, null)
        { }

        /// <summary>
        ///     Initialize the Gateway.  Will also set the static Instance property.
        /// </summary>
        /// <param name="system">Akka system for the actors</param>
        /// <param name="serviceName">Internal name of the service connecting to the message bus used as the message
        /// bus public key for the subscriber queue, crashes if null or empty.</param>
        /// <param name="instanceName">Instance of the service connecting to the message bus, crashes if null or empty.</param>
        public SkylineGateway(ActorSystem system, string serviceName, string instanceName)
            : this(system, serviceName, instanceName, DefaultConnectionTimeoutMilliseconds)
        { }


        /// <summary>
        ///     Unregister any callback for this ActorRef.
        /// </summary>
        /// <param name="actorRef">Actor to unregister callbacks for</param>
        /// <remarks>
        ///     Call when shutting down an Actor
        /// </remarks>
        public void UnregisterActor(IActorRef actorRef)
        {
            // Every registry is locked on its own collection, the same lock the bus callbacks
            // take. A removal therefore never overlaps a dispatch loop over the same list.
            lock (_actorBasicReturnCallbacks)
            {
                // Contains before Remove is redundant but harmless. Registration never adds
                // duplicates, so a single Remove clears the actor.
                if (_actorBasicReturnCallbacks.Contains(actorRef))
                {
                    _actorBasicReturnCallbacks.Remove(actorRef);
                }
            }

            lock (_actorWorkQueueCallbacks)
            {
                // The loop changes the inner lists, not the dictionary, so enumerating the
                // dictionary stays valid. Names whose lists become empty keep their keys, and the
                // bus callback stays registered.
                foreach (var item in _actorWorkQueueCallbacks)
                {
                    // An actor may be registered under several message names. Every list is
                    // checked.
                    if (item.Value.Contains(actorRef))
                    {
                        item.Value.Remove(actorRef);
                    }
                }
            }

            // This uses the same pattern as the work-queue registry, with its own lock.
            lock (_actorInstanceQueueCallbacks)
            {
                foreach (var item in _actorInstanceQueueCallbacks)
                {
                    if (item.Value.Contains(actorRef))
                    {
                        item.Value.Remove(actorRef);
                    }
                }
            }
        }

        /// <summary>
        ///     Register for MessageBus Basic Return Messages.
        /// </summary>
        /// <param name="actorRef">Actor to receive the basic return messages.</param>
        /// <remarks>
        ///     A Basic Return Message is a message that indicates whether a Skyline Module
        ///     was able to successfully process the contents of a Request Message.  This is distinct
        ///     from the actual delivery of the Request Message.
        /// </remarks>
        public void RegisterBasicReturnMessage(IActorRef actorRef)
        {
            // Logging happens before the lock is taken, so a null actorRef throws here before
            // anything is registered.
            _traceLogger.Log(_traceInfo, "RegisterBasicReturnMessage to {0}", actorRef.Path);
            lock (_actorBasicReturnCallbacks)
            {
                // The bus callback is registered only when the list is empty. After
                // UnregisterActor empties the list, the next registration calls
                // RegisterBasicReturnCallback again. Whether that replaces or adds to the bus
                // callback is up to the message service.
                if (_actorBasicReturnCallbacks.Count == 0)
                {
                    _messageService.RegisterBasicReturnCallback(ReceiveBasicReturnMessageForActor);
                }
                // Duplicates are filtered so one actor never gets the same message twice.
                if (!_actorBasicReturnCallbacks.Contains(actorRef))
                {
                    _actorBasicReturnCallbacks.Add(actorRef);
                }
            }
        }

        /// <summary>
        ///     Register for MessageBus Work Messages of a specific Message Type.
        /// </summary>
        /// <typeparam name="T">Type of Work Queue Message derived from MessageBase</typeparam>
        /// <param name="messageName">String containing name of broadcast</param>
        /// <param name="actorRef">Actor to receive the work messages.</param>
        /// <remarks>
        ///     Work Queue messages are messages that are typically scheduled through the SkylineScheduler.
        /// </remarks>
        public void RegisterWorkMessage<T>(string messageName, IActorRef actorRef) where T : MessageBase
        {
            _traceLogger.Log(_traceInfo, "RegisterWorkMessageNameCallback for {0} to {1}", messageName, actorRef.Path);
            lock (_actorWorkQueueCallbacks)
            {
                // The first registration for a name also subscribes the work subscriber to type T.
                // Later registrations for the same name do not subscribe again, even with a
                // different T.
                if (!_actorWorkQueueCallbacks.ContainsKey(messageName))
                {
                    _actorWorkQueueCallbacks.Add(messageName, new List<IActorRef>());
                    // This is done while holding the lock. If RegisterCallback throws, the empty
                    // list entry stays, and later calls will not retry the subscription.
                    _workSubscriber.RegisterCallback(typeof(T), ReceiveWorkMessageForActor);
                }
                // The same actor registering twice for one name gets each message only once.
                if (!_actorWorkQueueCallbacks[messageName].Contains(actorRef))
                {
                    _actorWorkQueueCallbacks[messageName].Add(actorRef);
                }
            }
        }

        /// <summary>
        ///     Register for MessageBus Work Messages of a specific Message Type. 
        /// </summary>
        /// <param name="messageType"> Type of MessageBase to filter by</param>
        /// <param name="callback"> Callback that accepts a GenericMessage. The MessageName of the GenericMessage is the type name of the MessageBase specified</param>
        public void RegisterWorkMessage(Type messageType, Action<GenericMessage> callback)
        {
            // This bypasses the actor registry. UnregisterActor does not remove the callback, and
            // the dispatch-by-name lookup is not used.
            _workSubscriber.RegisterCallback(messageType, callback);
        }

        /// <summary>
        ///     Register for MessageBus Broadcast Messages.
        /// </summary>
        /// <typeparam name="T">Type of Instance Queue Message derived from MessageBase</typeparam>
        /// <param name="messageName">String containing name of broadcast</param>
        /// <param name="actorRef">Actor to receive the broadcast messages.</param>
        public void RegisterInstanceMessage<T>(string messageName, IActorRef actorRef) where T : MessageBase
        {
            _traceLogger.Log(_traceInfo, "RegisterInstanceMessageNameActorCallback for {0} to {1}", messageName, actorRef.Path);
            lock (_actorInstanceQueueCallbacks)
            {
                // Like the work registry, only the first registration for a name subscribes the
                // message service to type T.
                if (!_actorInstanceQueueCallbacks.ContainsKey(messageName))
                {
                    _actorInstanceQueueCallbacks.Add(messageName, new List<IActorRef>());
                    _messageService.RegisterCallback(typeof(T), ReceiveInstanceMessageForActor);
                }

                // Duplicate actors are filtered so each instance message reaches an actor once.
                if (!_actorInstanceQueueCallbacks[messageName].Contains(actorRef))
                {
                    _actorInstanceQueueCallbacks[messageName].Add(actorRef);
                }
            }
        }

        /// <summary>
        ///     Register for MessageBus Instance Messages. 
        /// </summary>
        /// <param name="messageType"> Type of MessageBase to filter by</param>
        /// <param name="callback"> Callback that accepts a GenericMessage. The MessageName of the GenericMessage is the type name of the MessageBase specified</param>
        public void RegisterInstanceMessage(Type messageType, Action<GenericMessage> callback)
        {
            // The callback goes directly to the message service and is outside the actor registry
            // and UnregisterActor.
            _messageService.RegisterCallback(messageType, callback);
        }

        /// <summary>
        ///     Callback that forwards everything it receives to the actor registered in <see cref="RegisterBasicReturnMessage"/>
        /// </summary>
        /// <param name="message">Message received routed for a specific actor</param>
        private void ReceiveBasicReturnMessageForActor(GenericMessage message)
        {
            lock (_actorBasicReturnCallbacks)
            {
                // Every registered actor receives every basic return message. There is no
                // filtering by request. Tell never blocks, so holding the lock during the loop is
                // short.
                _actorBasicReturnCallbacks.ForEach(actor =>
                {
                    _traceLogger.Log(_traceInfo, "ReceiveBasicReturnMessage for {0}", actor.Path);
                    actor.Tell(message);
                });
            }
        }

        /// <summary>
        ///     Callback that forwards everything it receives to the actor registered in <see cref="RegisterWorkMessage{T}"/>
        /// </summary>
        /// <param name="message">Message received routed for a specific actor</param>
        private void ReceiveWorkMessageForActor(GenericMessage message)
        {
            lock (_actorWorkQueueCallbacks)
            {
                // Messages are routed by MessageName, not by type. A name with no registration is
                // logged as an error and dropped.
                if (!_actorWorkQueueCallbacks.ContainsKey(message.MessageName))
                {
                    _traceLogger.Error("No callback registered for message {0}", message.MessageName);
                    return;
                }

                // Each actor registered for the name gets the same message instance.
                _actorWorkQueueCallbacks[message.MessageName].ForEach(actor =>
                {
                    _traceLogger.Log(_traceInfo, "ReceiveWorkMessage {0} for {1}", message.MessageName, actor.Path);
                    actor.Tell(message);
                });
            }
        }

        /// <summary>
        ///     Callback that forwards everything it receives to the actor registered in <see cref="RegisterInstanceMessage{T}"/>
        /// </summary>
        /// <param name="message">Message received routed for a specific actor</param>
        private void ReceiveInstanceMessageForActor(GenericMessage message)
        {
            lock (_actorInstanceQueueCallbacks)
            {
                // Unknown names are logged and dropped, the same as work messages.
                if (!_actorInstanceQueueCallbacks.ContainsKey(message.MessageName))
                {
                    _traceLogger.Error("No callback registered for message {0}", message.MessageName);
                    return;
                }

                _actorInstanceQueueCallbacks[message.MessageName].ForEach(actor =>
                {
                    _traceLogger.Log(_traceInfo, "ReceiveInstanceMessage {0} for {1}", message.MessageName, actor.Path);
                    actor.Tell(message);
                });
            }
        }

        /// <summary>
        ///     Sends request messages to the MessageBus
        /// </summary>
        /// <param name="message">Provided RequestMessage.</param>
        /// <param name="correlationId">Tag by which a response will be correlated back to the request (both names and IDs are useful).</param>       
        public void PublishRequest(RequestMessage message, string correlationId)
        {
            // This overwrites any CorrelationId already set on the message, which changes the
            // caller's object.
            message.CorrelationId = correlationId;
            // The true flag is passed through to the message service, and its meaning is defined
            // there.
            _messageService.PublishRequest(message, true);
        }

        /// <summary>
        ///     Sends response messages to the MessageBus
        /// </summary>
        /// <param name="message">The message payload of the response message.</param>
        public void PublishResponse(ResponseMessage message)
        {
            _messageService.PublishResponse(message);
        }

        /// <summary>
        ///     Send a routed message to the MessageBus
        /// </summary>
        /// <param name="message">The routed message to publish</param>
        public void PublishRoutedMessage(RoutedMessage message)
        {
            // The same true flag as in PublishRequest is passed to the message service.
            _messageService.PublishRoutedMessage(message, true);
        }

        /// <summary>
        ///     Send a broadcast message to the MessageBus
        /// </summary>
        /// <param name="message">The broadcast message to publish</param>
        public void PublishBroadcast(BroadcastMessage message)
        {
            _messageService.PublishBroadcast(message);
        }

        /// <summary>
        ///     Send a generic respone on behalf of a recipeint to the MessageBus.
        /// </summary>
        /// <param name="message">The routed message containing the message that triggered the response</param>
        public void PublishGenericResponse(RoutedMessage message)
        {
            _messageService.PublishGenericResponse(message);
        }

        /// <summary>
        ///     Send an error response on behalf of a receipent to the message bus.
        /// </summary>
        /// <param name="message">The routed message containing the message that triggered the repsonse</param>
        /// <param name="error">Error generated.</param>
        /// <remarks>
        ///     Generally used to indicate that the recipient was not able to process the OriginalMessageName in the RoutedMessage.
        /// </remarks>
        public void PublishGenericResponse(RoutedMessage message, Error error)
        {
            _messageService.PublishGenericResponse(message, error);
        }

        /// <summary>
        ///     Initiate a synchronous message on the MessageBus.
        /// </summary>
        /// <param name="message">Request message to send.</param>
        /// <returns>GenericMessage that came in response</returns>
        /// <exception cref="BasicReturnMessageException">When the module replied with a basic return</exception>
        /// <exception cref="TimeoutException">When the module does not responed to the message before the timeout.</exception>
        public GenericMessage PublishSynchronousMessage(RequestMessage message)
        {
            // This blocks the calling thread until a reply, a basic return or a timeout. Calling
            // it from an actor's receive handler stalls that actor's mailbox for the whole time.
            return _messageService.PublishSynchronousMessage(message);
        }

        /// <summary>
        ///     Initiate a synchronous message on the MessageBus.
        /// </summary>
        /// <param name="message">Request message to send.</param>
        /// <param name="timeout">Milliseconds to wait before this method throws a TimeoutException</param>
        /// <returns>GenericMessage that came in response</returns>
        /// <exception cref="BasicReturnMessageException">When the module replied with a basic return</exception>
        /// <exception cref="TimeoutException">When the module does not respond to the message before the timeout.</exception>
        public GenericMessage PublishSynchronousMessage(RequestMessage message, int timeout)
        {
            // The timeout is in milliseconds, and the message service enforces it.
            return _messageService.PublishSynchronousMessage(message, timeout);
        }

        /// <summary>
        ///     Initiate a synchronous generic request message on the MessageBus.
        /// </summary>
        /// <param name="message">Generic request message to send.</param>
        /// <returns>The GenericResponse message received in response to the generic request message.</returns>
        /// <exception cref="BasicReturnMessageException">When the module replied with a basic return</exception>
        /// <exception cref="TimeoutException">When the module does not respond to the message before the timeout.</exception>
        public GenericResponse PublishSynchronousMessage(RoutedMessage message)
        {
            // This blocks in the same way as the RequestMessage overloads.
            return _messageService.PublishSynchronousMessage(message);
        }

        /// <summary>
        ///     Initiate a synchronous generic request message on the MessageBus.
        /// </summary>
        /// <param name="message">Generic request message to send.</param>
        /// <param name="timeout">Milliseconds to wait before this method throws a TimeoutException</param>
        /// <returns>The GenericResponse message received in response to the generic request message.</returns>
        /// <exception cref="BasicReturnMessageException">When the module replied with a basic return</exception>
        /// <exception cref="TimeoutException">When the module does not respond to the message before the timeout.</exception>
        public GenericResponse PublishSynchronousMessage(RoutedMessage message, int timeout)
        {
            return _messageService.PublishSynchronousMessage(message, timeout);
        }

        /// <summary>
        ///     Creates a new Trace logger.
        /// </summary>
        /// <param name="name">The name of the new Logger.  This appears as the Message "Source" for a module."</param>
        /// <returns>An initialized Skyline Process Logger.</returns>
        public ITraceLogger MakeTraceLogger(string name)
        {
            // The gateway's own trace logger becomes the parent, so the new logger produces output
            // only while the gateway logger is enabled.
            return _processLogger.MakeTraceLogger(name, _traceLogger);
        }

        /// <summary>
        ///     Creates a new Trace logger with a specified parent.
        /// </summary>
        /// <param name="name">The name of the new Logger.  This appears as the Message "Source" for a module."</param>
        /// <param name="parent">The parent Logger that is used if this logger is enabled.</param>
        /// <remarks>
        ///     Tracing uses a hierarchy similar to the Namespaces for class methods.
        ///     The hierarchy is defined by the parent of a child.
        ///     For instance, a logger with the name "Foo" and no parent indicates that the
        ///     trace logger is a top level logger.  A logger named "Foo.Bar" with a parent logger of "Foo"
        ///     indicates that the "Foo.Bar" logger will only spawn output when the "Foo" logger is also enabled.
        /// </remarks>
        public ITraceLogger MakeTraceLogger(string name, ITraceLogger parent)
        {
            return _processLogger.MakeTraceLogger(name, parent);
        }

        /// <summary>
        ///     Suspends the current thread until the Process exits.
        /// </summary>
        /// <remarks>
        ///     Shutdown can be asynchronously invoked using the message bus service object if applicable.
        /// </remarks>
        public void AwaitTermination()
        {
            // Only the first waiter finds the event. It disposes it and sets it to null, so later
            // calls return at once, as do calls made after Dispose has already released the event.
            if (_shutdownEvent != null)
            {
                // The flag is set before waiting so that Dispose knows not to dispose the event
                // under a waiting thread.
                _awaitingTermination = true;
                _shutdownEvent.WaitOne();
                // The waiting thread owns disposal once it has been released.
                _shutdownEvent.Dispose();
                _shutdownEvent = null;
            }
        }

        /// <summary>
        ///     Releases the resources held by the Gateway.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Logic to properly cleanup Work and Instance queues, Process and Trace Logger, Message Service and shutdown event.
        /// </summary>
        /// <param name="disposing">Whether the Gateway is currently disposing</param>
        private void Dispose(bool disposing)
        {
            // The _disposed guard makes a second Dispose a no-op.
            if (disposing && !_disposed)
            {
                //Shutdown the subscriber (note skyline scheduling is still active and must be handled by the caller)
                _workSubscriber.Dispose();

                //Shutdown the messageService layer
                _messageService.Dispose();

                // The process logger is disposed after the bus layers, so they can still log while
                // shutting down.
                _processLogger.Dispose();

                //Notify anyone who is watching the end of the process.
                if (_shutdownEvent != null)
                {
                    // Set runs before any dispose, so a thread blocked in AwaitTermination is
                    // released and then disposes the event itself.
                    _shutdownEvent.Set();

                    //If someone is already waiting for the handle, they will dispose of it presently, otherwise 
                    // it's up to us.
                    if (!_awaitingTermination)
                    {
                        // No waiter exists, so the event is disposed here. A later
                        // AwaitTermination then sees null and returns without blocking.
                        _shutdownEvent.Dispose();
                        _shutdownEvent = null;
                    }
                }
                // This is set only on the disposing path. Nothing else checks it, so other methods
                // still run against disposed services.
                _disposed = true;
            }
        }

        /// <summary>
        ///     The MessageService object providing access to the MessageBus.
        /// </summary>
        private readonly MessageService _messageService;

        /// <summary>
        ///     The work queue subscriber.
        /// </summary>
        private readonly MessageSubscriber _workSubscriber;

        /// <summary>
        ///     The process logger that handles logging.
        /// </summary>
        private readonly ProcessLogger _processLogger;

        /// <summary>
        ///     The Trace logger that user applications will use.
        /// </summary>
        private readonly ITraceLogger _traceLogger;

        /// <summary>
        ///     Cached trace information used by Trace Logger.
        /// </summary>      
        private readonly TracePoint _traceInfo;

        /// <summary>
        ///     Event signalled when the Gateway is disposed.
        /// </summary>
        private ManualResetEvent _shutdownEvent;

        /// <summary>
        ///     Flag to indicate that we are waiting on a shutdown.
        /// </summary>
        private bool _awaitingTermination;

        /// <summary>
        ///    Flag to indicate that the class has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        ///     Name of queue to send replies back to. 
        /// </summary>
        private string ReplyToQueue
        {
            // The reply queue is the message service's full name. It is read on each access, not
            // cached.
            get { return _messageService.FullName; }
        }

        /// <summary>
        ///     Callback registry so a module can register for a broadcast.
        /// </summary>
        private readonly Dictionary<string, List<IActorRef>> _actorInstanceQueueCallbacks;

        /// <summary>
        ///     Callback registry so a module can register for all basic return messages.
        /// </summary>
        private readonly List<IActorRef> _actorBasicReturnCallbacks;

        /// <summary>
        ///     Callback registry so a module can register for a specific type of work message.
        /// </summary>
        private readonly Dictionary<string, List<IActorRef>> _actorWorkQueueCallbacks;
    }
}
