/*
 * Turns the positional user parameter array into a GetGeneratedScriptCommandParameters. Index 0
 * holds the query builder selections as JSON, index 1 optional select properties as JSON, index 2
 * the query string, and index 3 an optional mode flag. The parsed select properties are kept both
 * as a list and as a name-to-value dictionary.
 */
using System;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Factories;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Factory implementation for creating GetGeneratedScriptCommandParameters
    /// </summary>
    public class GetGeneratedScriptCommandParametersFactory : ICommandParametersFactory
    {
        #region ICommandParametersFactory Methods

        /// <summary>
        /// Creates an instance of GetGeneratedScriptCommandParameters
        /// </summary>
        /// <param name="connectionString">Json - formatted string containing the current connection setting</param>
        /// <param name="userId">Current user identifier</param>
        /// <param name="credentialsConnectionString">Json formatted string contining credentials connection settings </param>
        /// <param name="userParameters">User input parameters</param>
        /// <returns>GetGeneratedScriptCommandParameters with set values</returns>
        public ICommandRequestParameters Create(string connectionString, string userId,
            string credentialsConnectionString, string[] userParameters)
        {
            var queryBuilderInfoListJson = userParameters[0];

            var customParameters = new Dictionary<string, string>();
            // Read without a length check, so the array must hold at least three entries.
            string qs = userParameters[2];
            List<Property> selProperties = null;

            if (userParameters.Length > 1 && !string.IsNullOrWhiteSpace(userParameters[1]))
            {
                selProperties = JsonUtils.ParseJson<List<Property>>(userParameters[1]);

                if (selProperties != null)
                {
                    // A second property with the same Name throws, because Dictionary.Add rejects
                    // duplicate keys.
                    selProperties.ForEach((prop) => customParameters.Add(prop.Name, prop.Value));
                }
            }

            var forQDL = false;
            if (userParameters.Length > 3 && !string.IsNullOrWhiteSpace(userParameters[3]))
            {
                // Ordinal, case-sensitive substring test: "QDL" or "forQDL" sets the flag, while
                // "qdl" does not.
                forQDL = userParameters[3].Contains("QDL");
            }

            var queryBuilderInfoList = JsonUtils.ParseJson<List<QueryBuilderInfo>>(queryBuilderInfoListJson);
            // selProperties stays null when index 1 is blank or parses to null, and
            // GetGeneratedScriptCommand then treats it as an empty list.
            return new GetGeneratedScriptCommandParameters(connectionString, userId, credentialsConnectionString,
                customParameters, selProperties, qs, queryBuilderInfoList, forQDL);
        }

        #endregion
    }
}
