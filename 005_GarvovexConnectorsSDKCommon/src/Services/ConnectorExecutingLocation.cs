namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Indicates from which location connector is running.
    /// </summary>
    public enum ConnectorExecutingLocation
    {
        /// <summary>
        /// Connector Execution Location Program Files
        /// </summary>
        ProgramFiles,

        /// <summary>
        /// Connector Execution Location User Profile
        /// </summary>
        UserProfile,

        /// <summary>
        /// Connector Execution Location Unknown
        /// </summary>
        Unknown
    }
}
