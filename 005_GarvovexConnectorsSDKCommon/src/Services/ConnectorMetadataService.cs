/*
 * Answers questions about a connector from one ConnectorMetadata object that Autofac injects.
 * Scalar values such as Id and Version are copied once in the constructor. The remaining queries
 * read the metadata on each call. A set id selects one source configuration, and each method
 * decides for itself what an empty or unknown id means. GetSourceConfiguration falls back to the
 * default configuration, or to the only one, and throws if neither exists. GetConnectorProperties
 * instead returns null for an unknown id. Property lists come back as new lists of cloned items
 * rather than the metadata's own collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Services
{
    public class ConnectorMetadataService : IConnectorMetadataService
    {
        private readonly ConnectorMetadata connectorMetadata;

        /// <summary>
        /// Autofac resolves the parameter to the ConnectorMetadata registered under the key
        /// "ConnectorMetadata".
        /// </summary>
        public ConnectorMetadataService([KeyFilter("ConnectorMetadata")]ConnectorMetadata connectorMetadata)
        {
            this.connectorMetadata = connectorMetadata;

            this.Id = this.connectorMetadata.Id;
            this.Title = this.connectorMetadata.Title;
            this.TitleFragment = this.connectorMetadata.TitleFragment;
            this.Version = this.connectorMetadata.Version;
            this.VersionTag = this.connectorMetadata.VersionTag;
            this.Revision = this.connectorMetadata.Revision;
            this.HelpUrl = this.connectorMetadata.HelpUrl;
        }

        public string Id { get; private set; }

        public string Title { get; private set; }

        public string TitleFragment { get; private set; }

        public string Version { get; private set; }

        public string VersionTag { get; private set; }

        public int Revision { get; private set; }

        /// <summary>
        /// Unlike the other copied values, this one has a public setter, so it can drift from the
        /// injected metadata after construction.
        /// </summary>
        public string HelpUrl { get; set; }

        public SelectPrerequisiteType SelectPrerequisiteType => connectorMetadata.SelectPrerequisiteType;

        /// <summary>
        /// Produces one pair per source configuration, with the display name as name and the id as
        /// value, in the dictionary's enumeration order.
        /// </summary>
        public IEnumerable<NameValuePair> GetConfigurations()
        {
            return connectorMetadata.SourceConfigurationsDictionary.Values.Select(pc =>
                new NameValuePair(pc.DisplayName, pc.Id));
        }

        /// <summary>
        /// An empty or null setId resolves to the default configuration, then to the only
        /// configuration if exactly one exists, and otherwise to null. A non-empty setId that is
        /// not a key also yields null; this method does not use GetSourceConfiguration's fallback.
        /// </summary>
        public IList<Property> GetConnectorProperties(string setId = null)
        {
            ICollection<Property> properties;

            if (string.IsNullOrEmpty(setId))
            {
                if (connectorMetadata.DefaultSourceConfiguration != null)
                {
                    properties = connectorMetadata.DefaultSourceConfiguration.PropertiesList;
                }
                else if (connectorMetadata.SourceConfigurationsDictionary.Count == 1)
                {
                    properties = connectorMetadata.SourceConfigurationsDictionary.First().Value.PropertiesList;
                }
                else
                {
                    properties = null;
                }
            }
            else
            {
                properties = connectorMetadata.SourceConfigurationsDictionary.ContainsKey(setId) ? connectorMetadata.SourceConfigurationsDictionary[setId].PropertiesList : null;
            }

            if (properties == null)
            {
                return null;
            }

            // Each property is replaced by its Clone() result in a fresh list, so callers that
            // edit the list do not change the metadata's own collection.
            return properties.Select(p => p.Clone()).ToList();
        }

        public IList<Property> GetSourceConfigurationSelectionProperties()
        {
            var selectionProperties = connectorMetadata.SourceConfigurationSelectionProperties;

            if (selectionProperties == null)
            {
                return null;
            }

            return selectionProperties.Select(p => p.Clone()).ToList();
        }

        /// <summary>
        /// Goes through GetSourceConfiguration, so an unknown setId falls back to the default or
        /// single configuration, or throws KeyNotFoundException when there is neither.
        /// </summary>
        public IList<NameValuePair> GetSourceConfigurationSelectionControlOptions(string setId)
        {
            var options = GetSourceConfiguration(setId).SelectControlOptions;

            if (options == null)
            {
                return null;
            }

            return options.ToList();
        }

        /// <summary>
        /// Resolves setId the same way as GetSourceConfiguration and throws the same
        /// KeyNotFoundException when no configuration can be chosen.
        /// </summary>
        public string GetConnectorTag(string setId)
        {
            return GetSourceConfiguration(setId).ConnectorTag;
        }

        public IList<Property> GetExecutionOptionsProperties()
        {
            var executionOptionsProperties = connectorMetadata.ExecutionOptionsProperties;

            if (executionOptionsProperties == null)
            {
                return null;
            }

            return executionOptionsProperties.Select(p => p.Clone()).ToList();
        }

        /// <summary>
        /// The out value and the returned list always come from the same level. An empty or unknown
        /// setId gives the connector-wide prerequisite type and clones of the connector's own
        /// required properties.
        /// </summary>
        public IList<Property> GetRequiredSelectProperties(string setId, out SelectPrerequisiteType selectPrerequisiteType)
        {
            if (string.IsNullOrEmpty(setId) || !connectorMetadata.SourceConfigurationsDictionary.ContainsKey(setId))
            {
                selectPrerequisiteType = SelectPrerequisiteType;
                return connectorMetadata.RequiredSelectProperties.Select(p => p.Clone()).ToList();
            }

            // A known setId takes its configuration's own prerequisite type. The list is then
            // built by SelectMetadataPropertiesGenerator from that type and the configuration's
            // required properties, not cloned.
            selectPrerequisiteType = connectorMetadata.SourceConfigurationsDictionary[setId].SelectPrerequisiteType;
            return SelectMetadataPropertiesGenerator.CreateProperties(
                selectPrerequisiteType,
                connectorMetadata.SourceConfigurationsDictionary[setId].RequiredSelectProperties);

        }

        /// <summary>
        /// Resolution order: an exact key match first, then DefaultSourceConfiguration, then the
        /// sole entry when the dictionary holds exactly one.
        /// </summary>
        public SourceConfiguration GetSourceConfiguration(string setId = null)
        {
            if (string.IsNullOrEmpty(setId) || !connectorMetadata.SourceConfigurationsDictionary.ContainsKey(setId))
            {
                if (connectorMetadata.DefaultSourceConfiguration != null)
                {
                    return connectorMetadata.DefaultSourceConfiguration;
                }
                else if (connectorMetadata.SourceConfigurationsDictionary.Count == 1)
                {
                    return connectorMetadata.SourceConfigurationsDictionary.First().Value;
                }
                else
                {
                    // Reached when setId is empty or unknown, no default is set, and there are
                    // zero or several configurations. For example, with setId "x" and 3
                    // configurations, the message ends "x. Total data source id count: 3".
                    throw new KeyNotFoundException(
                        string.Format("The data source id cannot be found: {0}. Total data source id count: {1}",
                        setId, connectorMetadata.SourceConfigurationsDictionary.Count));
                }
            }

            return connectorMetadata.SourceConfigurationsDictionary[setId];
        }

        public TypeMappingInfo GetTypeMapping(string setId, string nativeTypeName)
        {
            return connectorMetadata.GetTypeMapping(setId, nativeTypeName);
        }

        /// <summary>
        /// Yields the name of the first selection property, or null when that list is null or
        /// empty.
        /// </summary>
        public string GetSourceConfigurationSetId()
        {
            if (connectorMetadata.SourceConfigurationSelectionProperties == null)
            {
                return null;
            }

            var property = connectorMetadata.SourceConfigurationSelectionProperties.FirstOrDefault();
            if (property == null)
            {
                return null;
            }

            return property.Name;
        }
    }
}
