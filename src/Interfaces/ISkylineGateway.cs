using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Loggers;

namespace NationalInstruments.Skyline.AkkaUtilities.Interfaces
{
    /// <summary>
    /// Gateway responsible for using DeviceNetInterface and passing messages over it.
    /// </summary>
    public interface ISkylineGateway
    {
        #region Registers
        /// <summary>
        /// Registers a basic return message associated with the MessageName, Module, and Instance of the message.
        /// </summary>
        /// <param name="actorRef">The actor to send messages to.</param>
        void RegisterBasicReturnMessage(IActorRef actorRef);
        /// <summary>
        /// Registers an instance message.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="messageName">The name of the message.</param>
        /// <param name="actorRef">The actor to send messages to.</param>
        void RegisterInstanceMessage<T>(string messageName, IActorRef actorRef) where T : MessageBase;
        /// <summary>
        /// Registers an instance message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        /// <param name="callback">The callback to receive the instance message.</param>
        void RegisterInstanceMessage(Type messageType, Action<GenericMessage> callback);
        /// <summary>
        /// Register work message between IPoolActor and RouterActor
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="messageName">Thename of the message</param>
        /// <param name="actorRef">Pool actor reference to send messages to</param>
        void RegisterWorkMessage<T>(string messageName, IActorRef actorRef) where T : MessageBase;
        /// <summary>
        /// Register work message between Pool Actor and Router Actor.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        /// <param name="callback">The callback to receive the instance message.</param>
        void RegisterWorkMessage(Type messageType, Action<GenericMessage> callback);

        /// <summary>
        /// Unregister from all subscriptions from gateway.
        /// </summary>
        /// <param name="actorRef">The ActorRef to unsubscribe from gateway.</param>
        void UnregisterActor(IActorRef actorRef);
        #endregion

        #region Publish
        /// <summary>
        /// Publishes a request message to the message bus that will be sent to the appropriate service/module/instance.
        /// </summary>
        /// <param name="message">The request being sent.</param>
        /// <param name="correlationId">The id used to correlate the request with a response or responses.</param>
        void PublishRequest(RequestMessage message, string correlationId);

        /// <summary>
        /// Publishes a response message to the message bus that will be sent to the appropriate service/module/instance.
        /// </summary>
        /// <param name="message">The response to send.</param>
        void PublishResponse(ResponseMessage message);

        /// <summary>
        /// Publishes a generic message to the message bus that will be sent to the appropriate service/module/instance.
        /// </summary>
        /// <param name="message">The message to send.</param>
        void PublishRoutedMessage(RoutedMessage message);

        /// <summary>
        /// Publishes a broadcast message to message bus such that all listening subscribers receive it without knowing the receiver.
        /// </summary>
        /// <param name="message">The message to broadcast</param>
        void PublishBroadcast(BroadcastMessage message);

        /// <summary>
        /// Publishes a generic response to the message bus that will be sent to the appropriate service/module/isntance.
        /// </summary>
        /// <param name="message">The response to send</param>
        void PublishGenericResponse(RoutedMessage message);

        /// <summary>
        /// Publishes a generic response to the message bus that will be sent to the appropriate service/module/isntance.
        /// </summary>
        /// <param name="message">The response to send</param>
        /// <param name="error">Error if any that occurred while publishing the message</param>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        void PublishGenericResponse(RoutedMessage message, Error error);
        #endregion

        #region Post
        /// <summary>
        /// Publishes a request to the Message Bus, blocking the caller thread until a message is sent back or a default timeout of a second occurs.
        /// </summary>
        /// <param name="message">The request being sent.</param>
        /// <returns>The <see cref="GenericMessage"/> for the message sent back.</returns>
        GenericMessage PublishSynchronousMessage(RequestMessage message);

        /// <summary>
        /// Publishes a request to the Message Bus, blocking the caller thread until a message is sent back or a timeout occurs.
        /// </summary>
        /// <param name="message">The request being sent.</param>
        /// <param name="timeout">The timeout in milliseconds for a response.</param>
        /// <returns>The <see cref="GenericMessage"/> for the message sent back.</returns>
        GenericMessage PublishSynchronousMessage(RequestMessage message, int timeout);

        /// <summary>
        /// Publishes an information message to Message Bus, blocking the calling thread until a message is sent back or for a specific timeout.
        /// </summary>
        GenericResponse PublishSynchronousMessage(RoutedMessage message);

        /// <summary>
        /// Publishes an information message to Message Bus, blocking the calling thread until a message is sent back or for a specific timeout.
        /// </summary>
        GenericResponse PublishSynchronousMessage(RoutedMessage message, int timeout);
        #endregion

        #region Logging
        /// <summary>
        /// Called to generate an ITraceLogger instance.
        /// </summary>
        /// <param name="name">The name for the current instance for scope reference.</param>
        /// <returns>An ITraceLogger instance with the appropriate attributes set.</returns>
        ITraceLogger MakeTraceLogger(string name);
        /// <summary>
        /// Called to generate an ITraceLogger instance.
        /// </summary>
        /// <param name="name">The name for the current instance for scope reference.</param>
        /// <param name="parent">The parent trace logger to pull settings from.</param>
        /// <returns></returns>
        ITraceLogger MakeTraceLogger(string name, ITraceLogger parent);
        #endregion

        /// <summary>
        /// Block thread until all services have acknowledged they are ready to terminate.
        /// </summary>
        void AwaitTermination();
    }
}
