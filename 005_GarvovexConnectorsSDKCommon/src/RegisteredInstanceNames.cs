namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Provides string constants for registered instance names used with Container.ResolveNamed
    /// </summary>
    public static class RegisteredInstanceNames
    {
        /// <summary>
        /// Registered instance name Connector Id
        /// </summary>
        public const string ConnectorId = "ConnectorId";

        /// <summary>
        /// Registered instance name Connector Metadata
        /// </summary>
        public const string ConnectorMetadata = "ConnectorMetadata";

        /// <summary>
        /// Registered instance name SelectBuilderDialog
        /// </summary>
        public const string SelectBuilderDialog = "SelectBuilderDialog";

        /// <summary>
        /// Registered instance name ConnectionDialog
        /// </summary>
        public const string ConnectionDialog = "ConnectionDialog";
    }
}
