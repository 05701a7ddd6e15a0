using System;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Thrown where a request must be answered with the carried reply as it is.
    /// </summary>
    public class QvxPleaseSendReplyException : Exception
    {
        public QvxPleaseSendReplyException(QvxResult result, string message) : base(message)
        {
            QvxReply = new QvxReply(result, null, message);
        }

        public QvxReply QvxReply { get; private set; }
    }

    public class QvxMalformedPacketException : Exception
    {
        public QvxMalformedPacketException(string message) : base(message)
        {
        }
    }
}
