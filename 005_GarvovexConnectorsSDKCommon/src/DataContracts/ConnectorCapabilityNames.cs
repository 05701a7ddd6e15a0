namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// Provides string constants naming the possible connectors capabilities.
    /// </summary>
    public static class ConnectorCapabilityNames
    {
        /// <summary>
        /// Capability string for raw filter capability of connector.
        /// </summary>
        public const string RowFilterRaw = "RowFilterRawCapability";

        /// <summary>
        /// Capability string for row count capability of connector.
        /// </summary>
        public const string RowCount = "RowCountCapability";

        /// <summary>
        /// Capability string for script generation
        /// </summary>
        public const string ScriptGeneration = "ScriptGeneration";

        /// <summary>
        /// Capability string for NotInAddData
        /// </summary>
        public const string NotInAddData = "NotInAddData";

        /// <summary>
        /// Capability string for RequireConnectionName
        /// </summary>
        public const string RequireConnectionName = "RequireConnectionName";

        /// <summary>
        /// Capability string for analytic connector
        /// </summary>
        public const string AnalyticConnector = "analyticConnector";

        /// <summary>
        /// Capability string for data sources list polling mechanism
        /// </summary>
        public const string DataSourceStatusUpdate = "dataSourceStatusUpdate";
    }
}
