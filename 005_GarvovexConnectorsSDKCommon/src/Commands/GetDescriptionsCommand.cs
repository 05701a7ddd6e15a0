/*
 * Returns table descriptions as a name-to-text dictionary. Execute reads the request as
 * GetTablesCommandParameters, builds ConnectionProperties, and asks the connector metadata service
 * which select prerequisite the connection's set key needs. It clears the database and owner
 * entries that the prerequisite does not use and builds GetTableMetadataParameters from the edited
 * dictionary and the select properties. It then delegates to the metadata service, which must
 * implement ITableDescriptionsService.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetDescriptionsCommand : IConnectorCommand, IMetadataCache
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        /// <summary>
        /// Holds the TableInfoCacheService given to the constructor. It has a public setter, so it
        /// can be replaced after construction.
        /// </summary>
        public TableInfoCacheService CacheService { get; set; }

        public GetDescriptionsCommand(ISourceMetadataService metadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory,
            IConnectorMetadataService connectorMetadataService,
            TableInfoCacheService tableInfoCacheService)
        {
            this.CacheService = tableInfoCacheService;
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            GetTablesCommandParameters getTableMetadataCommandParameters = requestParameters as GetTablesCommandParameters;
            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(getTableMetadataCommandParameters.ConnectionStringJson, 
                                                                                                   getTableMetadataCommandParameters.UserId, 
                                                                                                   getTableMetadataCommandParameters.CredentialsConnectionString);


            SelectPrerequisiteType selectPreReq;
            // The prerequisite comes back through an out parameter and drives both switches below.
            this.connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPreReq);
            // Taken together, the two switches give these results: None clears database and owner,
            // Owner clears database, Database clears owner, and any other value clears neither.
            // Entries are set to null rather than removed. The change is made on the request's own
            // dictionary, so the caller's parameters object is altered too.
            switch (selectPreReq)
            {
                case SelectPrerequisiteType.None:
                case SelectPrerequisiteType.Owner:
                    getTableMetadataCommandParameters.ParametersDictionary["database"] = null;
                    break;
                default:
                    break;
            }

            switch (selectPreReq)
            {
                case SelectPrerequisiteType.None:
                case SelectPrerequisiteType.Database:
                    getTableMetadataCommandParameters.ParametersDictionary["owner"] = null;
                    break;
                default:
                    break;
            }

            var getTableMetadataParameters = GetTableMetadataParameters.Create(getTableMetadataCommandParameters.ParametersDictionary, getTableMetadataCommandParameters.SelectProperties);

            // The service is checked only after the connection and parameters are prepared.
            // Without the interface the command throws NotImplementedException naming the missing
            // interface.
            if (!(this.metadataService is Garvovex.Connectors.Common.Services.ITableDescriptionsService tableDescriptionsService))
            {
                throw new NotImplementedException(
                    $"The metadata service does not implement {nameof(Garvovex.Connectors.Common.Services.ITableDescriptionsService)} which is required by the GetDescritions command");
            }

            var getDescriptions = tableDescriptionsService.GetTableDescriptions(connectionProperties, getTableMetadataParameters);
            return new Response(getDescriptions);
        }


        [DataContract]
        internal class Response : DataContractResponse
        {
            /// <summary>
            /// The dictionary is stored as given, without copying, and Success is always true.
            /// </summary>
            public Response(Dictionary<string, string> descriptions)
            {
                Descriptions = descriptions;
                Success = true;
            }

            [DataMember(Name = "descriptions")]
            public Dictionary<string, string> Descriptions { get; set; }
        }
    }
}
