using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetSelectScriptCommandParametersFactory : ICommandParametersFactory
    {
        #region ICommandParametersFactory Methods

        /// <summary>
        /// Creates an instance of GetSelectScriptCommandParameters for the specified connection settings and selected table.
        /// </summary>
        /// <param name="connectionString">Json - formatted string containing the current connection settings</param>
        /// <param name="userId">Current user identifier</param>
        /// <param name="credentialsConnectionString">Json formatted string contining credentials connection settings </param>
        /// <param name="userParameters">User input parameters</param>
        /// <returns>GetSelectScriptCommandParameters with set values</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Expected layout: [0] the selection JSON, [1] custom parameters, [2] global table
            // properties, [4] connection name; index 3 is not read, and [0] is indexed directly,
            // so an empty array throws.
            var queryBuilderInfoListJson = userParameters[0];

            var customParameters = CommandUtils.GetPropertiesFromUserParameters(userParameters, 1);
            var globalTableProperties = CommandUtils.GetPropertiesFromUserParameters(userParameters, 2);
            var connectionName = CommandUtils.GetUserParameter(userParameters, 4);

            var queryBuilderInfoList = JsonUtils.ParseJson<List<QueryBuilderInfo>>(queryBuilderInfoListJson);
            // The table properties dictionary always starts empty and goes into the constructor's
            // custom parameters slot.
            var tablePropertiesDictionary = new Dictionary<string, object>();

            // The arguments line up with the constructor's parameters by position, not by name:
            // global properties fill selectProperties and custom parameters fill
            // globalTableProperties.
            return new GetSelectScriptCommandParameters(connectionString, userId, credentialsConnectionString, globalTableProperties, customParameters, tablePropertiesDictionary,
                queryBuilderInfoList, connectionName);
        }

        #endregion
    }
}
