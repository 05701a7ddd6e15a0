/*
 * Static helpers shared by connector commands: they resolve connection and credentials strings,
 * read positional user parameters, and locate or rebuild TableInfo metadata. Several helpers run
 * other registered commands through an ICommandFactory, such as "getDataSources" and "getTables",
 * and read their responses by reflection. Table metadata is looked up in a per-session
 * TableInfoCache under a key built from the first available of: a table key, explicit qualifiers,
 * select properties tagged "InfluencesTables", or the database and owner entries. On a cache miss,
 * UpdateTableInfo falls back to the table list returned by "getTables" and can fill in fields and
 * save the cache state.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;
using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public static class CommandUtils
    {
        /// <summary>
        /// Runs the registered "getDataSources" command with empty connection data, no user
        /// parameters and a fresh context id outside any engine call. It then reads the
        /// "DataSources" property from the response by reflection rather than through a typed
        /// response.
        /// </summary>
        public static IEnumerable<DataSourceInfo> GetDataSources(ICommandFactory commandFactory)
        {
            var getDataSourcesCommand = commandFactory.Get("getDataSources");
            var parameters = getDataSourcesCommand.ParametersFactory.Create(string.Empty, string.Empty, string.Empty, null) as GetDataSourcesCommandParameters;
            var context = new CommandContext(Guid.NewGuid().ToString(), EngineCallContext.UnavailableEngineCallContext);
            var dataSources = (getDataSourcesCommand.Command.Execute(context, parameters)).GetInternalProperty<IEnumerable<DataSourceInfo>>("DataSources");
            return dataSources;
        }

        /// <summary>
        /// Only the first entry of the list is examined. If it has no DataSourcePropertyName and it
        /// is the only entry, its own id is returned. If it names a property, the id is that
        /// property's value in the parsed connection string. Every other case yields an empty
        /// string: a null or empty list, a property absent from the connection string, or several
        /// entries where the first has no property name.
        /// </summary>
        public static string GetDataSourceIdFromConnectionString(List<DataSourceInfo> dataSources, string connectionString)
        {
            string dataSourceId = string.Empty;

            var dataSource = dataSources != null && dataSources.Count > 0 ? dataSources[0] : null;
            if (dataSource != null)
            {
                if (string.IsNullOrEmpty(dataSource.DataSourcePropertyName) && dataSources.Count == 1)
                {
                    dataSourceId = dataSource.DataSourceId;
                }
                else if (!string.IsNullOrEmpty(dataSource.DataSourcePropertyName))
                {
                    IDictionary<string, string> connectionStringProperties = ConnectionStringParser.Parse(connectionString);
                    if (connectionStringProperties.ContainsKey(dataSource.DataSourcePropertyName))
                    {
                        dataSourceId = connectionStringProperties[dataSource.DataSourcePropertyName];
                    }
                }
            }
            return dataSourceId;
        }

        /// <summary>
        /// Parses a JSON array of name/value pairs and concatenates one composed property per pair,
        /// in array order. An empty array gives an empty string.
        /// </summary>
        public static string CreateCredentialsConnectionString(string credentialsJson)
        {
            string credentialsConnectionString = string.Empty;

            var nameValuePairs = credentialsJson.ParseJson<System.Collections.Generic.List<NameValuePair>>();

            foreach (var nameValuePair in nameValuePairs)
            {
                credentialsConnectionString += ConnectionStringParser.ComposeProperty(nameValuePair.Name, nameValuePair.Value, true);
            }

            return credentialsConnectionString;
        }

        /// <summary>
        /// Accepts the text only if it is non-empty, contains both '=' and ';', and parses into at
        /// least one property. Any exception from the parser is reported as false instead of
        /// propagating. Example: "a=1" fails the ';' check and returns false before any parsing.
        /// </summary>
        public static bool IsConnectionStringFormat(string credentialsConnectionString)
        {
            if (string.IsNullOrEmpty(credentialsConnectionString)) { return false; }

            if (!credentialsConnectionString.Contains("=") || !credentialsConnectionString.Contains(";")) { return false; }

            try
            {
                return ConnectionStringParser.Parse(credentialsConnectionString).Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Delegates entirely to ConnectionStringParser.Encode; the result is whatever that
        /// encoding produces.
        /// </summary>
        public static string EncodePasswordProperty(string credentialsConnectionString)
        {
            return ConnectionStringParser.Encode(credentialsConnectionString);
        }

        /// <summary>
        /// A non-blank connstring is used directly, with the credentials string as given, and the
        /// result is marked as a connection instance. Otherwise the connection string comes from
        /// userParameters[0] and the credentials JSON from userParameters[2], which is converted to
        /// connection-string form, and the result is marked as JSON. In that branch userParameters
        /// must not be null, while shorter arrays simply give empty strings.
        /// </summary>
        public static ConnectionParameters GetConnectionParameters(string connstring, string userId, string credentialsConnectionString, string[] userParameters)
        {
            string connectionString = string.Empty;
            string crendetialsString = string.Empty;
            bool isConnectionStringJson = false;

            if (!string.IsNullOrWhiteSpace(connstring))
            {
                connectionString = connstring;
                crendetialsString = credentialsConnectionString;
            }
            else
            {
                connectionString = userParameters.Length > 0 ? userParameters[0] : string.Empty;
                var credentialsJson = userParameters.Length > 2 ? userParameters[2] : string.Empty;
                crendetialsString = !string.IsNullOrWhiteSpace(credentialsJson) ? CommandUtils.CreateCredentialsConnectionString(credentialsJson) : string.Empty;

                isConnectionStringJson = true;
            }

            return new ConnectionParameters { ConnectionString = connectionString, CredentialsString = crendetialsString, IsConnectionStringJson = isConnectionStringJson, IsConnectionInstance = !isConnectionStringJson };
        }

        /// <summary>
        /// Copies a value from the custom select properties only when the dictionary has no usable
        /// entry for that name (absent, null or whitespace). Only the first property with that name
        /// is considered. It is removed from the list once copied, so later users of the list no
        /// longer see it; a property with a null Value stays in the list and the dictionary is left
        /// unchanged.
        /// </summary>
        public static void ExtractPropertyIfNeeded(List<Property> customSelectProperties, IDictionary<string, object> parametersDictionary, string propertyName)
        {
            if (customSelectProperties == null || string.IsNullOrWhiteSpace(propertyName) || parametersDictionary == null) { return; }

            if (!parametersDictionary.ContainsKey(propertyName) || parametersDictionary[propertyName] == null || string.IsNullOrWhiteSpace(parametersDictionary[propertyName].ToString()))
            {
                var foundProperty = customSelectProperties.FirstOrDefault(p => p.Name == propertyName);
                if (foundProperty != null && foundProperty.Value != null)
                {
                    parametersDictionary[propertyName] = foundProperty.Value;
                    customSelectProperties.Remove(foundProperty);
                }
            }
        }

        /// <summary>
        /// Reads the JSON at the given index as a ConnectionProperties object and returns a new
        /// list built from its PropertiesList. An index past the end or a blank entry gives null,
        /// so callers must handle null.
        /// </summary>
        public static List<Property> GetConnectionPropertiesFromUserParameters(string[] userParameters, int parametersIndex)
        {
            if (userParameters.Length > parametersIndex && !string.IsNullOrWhiteSpace(userParameters[parametersIndex]))
            { 
                return userParameters[parametersIndex].ParseJson<ConnectionProperties>().PropertiesList.ToList();
            }
            return null;
        }

        /// <summary>
        /// Same bounds and blank checks as above, but here the JSON is a plain array of properties.
        /// </summary>
        public static List<Property> GetPropertiesFromUserParameters(string[] userParameters, int parametersIndex)
        {
            if (userParameters.Length > parametersIndex && !string.IsNullOrWhiteSpace(userParameters[parametersIndex]))
            {
                return userParameters[parametersIndex].ParseJson<List<Property>>();
            }
            return null;
        }

        /// <summary>
        /// Returns null, never an empty string, when the index is out of range or the entry is
        /// blank.
        /// </summary>
        public static string GetUserParameter(string[] userParameters, int parametersIndex)
        {
            if (userParameters.Length > parametersIndex && !string.IsNullOrWhiteSpace(userParameters[parametersIndex]))
            {
                return userParameters[parametersIndex];
            }
            return null;
        }

        /// <summary>
        /// A blank JSON string leaves the properties unchanged; otherwise the parsed pairs are
        /// applied by the overload below.
        /// </summary>
        public static void ApplyNameValuePairListToProperties(IList<Property> properties, string nameValuePairJson)
        {
            if(string.IsNullOrWhiteSpace(nameValuePairJson))
            {
                return;
            }

            var selectPropertyNvpList = nameValuePairJson.ParseJson<List<NameValuePair>>();

            ApplyNameValuePairListToProperties(properties, selectPropertyNvpList);
        }

        /// <summary>
        /// Copies each non-empty value onto the first property with the same name, mutating the
        /// property objects in place. Pairs with null or empty values are skipped, so an existing
        /// value is never cleared, and so are names with no matching property. When a name repeats
        /// in the pair list, the last non-empty value wins.
        /// </summary>
        public static void ApplyNameValuePairListToProperties(IList<Property> properties, IList<NameValuePair> nvpList)
        {
            foreach (var nvp in nvpList)
            {
                if (!string.IsNullOrEmpty(nvp.Value))
                {
                    var matchingOriginalProperty = properties.FirstOrDefault(p => p.Name == nvp.Name);
                    if (matchingOriginalProperty != null)
                        matchingOriginalProperty.Value = nvp.Value;
                }
            }
        }

        /// <summary>
        /// Walks DependencyIndex 0, 1, 2 and so on, taking the value of the property tagged
        /// "InfluencesTables" at each index, and stops at the first index with no such property.
        /// Example: tagged properties at indexes 0 and 2 yield only the index 0 value, because
        /// index 1 breaks the chain. A null Value contributes an empty string rather than being
        /// skipped.
        /// </summary>
        public static List<string> GetTableQualifiersFromSelectProperties(IList<Property> selectProperties)
        {
            List<string> tableQualifiers = new List<string>();

            int dependencyIndex = 0;
            var prop = selectProperties.FirstOrDefault(p => p.DependencyIndex == dependencyIndex && p.MetadataTag != null && p.MetadataTag.Contains("InfluencesTables"));
            while (prop != null)
            {
                tableQualifiers.Add(prop.Value != null ? prop.Value.ToString() : string.Empty);
                dependencyIndex++;
                prop = selectProperties.FirstOrDefault(p => p.DependencyIndex == dependencyIndex && p.MetadataTag != null && p.MetadataTag.Contains("InfluencesTables"));
            }

            return tableQualifiers;
        }

        /// <summary>
        /// customParametersOut receives the name and value of every property and sub-property,
        /// whether or not it changed. Only properties passing the tag filter (all of them when the
        /// filter is null or empty) are compared against the cached table's CustomProperties. A
        /// property missing there, or with a different string value, marks the table as changed. A
        /// null list returns false with an empty dictionary.
        /// </summary>
        public static bool HasSelectPropertiesChanged(TableInfo tableInfo, List<Property> selectProperties, string metadataTagFilter, out Dictionary<string, string> customParametersOut)
        {
            Dictionary<string, string> customParameters = new Dictionary<string, string>();
            bool isTableInfoDirty = false;

            selectProperties?.ForEach(prop =>
            {
                customParameters.SafeAdd(prop.Name, prop.Value);
                prop.SubPropertyList?.ForEach(subProp => { customParameters.SafeAdd(subProp.Name, subProp.Value); });

                if (string.IsNullOrEmpty(metadataTagFilter) || prop.HasMetadataTag(metadataTagFilter))
                {
                    if (!tableInfo.CustomProperties.ContainsKey(prop.Name))
                    {
                        isTableInfoDirty = true;
                    }
                    else
                    {
                        // The cached value is compared after ToString, so a non-bool value counts
                        // as unchanged only if it formats exactly as the request string.
                        var customPropertyValue = tableInfo.CustomProperties[prop.Name].ToString();
                        // Example: a cached bool true formats as "True"; lowering it gives "true",
                        // which then equals a request value of "true".
                        if (tableInfo.CustomProperties[prop.Name] is bool)
                        {
                            // handle capitalized boolean values b/c some writers were not schema compliant and had boolean properties as "True" or "False" instead of "true" or "false"
                            customPropertyValue = customPropertyValue.ToLower();
                        }
                        // The string comparison is case-sensitive, so only bool values get the
                        // lowercasing above.
                        if (prop.Value != customPropertyValue)
                        {
                            isTableInfoDirty = true;
                        }
                    }
                }
            });
            customParametersOut = customParameters;

            return isTableInfoDirty;
        }

        /// <summary>
        /// Runs "getTables" with the custom parameters merged into its request. The matching
        /// TableInfo is then taken from the cache or, on a miss or with caching disabled, from the
        /// response's Tables array; KeyNotFoundException is thrown when neither has it. When
        /// populateFields is true and the table has no fields, fields are fetched from
        /// sourceMetadataService and the session cache state is saved. sourceMetadataService must
        /// be non-null in that case.
        /// </summary>
        public static TableInfo UpdateTableInfo(ICommandContext commandContext, CommandRegistration commandRegistration, GetFieldMetadataParameters getFieldMetadataParameters, GetTablesCommandParameters getTablesParameters, Dictionary<string, string> customParameters, TableInfoCache tableInfoCache, TableInfoCacheService tableInfoCacheService, ISourceMetadataService sourceMetadataService = null, ConnectionProperties connectionProperties = null, bool populateFields = false)
        {
            TableInfo existingTableInfo = null;

            // New keys are added even when their values are null or empty. Existing keys are
            // overwritten only by non-empty values, so a blank custom parameter never erases a
            // value that is already set.
            foreach (var customParameter in customParameters)
            {
                if (!getTablesParameters.ParametersDictionary.ContainsKey(customParameter.Key))
                {
                    getTablesParameters.ParametersDictionary.Add(customParameter.Key, customParameter.Value);
                }
                else if (!string.IsNullOrEmpty(customParameter.Value))
                {
                    getTablesParameters.ParametersDictionary[customParameter.Key] = customParameter.Value;
                }
            }

            // The cache service is attached before Execute runs, and only when the command
            // supports it and has none, so the command runs against the same service whose cache
            // is read below.
            if (commandRegistration.Command is IMetadataCache command && command.CacheService == null)
            {
                command.CacheService = tableInfoCacheService;
            }

            DataContractResponse dataContractResponse = commandRegistration.Command.Execute(commandContext, getTablesParameters);

            if (tableInfoCache.Enabled)
            {
                // The custom parameters act as the parameters dictionary with prerequisite None.
                // The lookup therefore uses only the table key or qualifiers arguments, or the
                // "tableKey", "tableQualifiers", "database" and "owner" entries.
                existingTableInfo = CommandUtils.GetTableInfoFromCache(tableInfoCache,
                    getFieldMetadataParameters.TableKey,
                    getFieldMetadataParameters.TableName,
                    getFieldMetadataParameters.TableQualifiers,
                    customParameters.ToDictionary(x => x.Key, x => (object)x.Value),
                    SelectPrerequisiteType.None,
                    null);
            }

            if (existingTableInfo == null)
            {
                if (tableInfoCache.Enabled)
                    SdkLogger.Info($"Unexpected cache miss for table '{getFieldMetadataParameters.TableName}'. Extracting table info from response", commandContext.EngineCallContext);

                var tableInfos = dataContractResponse.GetInternalProperty<TableInfo[]>("Tables");
                // With no TableKey the match is by TableName, otherwise by Key; only the first
                // match is taken.
                existingTableInfo = tableInfos != null ? tableInfos.FirstOrDefault(ti => string.IsNullOrWhiteSpace(getFieldMetadataParameters.TableKey) ? ti.TableName == getFieldMetadataParameters.TableName : ti.Key == getFieldMetadataParameters.TableKey) : null;
                if (existingTableInfo == null)
                {
                    var tableKeyToUse = string.IsNullOrWhiteSpace(getFieldMetadataParameters.TableKey) ? getFieldMetadataParameters.TableName : getFieldMetadataParameters.TableKey;
                    throw new KeyNotFoundException($"The table key '{tableKeyToUse}' was not found in the get tables response.");
                }
            }

            if (!existingTableInfo.HasFieldsPopulated && populateFields)
            {
                var fields = sourceMetadataService.GetFields(connectionProperties, getFieldMetadataParameters, commandContext.EngineCallContext);

                // SetFields runs before SaveCurrentState, so the state saved for the session is
                // taken after the fields are set.
                existingTableInfo.SetFields(fields);

                // Update this table info in the cache
                tableInfoCacheService.SaveCurrentState(commandContext.SessionId);
            }

            return existingTableInfo;
        }

        /// <summary>
        /// Overload that takes the table name, key and qualifiers from queryBuilderInfo. The result
        /// is cast with 'as', so it is null whenever the table info is not a HierarchicalTableInfo.
        /// </summary>
        public static HierarchicalTableInfo CreateAndUpdateTableInfo(ICommandFactory commandFactory, TableInfoCache tableInfoCache, TableInfoCacheService cacheService, ICommandContext commandContext, QueryBuilderInfo queryBuilderInfo, string containerName, string ownerName, string connectionStringJson, string userId, string credentialsConnectionString, List<Property> selectProperties)
        {
            return CommandUtils.CreateAndUpdateTableInfo(commandFactory, tableInfoCache, cacheService, commandContext, containerName, ownerName, queryBuilderInfo.TableName, queryBuilderInfo.TableKey, queryBuilderInfo.TableQualifiers, connectionStringJson, userId, credentialsConnectionString, selectProperties) as HierarchicalTableInfo;
        }

        /// <summary>
        /// Builds the getTables and field-metadata parameters for one table and delegates to
        /// UpdateTableInfo without populating fields. selectProperties must be non-null with unique
        /// names, because ToDictionary throws on null input or duplicate keys. Each property is
        /// also added to the getTables request's SelectProperties.
        /// </summary>
        public static TableInfo CreateAndUpdateTableInfo(ICommandFactory commandFactory, TableInfoCache tableInfoCache, TableInfoCacheService cacheService, ICommandContext commandContext, string containerName, string ownerName, string tableName, string tableKey, IList<string> tableQualifiers, string connectionStringJson, string userId, string credentialsConnectionString, List<Property> selectProperties)
        {
            string[] getTablesUserParameters = GetTablesUserParametersArray(containerName, ownerName, tableKey);
            var getTablesCommandRegistration = commandFactory.Get("getTables");

            var getTablesCommandParameters = getTablesCommandRegistration.ParametersFactory.Create(connectionStringJson, userId, credentialsConnectionString, getTablesUserParameters) as GetTablesCommandParameters;

            var getFieldMetadataParameters = CreateGetFieldMetadataParameters(containerName, ownerName, tableName, tableKey, tableQualifiers, selectProperties);

            var customParameters = selectProperties.ToDictionary(prop => prop.Name, prop => prop.Value);

            selectProperties.ForEach(sp => { getTablesCommandParameters.SelectProperties.Add(sp); });
            var tableInfo = UpdateTableInfo(commandContext, getTablesCommandRegistration, getFieldMetadataParameters, getTablesCommandParameters, customParameters, tableInfoCache, cacheService);
            return tableInfo;
        }

        /// <summary>
        /// Resolves the cache key in this order: the explicit tableKey, the "tableKey" entry,
        /// explicit or dictionary qualifiers combined with the table name, then qualifiers derived
        /// from custom select properties or from the database and owner entries. Returns whatever
        /// the cache holds for that key; callers treat null as a miss.
        /// </summary>
        public static TableInfo GetTableInfoFromCache(TableInfoCache tableInfoCache, string tableKey, string tableName, IList<string> tableQualifiers, IDictionary<string, object> parametersDictionary, SelectPrerequisiteType selectPrerequisiteType, IList<Property> customSelectProperties)
        {
            if (string.IsNullOrEmpty(tableKey)) { tableKey = parametersDictionary.SafeGet("tableKey") as string; }

            if (!string.IsNullOrEmpty(tableKey))
            {
                return tableInfoCache.GetTableInfo(tableKey);
            }
            else
            {
                // The dictionary entry is used only when it already is a list of strings. Any
                // other type, such as a JSON string, leaves tableQualifiers null.
                if (tableQualifiers == null || !tableQualifiers.Any()) { tableQualifiers = parametersDictionary.SafeGet("tableQualifiers") as IList<string>; }

                if (tableQualifiers != null && tableQualifiers.Any())
                {
                    tableKey = TableInfoCache.BuildTableKey(tableQualifiers, tableName);
                    return tableInfoCache.GetTableInfo(tableKey);
                }
                else
                {
                    List<string> finalTableQualifiers = new List<string>();
                    // Request-time values overwrite the custom properties in place before
                    // qualifiers are read from them, so the caller's list holds the updated values
                    // afterwards.
                    if (parametersDictionary.ContainsKey("selectProperties") && customSelectProperties != null) // user request-time properties
                    {
                        ApplyNameValuePairListToProperties(customSelectProperties, parametersDictionary["selectProperties"].ToString());
                    }

                    if (selectPrerequisiteType == SelectPrerequisiteType.Custom && customSelectProperties != null)
                    {
                        finalTableQualifiers.AddRange(GetTableQualifiersFromSelectProperties(customSelectProperties));
                    }

                    // Database and owner are consulted only when custom properties gave no
                    // qualifiers. Example: database "sales", owner "dbo" and no custom qualifiers
                    // build the key from ["sales", "dbo"] and the table name. With both blank, the
                    // list is empty and only the table name feeds BuildTableKey.
                    if (!finalTableQualifiers.Any())
                    {
                        if (parametersDictionary.ContainsKey("database"))
                        {
                            if (!string.IsNullOrEmpty(parametersDictionary["database"]?.ToString()))
                            {
                                finalTableQualifiers.Add(parametersDictionary["database"].ToString());
                            }
                        }

                        if (parametersDictionary.ContainsKey("owner"))
                        {
                            if (!string.IsNullOrEmpty(parametersDictionary["owner"]?.ToString()))
                            {
                                finalTableQualifiers.Add(parametersDictionary["owner"].ToString());
                            }
                        }
                    }

                    tableKey = TableInfoCache.BuildTableKey(finalTableQualifiers, tableName);
                    return tableInfoCache.GetTableInfo(tableKey);
                }
            }
        }

        /// <summary>
        /// Positional user parameters for "getTables": container, owner, an empty JSON object, the
        /// table key and an empty final entry. The order must match the positions that command's
        /// parameter factory reads.
        /// </summary>
        private static string[] GetTablesUserParametersArray(string containerName, string ownerName, string tableKey)
        {
            return new string[] { containerName, ownerName, "{}", tableKey, string.Empty };
        }

        /// <summary>
        /// The "tableQualifiers" and "selectProperties" entries are stored as JSON strings, with
        /// null inputs serialized as empty lists. The raw selectProperties list is also passed to
        /// Create.
        /// </summary>
        private static GetFieldMetadataParameters CreateGetFieldMetadataParameters(string containerName, string ownerName, string tableName, string tableKey, IList<string> tableQualifiers, List<Property> selectProperties)
        {
            return GetFieldMetadataParameters.Create(new Dictionary<string, object>
                {
                    {"database", containerName },
                    { "owner", ownerName },
                    { "table", tableName },
                    { "tableKey", tableKey },
                    { "tableQualifiers", (tableQualifiers ?? new List<string>()).ToJson() },
                    { "tableProperties", "{}"},
                    { "selectProperties", (selectProperties ?? new List<Property>()).ToJson() },
                    { "tableLoadProperties", "" },
                }, selectProperties
                );
        }

        /// <summary>
        /// Reads an instance property by name, whether public or not. If no such property exists,
        /// the null-conditional yields null, which casts to null for reference types but throws for
        /// non-nullable value types.
        /// </summary>
        private static T GetInternalProperty<T>(this object obj, string propertyName)
        {
            return (T)obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(obj);
        }
    }
}
