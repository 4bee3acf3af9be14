// Stand-in for the message types of the message bus library, which no registry serves.
// Written from what the project's code calls; see README.md.
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    ///     Base of every message carried on the bus.
    /// </summary>
    public abstract class MessageBase
    {
        /// <summary>
        ///     Tag by which a reply is matched to the message that asked for it.
        /// </summary>
        public string CorrelationId { get; set; }
    }

    /// <summary>
    ///     A request sent to the service that handles its type.
    /// </summary>
    public abstract class RequestMessage : MessageBase
    {
    }

    /// <summary>
    ///     A reply to a request; it carries the request's correlation id.
    /// </summary>
    public abstract class ResponseMessage : MessageBase
    {
    }

    /// <summary>
    ///     A message routed to the service that handles its type; it is answered with a <see cref="GenericResponse"/>.
    /// </summary>
    public abstract class RoutedMessage : MessageBase
    {
    }

    /// <summary>
    ///     A message that every listening service receives.
    /// </summary>
    public abstract class BroadcastMessage : MessageBase
    {
    }

    /// <summary>
    ///     An error reported back for a routed message.
    /// </summary>
    public sealed class Error
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="message">What went wrong</param>
        public Error(string message)
        {
            Message = message;
        }

        /// <summary>
        ///     What went wrong.
        /// </summary>
        public string Message { get; private set; }
    }

    /// <summary>
    ///     The answer to a routed message, with the error if the recipient could not process it.
    /// </summary>
    public sealed class GenericResponse : MessageBase
    {
        /// <summary>
        ///     Error reported by the recipient, or null.
        /// </summary>
        public Error Error { get; set; }
    }

    /// <summary>
    ///     A message as it arrives from the bus.
    /// </summary>
    public sealed class GenericMessage
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="message">The message carried</param>
        public GenericMessage(MessageBase message)
        {
            Message = message;
            MessageName = message.GetType().Name;
        }

        /// <summary>
        ///     The name of the type of the message carried.
        /// </summary>
        public string MessageName { get; private set; }

        /// <summary>
        ///     The message carried.
        /// </summary>
        public MessageBase Message { get; private set; }
    }
}

namespace NationalInstruments.Skyline.MessageBus.Exceptions
{
    /// <summary>
    ///     Thrown when a synchronous message comes back because no service takes it.
    /// </summary>
    public sealed class BasicReturnMessageException : Exception
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="message">Description of the returned message</param>
        public BasicReturnMessageException(string message) : base(message)
        {
        }
    }
}
