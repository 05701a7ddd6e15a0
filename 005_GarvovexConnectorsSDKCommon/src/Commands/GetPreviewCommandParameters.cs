/*
 * Turns positional user parameters for a preview request into a named parameters dictionary and
 * wraps it with the connection, user and credentials strings. Positions 0 to 6 map to database,
 * owner, table, tableKey, tableProperties, selectProperties and tableLoadProperties, and missing
 * positions become null. The JSON at position 5 is also parsed as custom select properties, from
 * which database and owner are filled in when their own positions are blank.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// GetPreview factory
    /// </summary>
    public class GetPreviewCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// Create Command Parameters from raw strings (connection string, user id, credentials connection string and a list of user parameters)
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="userId"></param>
        /// <param name="credentialsConnectionString"></param>
        /// <param name="userParameters"></param>
        /// <returns></returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString,
            string[] userParameters)
        {
            // Example: ["sales", "", "orders"] gives database "sales", owner "", table "orders"
            // and null for the remaining four keys.
            var parametersDictionary = GetParametersDictionary(
                new[]
                {
                    "database",
                    "owner",
                    "table",
                    "tableKey",
                    "tableProperties",
                    "selectProperties",
                    "tableLoadProperties"
                }, userParameters);

            // Get custom property parameters
            var customSelectProperties = CommandUtils.GetPropertiesFromUserParameters(userParameters, 5);
            // Matched database and owner properties are removed only from this parsed list; the
            // "selectProperties" string in the dictionary still contains them.
            if (customSelectProperties != null)
            {
                CommandUtils.ExtractPropertyIfNeeded(customSelectProperties, parametersDictionary, "database");
                CommandUtils.ExtractPropertyIfNeeded(customSelectProperties, parametersDictionary, "owner");
            }

            return new GetPreviewCommandParameters(connectionString, userId, credentialsConnectionString,
                                parametersDictionary);
        }
        /// <summary>
        /// Relies on ToDictionary calling the value selector once per name, in array order, so the
        /// shared counter pairs the n-th name with the n-th parameter. userParameters must not be
        /// null.
        /// </summary>
        private IDictionary<string, object> GetParametersDictionary(IEnumerable<string> propertyNames,
            string[] userParameters)
        {
            var parameterIndex = 0;
            return propertyNames.ToDictionary<string, string, object>(p => p, p =>
            {
                if (parameterIndex >= userParameters.Length)
                {
                    return null;
                }
                return userParameters[parameterIndex++];
            });
        }
    }

    /// <summary>
    /// GetPreview Command Parameters
    /// </summary>
    [DataContract]
    public class GetPreviewCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="userId"></param>
        /// <param name="credentialsConnectionString"></param>
        /// <param name="parametersDictionary"></param>
        public GetPreviewCommandParameters(string connectionString, string userId, string credentialsConnectionString, IDictionary<string, object> parametersDictionary)
            : base(connectionString, userId, credentialsConnectionString)
        {
            ParametersDictionary = parametersDictionary;
        }

        /// <summary>
        /// Parameter Dictionary
        /// </summary>
        [DataMember(Name = "parametersDictionary")]
        public IDictionary<string, object> ParametersDictionary { get; set; }

        /// <summary>
        /// Same positional mapping as the factory's helper, except that an out-of-range position
        /// yields an empty string instead of null.
        /// </summary>
        private IDictionary<string, object> GetParametersDictionary(IEnumerable<string> propertyNames,
            string[] userParameters)
        {
            var parameterIndex = 0;
            return propertyNames.ToDictionary<string, string, object>(p => p, p =>
            {
                if (parameterIndex >= userParameters.Length)
                {
                    return string.Empty;
                }
                return userParameters[parameterIndex++];
            });
        }
    }
}
