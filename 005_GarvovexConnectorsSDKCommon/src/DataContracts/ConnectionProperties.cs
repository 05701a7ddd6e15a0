/*
 * Keeps a connection's three property lists and moves values between them and strings. Values come
 * in through ApplyValues, ApplyCredentialsFromConnectionString and ApplyNvpCredentials, and go out
 * through Compose and ComposeCredentials, which filter on each property's Emit setting and on
 * whether it is securable. Every lookup and both composers run over AllProperties: it flattens
 * sub-properties and keeps the first property of each name, in the order selection, connection,
 * execution options. Initialize replaces all three lists, so values applied before it are lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.OAuth;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// The properties of one connection: the connection properties of the chosen source
    /// configuration (the set), the execution options and the set selection properties, with
    /// their values; written to and read from connection strings and credential strings.
    /// </summary>
    [DataContract]
    public class ConnectionProperties : IConnectionProperties
    {
        /// <summary>
        /// Backing fields may be null after DataContract deserialization, because that skips the
        /// constructor; the property getters then put in an empty list.
        /// </summary>
        private ICollection<Property> propertiesList;
        private ICollection<Property> sourceConfigurationSelectionPropertiesList;
        private ICollection<Property> executionOptionsPropertiesList;

        public ConnectionProperties()
        {
            propertiesList = new List<Property>();
            sourceConfigurationSelectionPropertiesList = new List<Property>();
            executionOptionsPropertiesList = new List<Property>();
        }

        /// <summary>
        /// The getter below recreates the list on first use when deserialized data left it null.
        /// </summary>
        [DataMember(Name = "propertiesList")]
        public ICollection<Property> PropertiesList
        {
            get { return propertiesList ?? (propertiesList = new List<Property>()); }
            // The private setter lets the serializer and Initialize replace the whole list.
            private set { propertiesList = value; }
        }

        [DataMember(Name = "sourceConfigurationSelectionPropertiesList")]
        public ICollection<Property> SourceConfigurationSelectionPropertiesList
        {
            get { return sourceConfigurationSelectionPropertiesList ?? (sourceConfigurationSelectionPropertiesList = new List<Property>()); }
            private set { sourceConfigurationSelectionPropertiesList = value; }
        }

        [DataMember(Name = "executionOptionsPropertiesList")]
        public ICollection<Property> ExecutionOptionsPropertiesList
        {
            get { return executionOptionsPropertiesList ?? (executionOptionsPropertiesList = new List<Property>()); }
            private set { executionOptionsPropertiesList = value; }
        }

        /// <summary>
        /// Gets the id of the source configuration set: the value of the first set selection
        /// property; null or empty stands for the default set.
        /// </summary>
        public string SetKey
        {
            // Not a DataMember; it is worked out again from the lists on every read.
            get { return GetSourceConfigurationSetId(); }
        }

        [DataMember(Name = "setKeyDisplayName")]
        public string SetKeyDisplayName { get; set; }

        [DataMember(Name = "connectorTag")]
        public string ConnectorTag { get; set; }

        /// <summary>
        /// Takes the property lists of a set (the caller hands in copies of the metadata's
        /// prototypes); a null list becomes empty.
        /// </summary>
        public void Initialize(IList<Property> connection, IList<Property> executionOptions, IList<Property> sourceConfigurationSelection)
        {
            // Copies into new lists, so later adds or removes on the caller's lists leave these
            // alone; the Property objects themselves are shared.
            PropertiesList = new List<Property>(connection ?? new List<Property>());
            ExecutionOptionsPropertiesList = new List<Property>(executionOptions ?? new List<Property>());
            SourceConfigurationSelectionPropertiesList = new List<Property>(sourceConfigurationSelection ?? new List<Property>());
        }

        /// <summary>
        /// Sets the values of the properties named in the map (names are matched exactly); the
        /// "name=value;..." value of a name-value pair collection becomes its pairs.
        /// </summary>
        public void ApplyValues(IDictionary<string, string> map)
        {
            // AllProperties drops later duplicates, so a name found in two lists is set only on
            // the first, in selection, connection, execution order.
            foreach (var property in AllProperties())
            {
                // Names must match exactly (ordinal), and properties with a null name are never
                // set.
                if (property.Name != null && map.TryGetValue(property.Name, out var value))
                {
                    // No encryption: these are ordinary connection-string values, not credentials.
                    SetValue(property, value, false);
                }
            }
        }

        /// <summary>
        /// Applies credentials given as "name=value;...", as a JSON list of name/value pairs, or
        /// as a bare password, to the securable properties.
        /// </summary>
        public void ApplyCredentialsFromConnectionString(string credentials)
        {
            // Null or empty credentials leave every property as it is.
            if (string.IsNullOrEmpty(credentials))
            {
                return;
            }

            IDictionary<string, string> map;
            // The three formats are tried in order: "name=value;...", then a JSON list, then a
            // bare password.
            if (CommandUtils.IsConnectionStringFormat(credentials))
            {
                map = ConnectionStringParser.Parse(credentials);
            }
            else if (credentials.TrimStart().StartsWith("["))
            {
                // The JSON list is turned into connection-string form and then parsed like the
                // first case.
                map = ConnectionStringParser.Parse(CommandUtils.CreateCredentialsConnectionString(credentials));
            }
            else
            {
                // A bare password goes to the property tagged as the password field, else the
                // first password-type property; with neither, it is dropped.
                var passwordProperty = GetConnectionPropertyByMetadataTag(MetadataTagNames.SpecialFieldPassword)
                    ?? AllProperties().FirstOrDefault(InputTypeNames.IsPasswordProperty);
                if (passwordProperty != null)
                {
                    passwordProperty.Value = credentials;
                }
                return;
            }

            foreach (var credential in map)
            {
                var property = FindByName(credential.Key);
                // Unknown names and non-securable properties are skipped, so a credential string
                // cannot overwrite ordinary settings.
                if (property != null && InputTypeNames.IsSecurableProperty(property))
                {
                    SetValue(property, credential.Value, true);
                }
            }
        }

        /// <summary>
        /// Applies the encrypted pairs of name-value pair collections, given as property name to
        /// "name=value;..." (see PropertyValues.GetEncryptedNameValuePairsString).
        /// </summary>
        public void ApplyNvpCredentials(string nvpCredentialsString)
        {
            // Keys that name no property, or a property that is not a name-value pair collection,
            // are ignored.
            foreach (var entry in ConnectionStringParser.Parse(nvpCredentialsString))
            {
                (FindByName(entry.Key) as NameValuePairCollectionProperty)?.ApplyPairs(entry.Value, true);
            }
        }

        public string ToGarvovexConnectionString(bool excludeCredentials = false)
        {
            // Collection properties are written even when excludeCredentials is true; only plain
            // securable values are left out.
            return Compose(p => p.Emit == EmitType.All || p.Emit == EmitType.GarvovexOnly, excludeCredentials);
        }

        public string ToSourceConnectionString()
        {
            // Plain securable values are always left out of the source string.
            return Compose(p => p.Emit == EmitType.All || p.Emit == EmitType.SourceOnly, true);
        }

        public string ToPasswordCredentialsString(bool sourceConnection = true, bool userCredentialsOnly = false)
        {
            // sourceConnection picks SourceOnly or GarvovexOnly properties (All counts for both);
            // userCredentialsOnly keeps only password-type or password-tagged properties.
            return ComposeCredentials(sourceConnection, p => !userCredentialsOnly || IsUserCredential(p));
        }

        /// <summary>
        /// Returns the connection's own secrets, the securable properties that are not user
        /// credentials, as "name=value;...".
        /// </summary>
        public string ToConnectionPasswordString()
        {
            // Uses the Garvovex side, as sourceConnection is false.
            return ComposeCredentials(false, p => !IsUserCredential(p));
        }

        public IList<NameValuePair> GetDynamicItemList(string collectionPropertyName)
        {
            var property = GetConnectionProperty(collectionPropertyName);
            // A missing property or missing options gives a new empty list, so callers can
            // enumerate without a null check.
            return property?.InputOptions?.Items ?? new List<NameValuePair>();
        }

        public Property GetConnectionProperty(string name)
        {
            // Name is tried first (exact, then case-insensitive); only then is the argument taken
            // as a metadata tag.
            return FindByName(name) ?? GetConnectionPropertyByMetadataTag(name);
        }

        public Property GetExecutionOptionProperty(string name)
        {
            // Looks only at the top level of the execution options, not their sub-properties: a
            // case-insensitive name match wins over a tag match.
            return ExecutionOptionsPropertiesList.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? ExecutionOptionsPropertiesList.FirstOrDefault(p => p.HasMetadataTag(name));
        }

        public Property GetConnectionPropertyByMetadataTag(string metadataTag)
        {
            return GetConnectionPropertyListByMetadataTag(metadataTag).FirstOrDefault();
        }

        public IEnumerable<Property> GetConnectionPropertyListByMetadataTag(string metadataTag)
        {
            return AllProperties().Where(p => p.HasMetadataTag(metadataTag));
        }

        /// <summary>
        /// Builds the OAuth server settings from the properties tagged for them.
        /// </summary>
        public OAuthServer GetOAuthServerSettings()
        {
            // A tag with no property leaves its setting null.
            var server = new OAuthServer
            {
                AuthorizeUrl = GetConnectionPropertyByMetadataTag(MetadataTagNames.OAuthServerAuthUrl)?.Value,
                TokenUrl = GetConnectionPropertyByMetadataTag(MetadataTagNames.OAuthServerTokenUrl)?.Value,
                ClientId = GetConnectionPropertyByMetadataTag(MetadataTagNames.OAuthClientId)?.Value,
                ClientSecret = GetConnectionPropertyByMetadataTag(MetadataTagNames.OAuthClientSecret)?.Value,
                RequestScope = GetConnectionPropertyByMetadataTag(MetadataTagNames.OAuthScope)?.Value,
                RedirectUrl = GetConnectionPropertyByMetadataTag(MetadataTagNames.OAuthRedirectUrl)?.Value
            };

            // Entries are added in property order; a later entry with the same key overwrites an
            // earlier one.
            foreach (var property in GetConnectionPropertyListByMetadataTag(MetadataTagNames.OAuthAdvancedParameter))
            {
                if (property is NameValuePairCollectionProperty collectionProperty)
                {
                    // Pairs with a blank name are skipped.
                    foreach (var nvp in collectionProperty.NameValuePairs.Where(nvp => !string.IsNullOrWhiteSpace(nvp.Name)))
                    {
                        server.AdvancedParameters[nvp.Name] = nvp.Value;
                    }
                }
                else if (!string.IsNullOrEmpty(property.Value))
                {
                    // Keyed by NativeName when it is set, else by Name.
                    server.AdvancedParameters[property.NativeName ?? property.Name] = property.Value;
                }
            }

            return server;
        }

        private string GetSourceConfigurationSetId()
        {
            // Only the first selection property decides the set.
            var selectionProperty = SourceConfigurationSelectionPropertiesList.FirstOrDefault();
            if (selectionProperty == null)
            {
                return null;
            }

            // The connection list may hold an edited property of the same name, whose value wins;
            // e.g. selection "set" with null and connection "set" with "sap" gives "sap".
            var property = Flatten(PropertiesList).FirstOrDefault(p => p.Name == selectionProperty.Name);
            return (property ?? selectionProperty).Value;
        }

        /// <summary>
        /// The "name=value;..." value of a name-value pair collection becomes its pairs (encrypted
        /// ones for credentials); any other property takes the value as it is.
        /// </summary>
        private static void SetValue(Property property, string value, bool encrypt)
        {
            if (property is NameValuePairCollectionProperty collectionProperty)
            {
                collectionProperty.ApplyPairs(value, encrypt);
            }
            else
            {
                property.Value = value;
            }
        }

        private static bool IsUserCredential(Property property)
        {
            return InputTypeNames.IsPasswordProperty(property) || property.HasMetadataTag(MetadataTagNames.SpecialFieldPassword);
        }

        /// <summary>
        /// The selection, connection (with sub-properties) and execution option properties,
        /// the first of each name only.
        /// </summary>
        private IEnumerable<Property> AllProperties()
        {
            // Null names count as the empty string, so only the first nameless property is kept.
            var names = new HashSet<string>();
            // ToList runs the filter once; since the Where adds to the HashSet, a lazy sequence
            // would come back empty when enumerated a second time.
            return Flatten(SourceConfigurationSelectionPropertiesList)
                .Concat(Flatten(PropertiesList))
                .Concat(Flatten(ExecutionOptionsPropertiesList))
                .Where(p => p != null && names.Add(p.Name ?? string.Empty))
                .ToList();
        }

        private static IEnumerable<Property> Flatten(IEnumerable<Property> properties)
        {
            foreach (var property in properties)
            {
                yield return property;
                // Null entries are yielded and then dropped by AllProperties, but are never
                // descended into.
                if (property?.SubPropertyList != null)
                {
                    foreach (var subProperty in Flatten(property.SubPropertyList))
                    {
                        yield return subProperty;
                    }
                }
            }
        }

        private Property FindByName(string name)
        {
            var properties = AllProperties();
            // Exact match first, then case-insensitive; each call rebuilds AllProperties.
            return properties.FirstOrDefault(p => p.Name == name)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private string Compose(Func<Property, bool> emitted, bool excludeCredentials)
        {
            var builder = new StringBuilder();
            // Output order follows AllProperties: selection, connection, then execution options.
            foreach (var property in AllProperties().Where(emitted))
            {
                if (property is NameValuePairCollectionProperty collectionProperty)
                {
                    var pairs = collectionProperty.ComposePairs(false);
                    // An empty pair string adds nothing for the collection.
                    if (pairs.Length > 0)
                    {
                        builder.Append(ConnectionStringParser.ComposeProperty(property.Name, pairs, true));
                    }
                }
                else if (property.Value != null && !(excludeCredentials && InputTypeNames.IsSecurableProperty(property)))
                {
                    // Only reached for a non-null value (and, with excludeCredentials, a
                    // non-securable property); an empty string is still written.
                    builder.Append(ConnectionStringParser.ComposeProperty(property.Name, property.Value, true));
                }
            }

            return builder.ToString();
        }

        private string ComposeCredentials(bool sourceConnection, Func<Property, bool> filter)
        {
            var builder = new StringBuilder();
            foreach (var property in AllProperties().Where(p => InputTypeNames.IsSecurableProperty(p) && filter(p)))
            {
                // All counts for both sides; otherwise the Emit type must match the side
                // requested.
                var emitted = property.Emit == EmitType.All || property.Emit == (sourceConnection ? EmitType.SourceOnly : EmitType.GarvovexOnly);
                // Collections give their pairs through ComposePairs(true), unlike the false passed
                // by Compose.
                var value = property is NameValuePairCollectionProperty collectionProperty ? collectionProperty.ComposePairs(true) : property.Value;
                // Unlike Compose, empty values are skipped as well as null ones.
                if (emitted && !string.IsNullOrEmpty(value))
                {
                    builder.Append(ConnectionStringParser.ComposeProperty(property.Name, value, true));
                }
            }

            return builder.ToString();
        }
    }
}
