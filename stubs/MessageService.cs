// Stand-in for the message bus connection of the message bus library, which no registry serves:
// every service in the process shares one in-process bus. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Exceptions;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    ///     The bus that every service of the process shares: it hands each message to the callbacks
    ///     registered for its type and each reply to the caller waiting for it.
    /// </summary>
    internal static class InProcessBus
    {
        private static readonly List<Tuple<object, Type, Action<GenericMessage>>> Callbacks = new List<Tuple<object, Type, Action<GenericMessage>>>();
        private static readonly Dictionary<string, TaskCompletionSource<GenericMessage>> Waiters = new Dictionary<string, TaskCompletionSource<GenericMessage>>();

        public static void Subscribe(object owner, Type messageType, Action<GenericMessage> callback)
        {
            lock (Callbacks)
            {
                Callbacks.Add(Tuple.Create(owner, messageType, callback));
            }
        }

        public static void Unsubscribe(object owner)
        {
            lock (Callbacks)
            {
                Callbacks.RemoveAll(c => c.Item1 == owner);
            }
        }

        /// <summary>
        ///     Delivers the message; returns whether a callback or a waiting caller took it.
        /// </summary>
        public static bool Publish(MessageBase message, bool isReply)
        {
            var generic = new GenericMessage(message);
            bool answered = false;
            if (isReply)
            {
                lock (Waiters)
                {
                    TaskCompletionSource<GenericMessage> waiter;
                    answered = message.CorrelationId != null && Waiters.TryGetValue(message.CorrelationId, out waiter) && waiter.TrySetResult(generic);
                }
            }

            List<Action<GenericMessage>> takers;
            lock (Callbacks)
            {
                takers = Callbacks.Where(c => c.Item2 == message.GetType()).Select(c => c.Item3).ToList();
            }
            takers.ForEach(callback => callback(generic));
            return answered || takers.Any();
        }

        /// <summary>
        ///     Publishes the message and blocks until the reply with its correlation id arrives.
        /// </summary>
        public static GenericMessage PublishAndWait(MessageBase message, int timeout)
        {
            message.CorrelationId = message.CorrelationId ?? Guid.NewGuid().ToString();
            var waiter = new TaskCompletionSource<GenericMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Waiters)
            {
                Waiters[message.CorrelationId] = waiter;
            }
            try
            {
                if (!Publish(message, false))
                {
                    throw new BasicReturnMessageException(string.Format("No service takes {0}", message.GetType().Name));
                }
                if (!waiter.Task.Wait(timeout))
                {
                    throw new TimeoutException(string.Format("No reply to {0} within {1} ms", message.GetType().Name, timeout));
                }
                return waiter.Task.Result;
            }
            finally
            {
                lock (Waiters)
                {
                    Waiters.Remove(message.CorrelationId);
                }
            }
        }
    }

    /// <summary>
    ///     The work-queue side of a service's connection to the bus.
    /// </summary>
    public class MessageSubscriber : IDisposable
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="queueName">Name of the service's queue</param>
        public MessageSubscriber(string queueName)
        {
            FullName = queueName;
        }

        /// <summary>
        ///     Name of the queue that replies are sent back to.
        /// </summary>
        public string FullName { get; private set; }

        /// <summary>
        ///     Hands every published message of the given type to the callback.
        /// </summary>
        /// <param name="messageType">Type of message</param>
        /// <param name="callback">Callback that gets the message</param>
        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            InProcessBus.Subscribe(this, messageType, callback);
        }

        /// <summary>
        ///     Removes this connection's callbacks from the bus.
        /// </summary>
        public void Dispose()
        {
            InProcessBus.Unsubscribe(this);
        }
    }

    /// <summary>
    ///     A service's connection to the bus.
    /// </summary>
    public sealed class MessageService : MessageSubscriber
    {
        private const int DefaultTimeoutMilliseconds = 1000;
        private Action<GenericMessage> _basicReturnCallback;

        /// <summary>
        ///     Connects to the bus; the in-process bus connects at once, so the timeout is never reached.
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <param name="instanceName">Instance of the service, or null</param>
        /// <param name="connectionTimeoutMilliseconds">Time allowed to connect</param>
        public MessageService(string serviceName, string instanceName, int connectionTimeoutMilliseconds)
            : base(instanceName == null ? serviceName : serviceName + "." + instanceName)
        {
            ServiceManager.Start();
        }

        /// <summary>
        ///     Sets the callback that gets mandatory messages that no service takes; it replaces the earlier one.
        /// </summary>
        /// <param name="callback">Callback that gets the returned message</param>
        public void RegisterBasicReturnCallback(Action<GenericMessage> callback)
        {
            _basicReturnCallback = callback;
        }

        /// <summary>
        ///     Publishes a request.
        /// </summary>
        /// <param name="message">The request</param>
        /// <param name="mandatory">Whether the request comes back when no service takes it</param>
        public void PublishRequest(RequestMessage message, bool mandatory)
        {
            PublishMandatory(message, mandatory);
        }

        /// <summary>
        ///     Publishes a routed message.
        /// </summary>
        /// <param name="message">The routed message</param>
        /// <param name="mandatory">Whether the message comes back when no service takes it</param>
        public void PublishRoutedMessage(RoutedMessage message, bool mandatory)
        {
            PublishMandatory(message, mandatory);
        }

        /// <summary>
        ///     Publishes a response.
        /// </summary>
        /// <param name="message">The response</param>
        public void PublishResponse(ResponseMessage message)
        {
            InProcessBus.Publish(message, true);
        }

        /// <summary>
        ///     Publishes a broadcast.
        /// </summary>
        /// <param name="message">The broadcast</param>
        public void PublishBroadcast(BroadcastMessage message)
        {
            InProcessBus.Publish(message, false);
        }

        /// <summary>
        ///     Publishes the answer to a routed message.
        /// </summary>
        /// <param name="message">The routed message answered</param>
        public void PublishGenericResponse(RoutedMessage message)
        {
            PublishGenericResponse(message, null);
        }

        /// <summary>
        ///     Publishes the answer to a routed message with an error.
        /// </summary>
        /// <param name="message">The routed message answered</param>
        /// <param name="error">The error, or null</param>
        public void PublishGenericResponse(RoutedMessage message, Error error)
        {
            InProcessBus.Publish(new GenericResponse { CorrelationId = message.CorrelationId, Error = error }, true);
        }

        /// <summary>
        ///     Publishes a request and waits up to a second for the response.
        /// </summary>
        /// <param name="message">The request</param>
        /// <returns>The response</returns>
        public GenericMessage PublishSynchronousMessage(RequestMessage message)
        {
            return PublishSynchronousMessage(message, DefaultTimeoutMilliseconds);
        }

        /// <summary>
        ///     Publishes a request and waits for the response.
        /// </summary>
        /// <param name="message">The request</param>
        /// <param name="timeout">Milliseconds to wait</param>
        /// <returns>The response</returns>
        public GenericMessage PublishSynchronousMessage(RequestMessage message, int timeout)
        {
            return InProcessBus.PublishAndWait(message, timeout);
        }

        /// <summary>
        ///     Publishes a routed message and waits up to a second for its generic response.
        /// </summary>
        /// <param name="message">The routed message</param>
        /// <returns>The generic response</returns>
        public GenericResponse PublishSynchronousMessage(RoutedMessage message)
        {
            return PublishSynchronousMessage(message, DefaultTimeoutMilliseconds);
        }

        /// <summary>
        ///     Publishes a routed message and waits for its generic response.
        /// </summary>
        /// <param name="message">The routed message</param>
        /// <param name="timeout">Milliseconds to wait</param>
        /// <returns>The generic response</returns>
        public GenericResponse PublishSynchronousMessage(RoutedMessage message, int timeout)
        {
            return (GenericResponse)InProcessBus.PublishAndWait(message, timeout).Message;
        }

        private void PublishMandatory(MessageBase message, bool mandatory)
        {
            if (!InProcessBus.Publish(message, false) && mandatory && _basicReturnCallback != null)
            {
                _basicReturnCallback(new GenericMessage(message));
            }
        }
    }
}
