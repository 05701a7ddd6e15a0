namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Thrown when the string used as input in the query parse command fails to be parsed.
    /// </summary>
    public class QueryParseException : UserNotificationException
    {
        /// <summary>
        /// Message is the short caption; detailMessage carries the parser's longer explanation.
        /// </summary>
        public QueryParseException(string message, string detailMessage) : base(message, detailMessage)
        {
        }
    }
}
