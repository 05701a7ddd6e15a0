/*
 * Exception that pairs a message with an InvalidConnectAndSelectReason, which every constructor
 * stores in the read-only Reason property.
 */
using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    public class InvalidConnectAndSelectException : Exception
    {
        public InvalidConnectAndSelectReason Reason { get; }

        /// <summary>
        /// Use when an InvalidConnectAndSelect exception occurs that should be handled by an InfoMessagetBox
        /// </summary>
        public InvalidConnectAndSelectException(string message, InvalidConnectAndSelectReason reason)
            : base(message)
        {
            Reason = reason;
        }

        public InvalidConnectAndSelectException(Exception innerException, string message, InvalidConnectAndSelectReason reason)
            : base(message, innerException)
        {
            Reason = reason;
        }

        /// <summary>
        /// Reuses the inner exception's message, so a wrapped error reads the same as the original;
        /// it is reachable only through Wrap.
        /// </summary>
        private InvalidConnectAndSelectException(Exception innerException, InvalidConnectAndSelectReason reason)
            : base(innerException.Message, innerException)
        {
            Reason = reason;
        }

        /// <summary>
        /// Reason defaults to None when the caller gives none; a null exception fails when its
        /// Message is read.
        /// </summary>
        public static InvalidConnectAndSelectException Wrap(Exception exception, InvalidConnectAndSelectReason reason = InvalidConnectAndSelectReason.None)
        {
            return new InvalidConnectAndSelectException(exception, reason);
        }
    }
}
