using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Parameters for the GetSelectScriptCommand
    /// </summary>
    /// <seealso cref="Garvovex.Connectors.SDK.Common.Commands.ICommandRequestParameters"/>
    [DataContract]
    public class GetSelectScriptCommandParameters : CommandParametersBase
    {
        #region Constructors

        /// <summary>
        /// Initializes GetSelectScriptCommandParameters with the given connection configuration and selected table
        /// </summary>
        /// <param name="connectionString">A json string containig the connection settings</param>
        /// <param name="userId">Current user identifier</param>
        /// <param name="credentialsConnectionString">Json formatted string contining credentials connection settings </param>
        /// <param name="selectProperties">Collection of properties to be sent to metadata command</param>
        /// <param name="globalTableProperties">Collection of global table properties</param>
        /// <param name="customParameters">Collection of custom properties</param>
        /// <param name="queryBuilderInfoList">Collection of table selections information to build the script</param>
        /// <param name="connectionName">Full connection string</param>
        public GetSelectScriptCommandParameters(string connectionString, string userId,
            string credentialsConnectionString, List<Property> selectProperties, List<Property> globalTableProperties,
            Dictionary<string, object> customParameters, List<QueryBuilderInfo> queryBuilderInfoList, string connectionName)
            : base(connectionString, userId, credentialsConnectionString)
        {
            // The connection name is serialized under the key "connectionNamee", so clients have
            // to read that spelling.
            GlobalTableProperties = globalTableProperties;
            SelectProperties = selectProperties;
            CustomParameters = customParameters;
            QueryBuilderInfoList = queryBuilderInfoList;
            ConnectionName = connectionName;
        }

        #endregion

        /// <summary>
        /// Receives whatever the factory passes in this position, which may not match the name; see
        /// the factory's argument order.
        /// </summary>
        [DataMember(Name = "globalTableProperties")]
        public List<Property> GlobalTableProperties { get; internal set; }

        [DataMember(Name = "selectProperties")]
        public List<Property> SelectProperties { get; internal set; }

        [DataMember(Name = "customParameters")]
        public Dictionary<string, object> CustomParameters { get; internal set; }

        [DataMember(Name = "queryBuilderInfoList")]
        public List<QueryBuilderInfo> QueryBuilderInfoList { get; internal set; }

        [DataMember(Name = "connectionNamee")]
        public string ConnectionName { get; internal set; }
    }
}
