namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator
{
    /// <summary>
    /// Enum for feedback when sending events.
    /// </summary>
    public enum QvxCommandProxyFeedback
    {
        /// <summary>
        /// Continue processing event.
        /// </summary>
        Continue = 0, // just continue processing.
        /// <summary>
        /// Don't process the event.
        /// </summary>
        DontProcess = 1, // don't process anything else. 
        /// <summary>
        /// Process the modified request.
        /// </summary>
        UseModifiedRequest = 2, // modified request added into event. Other actions should do the modifying, but are not required.
        /// <summary>
        /// Use the prepared reply.
        /// </summary>
        UsePreparedReply = 3 // reply made before qvxCommandProxy was called. (Can be made by other actions). To use - modify response in given event.
    }
}
