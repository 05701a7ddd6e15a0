namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Specific values for qvxLib.Request.CommandName that are processable by a Connector Host process.
    /// </summary>
    public static class CommonCommandNames
    {
        /// <summary>
        /// Get list of properties which will represent info about CONNECT statement in client.
        /// </summary>
        public const string GetConnectionInfo = "getConnectionInfo";

        /// <summary>
        /// Get the connection string using parameters from an Edit... Connect command
        /// </summary>
        public const string GetConnectionString = "getConnectionString";

        /// <summary>
        /// Get the databases available to be selected when the SDK Prerequisite is set to Database.
        /// </summary>
        public const string GetDatabases = "getDatabases";

        /// <summary>
        /// Used to get details on the available fields for a given table.
        /// </summary>
        public const string GetFields = "getFields";

        /// <summary>
        /// Get the owners available to be selected when the SDK Prerequisite is set to Owner.
        /// </summary>
        public const string GetOwners = "getOwners";

        /// <summary>
        /// Get properties of statement which will be used to extract the data in a LOAD statement.
        /// These include connection parameters, SQL statement and fields.
        /// </summary>
        public const string GetPreview = "getPreview";

        /// <summary>
        /// Used to retrieve list of tables that data can be selected from.
        /// </summary>
        public const string GetTables = "getTables";

        /// <summary>
        /// Used to retrieve list of tables from the owner/database defined in hierarchy format such as SCHEMA/OWNER/TABLENAME
        /// </summary>
        public const string GetTablesFromHierarchy = "getTablesFromHierarchy";

        /// <summary>
        /// Used to retrieve list of table descriptions if available
        /// </summary>
        public const string GetTableDescriptions = "getTableDescriptions";

        /// <summary>
        /// Get properties of statement which will define the next step of the SELECT wizard.
        /// These include a list of databases, class of item, tables and, finally, fields.
        /// </summary>
        public const string GetSelectInfo = "getSelectInfo";

        /// <summary>
        /// Used to retrieve info used in the "select" wizard user interface and subsequent script generation.
        /// </summary>
        public const string GetInputOptions = "getInputOptions";

        /// <summary>
        /// Execute a test connect
        /// </summary>
        public const string TestConnection = "testConnection";

        /// <summary>
        /// Get the authentication url.
        /// </summary>
        public const string GetAuthenticateUrl = "getAuthenticateUrl";

        /// <summary>
        /// Get the authentication token.
        /// </summary>
        public const string GetToken = "getToken";

        /// <summary>
        /// Get SQL statement of the SELECT wizard
        /// </summary>
        public const string GetSelectScript = "getSelectScript";

        /// <summary>
        /// Get the generated load script
        /// </summary>
        public const string GetGeneratedScript = "getGeneratedScript";

        /// <summary>
        /// Get the generated raw load script
        /// </summary>
        public const string GetRawScript = "getRawScript";

        /// <summary>
        /// Evaluate a property changed event 
        /// </summary>
        public const string EvaluatePropertyChange = "evaluatePropertyChange";

        /// <summary>
        /// Get the result of a custom command
        /// </summary>
        public const string ExecuteCommand = "executeCommand";

        /// <summary>
        /// Used to retrieve detailed json of builder
        /// </summary>
        public const string GetSelectJsonDoc = "getSelectJSONDoc";

        /// <summary>
        /// Used to retrieve directory and file information from a source file hosting provider.
        /// </summary>
        public const string GetDirectoryInfo = "getDirectoryInfo";

        /// <summary>
        /// Used to retrieve connector capabilities.
        /// </summary>
        public const string GetConnectorCapabilities = "getConnectorCapabilities";

        /// <summary>
        /// Used to retrieve table properties that are listed by left side of tables dialog.
        /// </summary>
        public const string GetGlobalTableProperties = "getGlobalTableProperties";

        /// <summary>
        /// Used to retrieve the available data sources list.
        /// </summary>
        public const string GetDataSources = "getDataSources";

        /// <summary>
        /// Used to retrieve the status of available data sources.
        /// </summary>
        public const string GetDataSourcesStatus = "getDataSourcesStatus";
    }
}
