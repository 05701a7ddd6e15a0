using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Class representing commands that want to implement converting arguments to <see cref="GetRawScriptCommandParameters"/>
    /// </summary>
    public class  GetRawScriptCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// Create command parameters based on arguments passed to the command
        /// </summary>
        /// <param name="connectionString">The Connections Settings information as retrieved from Set Script call</param>
        /// <param name="userId">The User ID for this command</param>
        /// <param name="credentialsConnectionString">The Connection Settings credentials as retrieved from Set Script call</param>
        /// <param name="userParameters">User Parameters passed with the command</param>
        /// <returns>Command parameters</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Index 0 must hold a JSON array of QueryBuilderInfo, and index 1 the select
            // properties. Fewer than two entries fail at these lines.
            var queryBuilderInfoListJson = userParameters[0];
            var selectPropertiesJson = CommandUtils.GetPropertiesFromUserParameters(userParameters, 1);

            List<QueryBuilderInfo> queryBuilderInfoList = JsonUtils.ParseJson<List<QueryBuilderInfo>>(queryBuilderInfoListJson);

            var customParameters = new Dictionary<string, object>();
            // Index 2 is optional. If it is absent or blank, an empty dictionary is passed on
            // rather than null.
            if (userParameters.Length > 2 && !string.IsNullOrWhiteSpace(userParameters[2]))
            {
                var customParametersProp = CommandUtils.GetPropertiesFromUserParameters(userParameters, 2);
                if (customParametersProp != null)
                {
                    // Dictionary.Add throws on a repeated property name, so the custom parameters
                    // must have unique names.
                    customParametersProp.ForEach(prop => customParameters.Add(prop.Name, prop.Value));
                }
            }

            return new GetRawScriptCommandParameters(connectionString, userId, credentialsConnectionString, selectPropertiesJson, customParameters, queryBuilderInfoList);
        }
    }
}
