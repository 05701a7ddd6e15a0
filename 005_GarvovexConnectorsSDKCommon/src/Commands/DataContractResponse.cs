/*
 * Defines the serializable request and response shapes that the connector commands exchange. A
 * request carries only a method name. The response base carries a success flag and a session id.
 * Info adds a message and detail message on top of that base. InternalError has no DataMember
 * attribute, so data contract serialization leaves it out of the wire form, and it stays an
 * in-process flag.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class DataContractRequest
    {
        [DataMember(Name = "method")]
        public string Method { get; set; }
    }

    [DataContract]
    public class DataContractResponse
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        public bool InternalError { get; set; }
        
        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }
    }

    [DataContract]
    public class Info : DataContractResponse
    {
        public Info(string message, string detailMessage, bool success)
            : this(message, detailMessage, success, internalError: false)
        {
        }

        public Info(string message, bool success)
            : this(message, null, success, internalError: false)
        {
        }

        public Info(string message)
            : this(message, null, true, false)
        {
        }

        /// <summary>
        /// The three shorter constructors all chain here with internalError false. The one-argument
        /// form also sets success true with no detail message.
        /// </summary>
        public Info(string message, string detailMessage, bool success, bool internalError)
        {
            Message = message;
            DetailMessage = detailMessage;
            Success = success;
            InternalError = internalError;
        }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "detailMessage")]
        public string DetailMessage { get; set; }
    }
}
