/*
 * Returns the field list for a table that an earlier table listing put into the session's table
 * cache. Execute builds connection properties and clears the database or owner parameter as the
 * connector's select prerequisite demands. It then looks the table up in the cache for the
 * command's session and throws if it is absent. Fields are read from the source metadata service
 * only the first time; they are then stored on the cached table and the session's cache state is
 * saved, so later calls answer from the cache.
 */
using System;
using System.Linq;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.Extractor.JSON
{

    public class GetFieldsNoCacheCommand : IConnectorCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly TableInfoCacheService _tableInfoCacheService;

        public GetFieldsNoCacheCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService, TableInfoCacheService tableInfoCacheService)
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
            this._tableInfoCacheService = tableInfoCacheService;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // Expects GetFieldsCommandParameters; any other type gives null here and the first
            // member access below throws.
            var parameters = requestParameters as GetFieldsCommandParameters;

            IConnectionProperties connectionProperties = 
                connectionPropertiesFactory.CreateFromConnectionString(
                    parameters.ConnectionStringJson, 
                    parameters.UserId,
                    parameters.CredentialsConnectionString);

            SelectPrerequisiteType prerequisiteType;
            connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out prerequisiteType);

            // The prerequisite decides which of database and owner survive: None clears both,
            // Owner clears only database, Database clears only owner, and any other value keeps
            // both.
            if (prerequisiteType == SelectPrerequisiteType.None || prerequisiteType == SelectPrerequisiteType.Owner)
            {
                parameters.ParametersDictionary["database"] = null; //This will set to current database
            }

            if (prerequisiteType == SelectPrerequisiteType.None || prerequisiteType == SelectPrerequisiteType.Database)
            {
                parameters.ParametersDictionary["owner"] = null; //This will set to connection user
            }

            // Built after the clearing so the nulled keys reach the metadata parameters.
            GetFieldMetadataParameters fieldParameters = GetFieldMetadataParameters.Create(parameters.ParametersDictionary);

            TableInfoCache cache = this._tableInfoCacheService.GetCache(commandContext.SessionId);

            var cachedTableInfo = cache.GetTableInfo(fieldParameters.TableName);

            if (cachedTableInfo == null)
                throw new InvalidOperationException(
                    string.Format(LocalizableResourcesUI.GetFieldsCommand_Execute__0__table_is_not_found__Please_reopen_the_select_dialog_,
                                  fieldParameters.TableName));

            // The request's table name is replaced by the cached identity, so the metadata call
            // uses the cached name, key and a fresh list of the qualifiers, or null when there are
            // none.
            fieldParameters.TableName = cachedTableInfo.TableName;
            fieldParameters.TableKey = cachedTableInfo.Key;
            fieldParameters.TableQualifiers = cachedTableInfo.TableQualifiers != null
                ? cachedTableInfo.TableQualifiers.ToList()
                : null;

            cachedTableInfo.CustomProperties.ForEach(prop => fieldParameters.CustomParameters.Add(prop.Key, prop.Value));

            // Once SetFields has run, this flag stops a second source query for the same table in
            // the same session.
            if (!cachedTableInfo.HasFieldsPopulated)
            {
                var fields = metadataService.GetFields(connectionProperties, fieldParameters, commandContext.EngineCallContext);
                cachedTableInfo.SetFields(fields);

                this._tableInfoCacheService.SaveCurrentState(commandContext.SessionId);
            }

            return new Response(cachedTableInfo.Fields);
        }

        [System.Runtime.Serialization.DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Copies the fields into an array serialized under "fields" and marks the response
            /// successful.
            /// </summary>
            public Response(System.Collections.Generic.IEnumerable<FieldInfo> fields)
            {
                Fields = fields.ToArray();
                Success = true;
            }

            [System.Runtime.Serialization.DataMember(Name = "fields")]
            internal FieldInfo[] Fields { get; set; }
        }
    }
}
