/*
 * Builds GetInputOptionsCommandParameters from positional user parameters. Index 0 holds the
 * select properties as JSON, index 1 the property name, index 2 the table key, and index 3 an
 * optional JSON connection description.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetInputOptionsCommandParametersFactory : ICommandParametersFactory
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public GetInputOptionsCommandParametersFactory(IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            List<Property> selectProperties = null;
            // Each missing position gives null, and a null userParameters array gives null for all
            // three.
            string selectPropertiesJson = userParameters != null && userParameters.Length >= 1 ? userParameters[0] : null;
            string propertyName = userParameters != null && userParameters.Length >= 2 ? userParameters[1] : null;
            string tableKey = userParameters != null && userParameters.Length >= 3 ? userParameters[2] : null;

            string providedConnectionString = connectionString;
            // The JSON at index 3 is used only when no connection string was passed and the entry
            // is non-empty. It is parsed into connection properties and rewritten as a connection
            // string, so a passed connection string always takes priority.
            if (string.IsNullOrEmpty(providedConnectionString) && userParameters != null && userParameters.Length >= 4 && !string.IsNullOrEmpty(userParameters[3]))
            {
                // Convert list pane provided connectionstring to a Garvovex connectionstring
                providedConnectionString = this.connectionPropertiesFactory.CreateFromJson(userParameters[3]).ToGarvovexConnectionString(true);
            }

            // The select properties JSON is parsed into a list, which is stored as parsed.
            selectProperties = JsonUtils.ParseJson<List<Property>>(selectPropertiesJson);

            return new GetInputOptionsCommandParameters(providedConnectionString, userId, credentialsConnectionString, selectProperties, propertyName, tableKey);
        }

    }
}
