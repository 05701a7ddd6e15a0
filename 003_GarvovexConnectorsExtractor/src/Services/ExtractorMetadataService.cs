/*
 * Implements ISourceMetadataService for the extractor connector. Containers are three fixed names
 * and owners are never listed. Extractors (tables), their fields, languages and logical systems
 * all come from an SapExtractorConnection. Every call that needs SAP data creates a new connection
 * and runs SapTestConnection before its query method, so no connection is kept between calls.
 * GetItemsByProperty routes select-list requests by property name to these sources and wraps any
 * failure in one exception. GetSourceInfoMetadata declares the quoting delimiters and extra
 * keywords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using log4net;
using log4net.Config;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.Extractor.Services
{
    /// <summary>
    /// Provides metadata of SAP extractors
    /// </summary>
    public class ExtractorMetadataService: ISourceMetadataService
    {
        /// <summary>
        /// log4net returns the same logger for the same name, so this logger, the query builder's
        /// logger and Tokenizer's default logger all write to the one logger named "Log".
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger("Log");
        /// <summary>
        /// Gets the container names (used for the first-level nesting). Fixed placeholder names are returned.
        /// </summary>
        /// <param name="connectionProperties">The connection properties.</param>
        /// <returns></returns>
        public IEnumerable<string> GetContainerNames(IConnectionProperties connectionProperties, EngineCallContext engineCallContext = null)
        {
            // The same three names are returned whatever the connection. A new list is built on
            // each call, so a caller that changes it affects only its own copy.
            return new List<string>() {"Container1", "Container2","Container3"};
        }
        /// <summary>
        /// Gets the owner names (used for the second-level nesting). Owners are not used, thus null 
        /// is returned.
        /// </summary>
        /// <param name="connectionProperties">The connection properties.</param>
        /// <param name="parameters">Additional parameters, including container name.</param>
        /// <returns></returns>
        public IEnumerable<string> GetOwnerNames(IConnectionProperties connectionProperties, GetOwnerMetadataParameters parameters, EngineCallContext engineCallContext = null)
        {
            // Both branches return null. GetItemsByProperty turns that null into an empty owner
            // list.
            if (parameters.ContainerName == null)
            {
                return null;
            }

          return null;
        }

        /// <summary>
        /// Gets the table metadata. These are the extractors of the SAP system.
        /// </summary>
        /// <param name="connectionProperties">The connection properties.</param>
        /// <param name="parameters">Additional parameters, including logical system and whether hierarchy extractors are displayed.</param>
        /// <returns></returns>
        public IEnumerable<TableInfo> GetTables(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters, EngineCallContext engineCallContext = null)
        {
            // A new connection is created and tested for this call alone, and the test runs before
            // any extractor is read.
            var extractorConnection = new SapExtractorConnection();
            extractorConnection.SapTestConnection(connectionProperties);
            // The select dialog's language, else the connection's logon language, else "E".
            string language = parameters.CustomParameters.GetStringValue("language") ?? connectionProperties.PropertiesList.FirstOrDefault(p => p.Name == "logonlanguage")?.Value ?? "E";
            // When no logical system was chosen this can be null, and it is passed on unchanged.
            string logicalsystem=parameters.CustomParameters.GetStringValue("logicalsystem");
            // Only the value 1 turns on hierarchy extractors. Any other value gives false.
            bool hierarchies = parameters.CustomParameters.GetIntValue("displayextractorshierarchies") == 1;
            return extractorConnection.GetExtractors(connectionProperties, language, logicalsystem, hierarchies);
        }

        public IEnumerable<HierarchicalTableInfo> GetTableHierarchy(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters, out bool completeHierarchyLoad)
        {
            // Every call throws, so hierarchy browsing is unavailable through this service.
            throw new System.NotImplementedException("GetTableHierarchy() not implemented!");
        }

        public IEnumerable<FieldInfo> GetFields(IConnectionProperties connectionProperties, GetFieldMetadataParameters parameters, EngineCallContext engineCallContext = null)
        {
            _log.Debug("Trying to do GetFields");
            // Uses the same pattern as GetTables: a new connection, tested before
            // GetExtractorFields reads the fields.
            var extractorConnection = new SapExtractorConnection();
            extractorConnection.SapTestConnection(connectionProperties);
            return extractorConnection.GetExtractorFields(connectionProperties,parameters);

        }
        public IEnumerable<Property> GetGlobalTableProperties(IConnectionProperties connectionProperties, CustomParametersDictionary parameters)
        {
            // An empty list rather than null, so callers can enumerate it without a check.
            return new List<Property>();
        }

        public Dictionary<string, bool> GetSAPFeatures(IConnectionProperties connectionProperties)
        {
            // This returns null, not an empty dictionary, so callers must check before reading it.
            return null;
        }
        public ItemsData GetItemsByProperty(SDK.Common.Commands.ICommandContext context,
            IConnectionProperties connectionProperties, CustomParametersDictionary parameters, string propertyName,
            string tableKey = null)
        {
            IEnumerable<NameValuePair> items;
            try
            {
                // Property names are matched exactly. Names not listed here fall to the default
                // case.
                switch (propertyName)
                {
                    case "database":
                    {
                        // The "database" list is the three fixed container names, each wrapped in
                        // a NameValuePair.
                        items = GetContainerNames(connectionProperties)
                            .Select(name => new NameValuePair(name));
                        break;
                    }

                    case "owner":
                    {
                        // GetOwnerNames returns null, which is treated here as an empty owner list.
                        items = (GetOwnerNames(connectionProperties, GetOwnerMetadataParameters.Create(parameters))
                                 ?? Enumerable.Empty<string>())
                            .Select(name => new NameValuePair(name));
                        break;
                    }
                    case "logicalsystem":
                    {
                        _log.Info("Retrieving logical systems");
                        var extractorConnection = new SapExtractorConnection();
                        extractorConnection.SapTestConnection(connectionProperties);
                        // The logical systems come from mode 0 of GetLanguagesAndExtractors and
                        // are passed through as returned.
                        items = extractorConnection.GetLanguagesAndExtractors(connectionProperties, 0);

                        break;
                    }
                    case "language":
                    {
                        _log.Info("Retrieving available languages");
                        var extractorConnection = new SapExtractorConnection();
                        extractorConnection.SapTestConnection(connectionProperties);
                        // Languages come from mode 1. Each pair is rebuilt with the returned Value
                        // as the first constructor argument and Name as the second, unlike the
                        // logical-system pairs, which are used as returned.
                        items = extractorConnection.GetLanguagesAndExtractors(connectionProperties, 1)
                            .Select(p => new NameValuePair(p.Value, p.Name));

                        break;
                    }


                    default:
                        // An unknown property name gives an empty list instead of an error.
                        items = new List<NameValuePair>();
                        break;

                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in the switch, connection failures included, becomes a
                // plain Exception. Its message is this prefix, a newline and the inner message.
                // The inner exception object and its stack are not attached.
                throw new System.Exception("Error when communication with Network Service:" +System.Environment.NewLine + ex.Message);
            }
            
            
            return new ItemsData(items);
        }

        public SourceInfoMetadata GetSourceInfoMetadata(IConnectionProperties connectionProperties, EngineCallContext engineCallContext = null)
        {
            // The double quote is set as both the start and the end delimiter.
            var sourceInfoMetadata = new SourceInfoMetadata()
            {
                DelimiterStart = "\"",
                DelimiterEnd = "\"",
                SpecialCharacters = "_@##$"
            };

            // FIRST and SUM are added to the Keywords collection after the object is built.
            sourceInfoMetadata.Keywords.Add("FIRST");
            sourceInfoMetadata.Keywords.Add("SUM");
            return sourceInfoMetadata;
        }

    }
}
