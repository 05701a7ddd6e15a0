/*
 * Holds the metadata a connector publishes: command descriptors serialized through data contracts,
 * the source's identifier-quoting rules, and per-set source configurations with native type
 * mappings. ConnectorMetadata keys configurations by set id and treats the "default" key as the
 * default configuration. GetTypeMapping lowercases the native type name and looks it up first in
 * the named set's mapping, then in a fallback table that InitializeDefaultTypeMappings fills. The
 * static factories build the database and owner select properties that
 * SelectMetadataPropertiesGenerator assembles per prerequisite type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Properties;

namespace Garvovex.Connectors.SDK.Common.Metadata
{

    /// <summary>
    /// The DataMember names are the serialized keys, so renaming one changes the wire format while
    /// the C# property names can change freely.
    /// </summary>
    [DataContract]
    public class CommandInfo
    {
        /// <summary>
        /// Every new command starts visible, and its Behaviour starts with both flags false because
        /// they are bools left at their defaults.
        /// </summary>
        public CommandInfo(string id, string displayName, string description, bool isEnabled)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            IsVisible = true;
            IsEnabled = isEnabled;
            Behaviour = new CommandBehaviour();
        }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "isVisible")]
        public bool IsVisible { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "behaviour")]
        public CommandBehaviour Behaviour { get; set; }

        /// <summary>
        /// Both flags default to false until a caller sets them.
        /// </summary>
        [DataContract]
        public class CommandBehaviour
        {
            [DataMember(Name="oauth")]
            public bool OAuth { get; set; }

            [DataMember(Name = "wait")]
            public bool Wait { get; set; }
        }
    }

    /// <summary>
    /// Declared without an access modifier, so it is internal to this assembly.
    /// </summary>
    class InvalidConnectorMetadataException : Exception
    {
        public InvalidConnectorMetadataException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A default select properties overrider that doesn't do anything.
    /// </summary>
    public class DefaultSelectPropertiesOverrider : ISelectPropertiesOverrider
    {
        /// <summary>
        /// Override properties.  This default implementation doesn't do anything.
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="connectionProperties"></param>
        public void Override(IEnumerable<Property> properties, IConnectionProperties connectionProperties)
        {
        }
    }

    /// <summary>
    /// Describes the source's identifier syntax; DefaultQueryBuilderService reads the delimiters
    /// and CombineQualifiers when it quotes names.
    /// </summary>
    public class SourceInfoMetadata
    {
        public SourceInfoMetadata()
        {
            // The collections are created here and have private setters, so callers fill them but
            // cannot replace them, and they are never null after construction.
            Keywords = new List<string>();
            CustomData = new Dictionary<string, string>();
        }

        /// <summary>
        /// Text placed before and after an identifier, for example "[" and "]".
        /// </summary>
        public string DelimiterStart { get; set; }
        public string DelimiterEnd { get; set; }

        public IList<string> Keywords { get; private set; }

        public string SpecialCharacters { get; set; }

        public string RegexPattern { get; set; }

        public Dictionary<string, string> CustomData { get; private set; }

        // Indicates if the connector combines table qualifiers (Database.Owner.Table) in a single unit or need to delimit individually.
        public bool CombineQualifiers { get; set; }
    }

    public class ConnectorMetadata
    {
        /// <summary>
        /// Key in SourceConfigurationsDictionary that DefaultSourceConfiguration reads.
        /// </summary>
        public const string DefaultSetName = "default";
        /// <summary>
        /// Fallback mappings keyed by lowercased source type name; GetTypeMapping uses them when
        /// the requested set has no entry.
        /// </summary>
        private readonly Dictionary<string, TypeMappingInfo> typeMappingDictionary = new Dictionary<string, TypeMappingInfo>();

        public ConnectorMetadata()
        {
            SourceConfigurationsDictionary = new Dictionary<string, SourceConfiguration>();
        }
        public string Name { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string TitleFragment { get; set; }
        public string Version { get; set; }
        public string VersionTag { get; set; }
        public string HelpUrl { get; set; }
        public int Revision { get; set; }
        public IDictionary<string, SourceConfiguration> SourceConfigurationsDictionary { get; private set; }

        /// <summary>
        /// Returns null rather than throwing when there is no "default" entry.
        /// </summary>
        public SourceConfiguration DefaultSourceConfiguration
        {
            get
            {
                if (!SourceConfigurationsDictionary.ContainsKey(DefaultSetName))
                {
                    return null;
                }

                return SourceConfigurationsDictionary[DefaultSetName];
            }
        }

        public IList<Property> ExecutionOptionsProperties { get; set; }

        public IList<Property> SourceConfigurationSelectionProperties { get; set; }

        public IList<Property> RequiredSelectProperties { get; set; }

        public SelectPrerequisiteType SelectPrerequisiteType { get; set; }

        /// <summary>
        /// Returns null for a blank set id, an unknown set, or a blank tag, so callers never get an
        /// empty or whitespace tag.
        /// </summary>
        public string GetConnectorTag(string setId)
        {
            if (string.IsNullOrWhiteSpace(setId) || !SourceConfigurationsDictionary.ContainsKey(setId) ||
                string.IsNullOrWhiteSpace(SourceConfigurationsDictionary[setId].ConnectorTag))
            {
                return null;
            }

            return SourceConfigurationsDictionary[setId].ConnectorTag;
        }

        /// <summary>
        /// Returns null for a null or empty type name before any lookup is made.
        /// </summary>
        public TypeMappingInfo GetTypeMapping(string setId, string nativeTypeName)
        {
            if (string.IsNullOrEmpty(nativeTypeName))
            {
                return null;
            }

            // Lowercasing means a set's TypeMapping must use lowercase keys; for example "VarChar"
            // is looked up as "varchar".
            nativeTypeName = nativeTypeName.ToLower();
            // The fallback is taken when the set id is blank, the set is unknown, or the set has
            // no entry for the type; for example set "s1" without "varchar" falls through to
            // typeMappingDictionary.
            if (string.IsNullOrWhiteSpace(setId) ||
                !SourceConfigurationsDictionary.ContainsKey(setId) ||
                !SourceConfigurationsDictionary[setId].TypeMapping.ContainsKey(nativeTypeName))
            {
                return typeMappingDictionary.ContainsKey(nativeTypeName) ? typeMappingDictionary[nativeTypeName] : null;
            }

            return SourceConfigurationsDictionary[setId].TypeMapping[nativeTypeName];
        }

        /// <summary>
        /// Keys are SourceType.Name lowercased, matching the lookup in GetTypeMapping.
        /// Later duplicates overwrite earlier ones.
        /// </summary>
        public void InitializeDefaultTypeMappings(IEnumerable<TypeMappingInfo> typeMappingInfos)
        {
            foreach (var typeMappingInfo in typeMappingInfos)
            {
                typeMappingDictionary[typeMappingInfo.SourceType.Name.ToLower()] = typeMappingInfo;
            }
        }

        /// <summary>
        /// Builds the database select input: dependency index 0, so it comes first, with options
        /// drawn from the "database" collection and tagged as influencing tables.
        /// </summary>
        internal static Property CreateDefaultDatabaseProperty()
        {
            var databaseOptions = new OptionsList
            {
                CollectionProperty = Garvovex.Connectors.SDK.Common.Metadata.MetadataPropertyNames.Database
            };

            var result = new Property(Garvovex.Connectors.SDK.Common.Metadata.MetadataPropertyNames.Database, LocalizableResourcesUI.DatabasePropertyDisplayName)
            {
                Description = LocalizableResourcesUI.DatabasePropertyDescription,
                Placeholder = LocalizableResourcesUI.DatabasePlaceholder,
                InputType = InputTypeNames.Select,
                Emit = EmitType.None,
                DependencyIndex = 0,
                InputOptions = databaseOptions,
                MetadataTag = "InfluencesTables"
            };

            return result;
        }

        /// <summary>
        /// The owner defaults to dependency index 1 so that it follows the database;
        /// SelectMetadataPropertiesGenerator passes 0 when owner is the only prerequisite.
        /// </summary>
        internal static Property CreateDefaultOwnerProperty(int dependencyIndex = 1)
        {
            var ownerOptions = new OptionsList
            {
                CollectionProperty = Garvovex.Connectors.SDK.Common.Metadata.MetadataPropertyNames.Owner
            };

            var result = new Property(Garvovex.Connectors.SDK.Common.Metadata.MetadataPropertyNames.Owner, LocalizableResourcesUI.OwnerPropertyDisplayName)
            {
                Description = LocalizableResourcesUI.OwnerPropertyDescription,
                Placeholder = LocalizableResourcesUI.OwnerPlaceholder,
                InputType = InputTypeNames.Select,
                Emit = EmitType.None,
                DependencyIndex = dependencyIndex,
                InputOptions = ownerOptions,
                MetadataTag = "InfluencesTables"
            };

            return result;
        }
    }
}
