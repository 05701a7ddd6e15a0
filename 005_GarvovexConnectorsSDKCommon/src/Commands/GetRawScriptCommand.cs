using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command for getting select script
    /// </summary>
    public class GetRawScriptCommand : IConnectorCommand
    {
        #region Fields
        /// <summary>
        /// <see cref="Garvovex.Connectors.SDK.Common.Services.IQueryBuilderService" />
        /// </summary>
        protected readonly IQueryBuilderService queryBuilderService;

        /// <summary>
        /// <see cref="Garvovex.Connectors.SDK.Common.Services.ISourceMetadataService" />
        /// </summary>
        protected readonly ISourceMetadataService sourceMetadataService;
        
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ICommandFactory commandFactory;

        /// <summary>
        /// Table info cache service
        /// </summary>
        protected readonly TableInfoCacheService _tableInfoCacheService;
        /// <summary>
        /// Connector metadata service
        /// </summary>
        protected readonly IConnectorMetadataService _connectorMetadataService;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.GetRawScriptCommand" />
        /// </summary>
        /// <param name="queryBuilderService"><see cref="Garvovex.Connectors.SDK.Common.Services.IQueryBuilderService" /></param>
        /// <param name="sourceMetadataService"><see cref="Garvovex.Connectors.SDK.Common.Services.ISourceMetadataService" /></param>
        /// <param name="connectionPropertiesFactory" ><see cref="Garvovex.Connectors.SDK.Common.Factories.IConnectionPropertiesFactory" /></param>
        /// <param name="commandFactory"><see cref="Garvovex.Connectors.SDK.Common.Factories.ICommandFactory" /></param>
        /// <param name="tableInfoCacheService"><see cref="Garvovex.Connectors.SDK.Common.Services.TableInfoCacheService" /></param>
        /// <param name="connectorMetadataService"><see cref="Garvovex.Connectors.SDK.Common.Services.IConnectorMetadataService" /></param>
        public GetRawScriptCommand(
            IQueryBuilderService queryBuilderService,
            ISourceMetadataService sourceMetadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory,
            ICommandFactory commandFactory,
            TableInfoCacheService tableInfoCacheService,
            IConnectorMetadataService connectorMetadataService
        )
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.commandFactory = commandFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Executes a command
        /// </summary>
        /// <param name="commandContext">Command context</param>
        /// <param name="requestParameters">Request parameters</param>
        /// <returns>Command response. If command fails <see cref="Garvovex.Connectors.SDK.Common.DataContracts.DataContractResponse.Success" /> should be set to false and <see cref="Garvovex.Connectors.SDK.Common.DataContracts.DataContractResponse.ErrorMessage" /></returns>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetRawScriptCommandParameters;
            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);
            var sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProperties, commandContext.EngineCallContext);
            var tableInfoCache = _tableInfoCacheService.GetCache(commandContext.SessionId);

            return new Response(GetRawScriptInfo(parameters, connectionProperties, sourceInfoMetadata, tableInfoCache, commandContext));
        }

        /// <summary>
        /// Gets Raw Select script builder information
        /// </summary>
        /// <param name="parameters">Command parameters</param>
        /// <param name="properties">Connection properties</param>
        /// <param name="sourceInfoMetadata">Source info metadata</param>
        /// <param name="tableInfoCache">Table info cache</param>
        /// <param name="commandContext">Command context</param>
        /// <returns>Raw Select script builder information</returns>
        protected virtual List<RawSelectInfo> GetRawScriptInfo(
            GetRawScriptCommandParameters parameters,
            ConnectionProperties properties,
            SourceInfoMetadata sourceInfoMetadata,
            TableInfoCache tableInfoCache,
            ICommandContext commandContext)
        {
            // Builds one RawSelectInfo per requested table, in the order of QueryBuilderInfoList.
            List<RawSelectInfo> ret = new List<RawSelectInfo>();
            foreach (var queryBuilderInfo in parameters.QueryBuilderInfoList)
            {
                //Get Select Preset Custom Metadata
                string customMetadataName, customMetadataPath;
                // The custom metadata name and path are resolved before the cache lookup because
                // they are needed only when the table info has to be created.
                GetSelectScriptCommand.GetTableCustomParameters(_connectorMetadataService, queryBuilderInfo.TableQualifiers, properties.SetKey, out customMetadataName, out customMetadataPath);

                //GetTableInfo
                TableInfo tableInfo = null;

                // With caching off, tableInfo stays null and is always built fresh below.
                if (_tableInfoCacheService.CachingEnabled)
                {
                    //Get table info from cache
                    SelectPrerequisiteType selectPrerequisiteType;
                    IList<Property> tableProperties = _connectorMetadataService.GetRequiredSelectProperties(properties.SetKey, out selectPrerequisiteType);
                    // ToDictionary throws if two select properties share a name.
                    Dictionary<string, object> cacheKeyProperties = parameters.SelectProperties.ToDictionary(pair => pair.Name, pair => (object)pair.Value);
                    // Values the caller supplied for tableKey or tableQualifiers take priority
                    // over the ones from this table's builder info.
                    if (!cacheKeyProperties.ContainsKey("tableKey"))
                    {
                        cacheKeyProperties.Add("tableKey", queryBuilderInfo.TableKey);
                    }
                    if (!cacheKeyProperties.ContainsKey("tableQualifiers"))
                    {
                        cacheKeyProperties.Add("tableQualifiers", queryBuilderInfo.TableQualifiers);
                    }
                    // The cache key combines select properties with table identity, so the same
                    // table with different select properties gets separate entries.
                    tableInfo = CommandUtils.GetTableInfoFromCache(tableInfoCache, queryBuilderInfo.TableKey, queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, cacheKeyProperties, selectPrerequisiteType, tableProperties);
                }

                if (tableInfo == null)
                {
                    // Only a metadata service that also implements IHierarchicalTableInfoFactory
                    // goes through the command factory to build and cache table info. Other
                    // services get a flat TableInfo built from the selected fields.
                    if (this.sourceMetadataService is IHierarchicalTableInfoFactory)
                    {
                        tableInfo = CommandUtils.CreateAndUpdateTableInfo(commandFactory,
                                            tableInfoCache,
                                            _tableInfoCacheService,
                                            commandContext,
                                            queryBuilderInfo,
                                            customMetadataName,
                                            customMetadataPath,
                                            parameters.ConnectionStringJson,
                                            parameters.UserId,
                                            parameters.CredentialsConnectionString,
                                            parameters.SelectProperties
                                            );
                    } 
                    else
                        tableInfo = new TableInfo(queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, SelectionMetadataUtils.BuildSelectedFields(queryBuilderInfo).ToArray(), queryBuilderInfo.PropertiesList);
                }
                else
                {
                    // A cached TableInfo keeps its fields but takes the current request's
                    // properties, so stale properties from an earlier request are replaced in
                    // place.
                    tableInfo.PropertiesList.Clear();
                    queryBuilderInfo.PropertiesList.ToList().ForEach(p => tableInfo.PropertiesList.Add(p));
                }

                //BuildSelectedFieldsInfo
                SelectedFieldsInfo selectedFieldsInfo = tableInfo is HierarchicalTableInfo ? SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(queryBuilderInfo) : new SelectedFieldsInfo(queryBuilderInfo.TableName, queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName)));

                //Add in LoadProperties for incremental script generation.
                tableInfo.LoadProperties = queryBuilderInfo.LoadProperties;

                //Build Select
                var selectScript = queryBuilderService.Build(sourceInfoMetadata, tableInfo, selectedFieldsInfo, queryBuilderInfo.TableQualifiers, true, false, properties);

                // Key info is optional. It is fetched only when the metadata service also
                // implements ITableKeyInfoService, and otherwise stays null in the response.
                ITableKeyInfoService tableKeyService = this.sourceMetadataService as ITableKeyInfoService;
                TableKeyInfo keyInfo = null;
                if (tableKeyService != null)
                {
                    keyInfo = tableKeyService.GetTableKeyInfo(properties, queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, tableInfo);
                }

                // The entry is keyed by tableInfo.Key, while the nested metadata uses the
                // request's TableKey. No select properties are passed, so that list serializes as
                // empty.
                ret.Add(new RawSelectInfo(tableInfo.Key, CreateTableSelectMetadata(queryBuilderInfo, keyInfo, null, selectScript)));
            }

            return ret;
        }

        /// <summary>
        /// Creates <see cref="TableSelectMetadata" />
        /// </summary>
        /// <param name="queryBuilderInfo">Query builder info</param>
        /// <param name="tableKeyInfo">Table key info</param>
        /// <param name="selectPropertiesList">Select properties</param>
        /// <param name="selectScript">Select scripts</param>
        /// <param name="key">Table key</param>
        /// <returns></returns>
        protected static TableSelectMetadata CreateTableSelectMetadata(QueryBuilderInfo queryBuilderInfo, TableKeyInfo tableKeyInfo, IList<Property> selectPropertiesList, string selectScript, string key = null)
        {
            // An explicit key overrides the builder info's TableKey. Otherwise the request's key
            // is used.
            return new TableSelectMetadata(key ?? queryBuilderInfo.TableKey, queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, queryBuilderInfo.PropertiesList, queryBuilderInfo.Fields, tableKeyInfo, selectPropertiesList, selectScript);
        }
        #endregion

        #region Classes
        /// <summary>
        /// JSON-serializable response
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Initializes an instance of Response
            /// </summary>
            /// <param name="rawSelectInfoList">Raw select info list</param>
            public Response(List<RawSelectInfo> rawSelectInfoList)
            {
                RawSelectInfoList = rawSelectInfoList;
                Success = true;
            }

            /// <summary>
            /// All table select metadata
            /// </summary>
            [DataMember(Name = "rawSelectInfoList")]
            public List<RawSelectInfo> RawSelectInfoList { get; set; }
        }
        #endregion
    }

    /// <summary>
    /// Raw select info
    /// </summary>
    [Serializable()]
    [DataContract()]
    public class RawSelectInfo
    {
        /// <summary>
        /// Initializes an instance of raw select info
        /// </summary>
        /// <param name="tableKey">Table key</param>
        /// <param name="tableMetadata">Table select metadata</param>
        public RawSelectInfo(string tableKey, TableSelectMetadata tableMetadata)
        {
            TableKey = tableKey;
            TableMetadata = tableMetadata;
        }

        /// <summary>
        /// Table Key
        /// </summary>
        [DataMember(Name = "tableKey")]
        internal string TableKey { get; set; }

        /// <summary>
        /// Table Metadata related to generated selected script for the table of <see cref="TableKey"/>
        /// </summary>
        [DataMember(Name = "tableMetadata")]
        public TableSelectMetadata TableMetadata { get; set; }
    }

    /// <summary>
    /// Select call information from connector to editor
    /// </summary>
    [Serializable()]
    [DataContract()]
    public class TableSelectMetadata
    {

        /// <summary>
        /// Creates an empty instance of <see cref="TableSelectMetadata" />
        /// </summary>
        public TableSelectMetadata()
        {
            // For deserialize
            this.TableQualifiers = new List<string>();
            // Parameterless form for deserialization. TableQualifiers and Fields start empty, and
            // the other lists stay null until they are populated.
            this.Fields = new List<QueryField>();
        }



        /// <summary>
        /// Creates instance of <see cref="TableSelectMetadata" />
        /// </summary>
        public TableSelectMetadata(string tableKey, string tableName, IList<string> tableQualifiers, IEnumerable<Property> tablePropertiesList, IList<QueryField> fields, TableKeyInfo tableKeyInfo, IEnumerable<Property> selectPropertiesList, string selectScript)
        {
            TableKey = tableKey;
            TableName = tableName;
            // Null inputs become empty lists, and non-null ones are copied so later caller changes
            // do not leak in.
            TableQualifiers = tableQualifiers == null ? new List<string>() : new List<string>(tableQualifiers);
            PropertiesList = tablePropertiesList == null ? new List<Property>() : new List<Property>(tablePropertiesList);
            
            // Unlike the other lists, fields is not null-guarded, so a null fields argument throws
            // here.
            Fields = new List<QueryField>(fields);
            TableKeyInfo = tableKeyInfo;
            SelectPropertiesList = selectPropertiesList == null ? new List<Property>() : new List<Property>(selectPropertiesList);
            SelectScript = selectScript;
        }

        /// <summary>
        /// Table Key
        /// </summary>
        [DataMember(Name = "tableKey")]
        public string TableKey { get; set; }

        /// <summary>
        /// Table qualifiers - contains the qualifiers such as the full path to the folder hosting the file,
        /// or the database name and user for certain connector types
        /// </summary>
        [DataMember(Name = "tableQualifiers")]
        public IList<string> TableQualifiers { get; private set; }

        ///<summary>
        /// Table Name
        /// </summary>
        [DataMember(Name = "tableName")]
        public string TableName { get; private set; }

        /// <summary>
        /// Gets the Properties list.
        /// </summary>
        [DataMember(Name = "propertiesList")]
        public IList<Property> PropertiesList { get; private set; }


        /// <summary>
        /// Gets the select Properties list.
        /// </summary>
        [DataMember(Name = "selectPropertiesList")]
        public IList<Property> SelectPropertiesList { get; private set; }

        /// <summary>
        /// The list of fields relevant for the parameter
        /// </summary>
        [DataMember(Name = "fields")]
        public IList<QueryField> Fields { get; private set; }

        /// <summary>
        /// Primary and Foreign Key List of the table of <see cref="TableName" />
        /// </summary>
        [DataMember(Name = "tableKeyInfo")]
        public TableKeyInfo TableKeyInfo { get; private set; }

        /// <summary>
        /// Generated select script for the table of <see cref="TableName" />
        /// </summary>
        [DataMember(Name = "selectScript")]
        internal string SelectScript { get; set; }
    }
}
