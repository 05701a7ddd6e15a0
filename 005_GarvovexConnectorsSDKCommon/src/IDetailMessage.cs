namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Provides detail string for exceptions
    /// </summary>
    public interface IDetailMessage
    {
        /// <summary>
        /// Used to provide the TypeScript client with additional detail in case of exception with "JavaScript" message type
        /// on more structured or sizeable content (for example a stack trace).
        /// </summary>
        string DetailMessage { get; }
    }
}
