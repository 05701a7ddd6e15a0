/*
 * Prepares a table preview without consulting the session table cache. Execute builds connection
 * properties, creates a source connection through the connection factory, reads source info
 * metadata, and clears the database or owner parameter according to the connector's select
 * prerequisite. It then asks the data reader factory for a default query descriptor and a reader
 * over the connection. It returns a successful response built from the previewRows list under the
 * "qPreview" name.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.Extractor.JSON
{
    internal class GetPreviewNoCacheCommand : IConnectorCommand
    {
        private IConnectionPropertiesFactory connectionPropertiesFactory;
        private ISourceConnectionFactory sourceConnectionFactory;
        private IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory;
        private ISourceMetadataService sourceMetadataService;
        private IConnectorMetadataService connectorMetadataService;

        public GetPreviewNoCacheCommand(
            IConnectionPropertiesFactory connectionPropertiesFactory,
            ISourceConnectionFactory sourceConnectionFactory,
            IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory,
            ISourceMetadataService sourceMetadataService,
            IConnectorMetadataService connectorMetadataService)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
            this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
            this.sourceMetadataService = sourceMetadataService;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // Expects GetPreviewCommandParameters; any other type gives null here and the first
            // member access below throws.
            var parameters = requestParameters as GetPreviewCommandParameters;
            List<PreviewDataRow> previewRows = new List<PreviewDataRow>();

            // The same connection properties feed the source connection, the source info metadata
            // and the prerequisite lookup by SetKey.
            IConnectionProperties connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            ISourceConnection sourceConnection = this.sourceConnectionFactory.Create(connectionProperties);
            SourceInfoMetadata sourceInfoMetadata = this.sourceMetadataService.GetSourceInfoMetadata(connectionProperties, commandContext.EngineCallContext);

            SelectPrerequisiteType prerequisiteType;
            this.connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out prerequisiteType);

            // Same rule as the fields and tables commands: prerequisite Owner clears only
            // database, Database clears only owner, None clears both.
            if (prerequisiteType == SelectPrerequisiteType.None || prerequisiteType == SelectPrerequisiteType.Owner)
            {
                parameters.ParametersDictionary["database"] = null; //This will set to current database
            }

            if (prerequisiteType == SelectPrerequisiteType.None || prerequisiteType == SelectPrerequisiteType.Database)
            {
                parameters.ParametersDictionary["owner"] = null; //This will set to connection user
            }

            GetFieldMetadataParameters fieldParameters = GetFieldMetadataParameters.Create(parameters.ParametersDictionary);
            // The table info argument is null, leaving the factory only the source info metadata
            // and the field parameters to describe the query.
            SourceQueryDescriptor sourceQueryDescriptor = 
                this.connectorSourceDataReaderFactory.GetDefaultQueryDescriptor(commandContext, null, sourceInfoMetadata, fieldParameters);
            this.connectorSourceDataReaderFactory.Create(sourceConnection, sourceQueryDescriptor);

            return new Response(previewRows);
        }

        [System.Runtime.Serialization.DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Copies the rows into an array serialized under "qPreview" and marks the response
            /// successful.
            /// </summary>
            public Response(IEnumerable<PreviewDataRow> rows)
            {
                Rows = rows.ToArray();
                Success = true;
            }

            [System.Runtime.Serialization.DataMember(Name = "qPreview")]
            internal PreviewDataRow[] Rows { get; set; }
        }
    }
}
