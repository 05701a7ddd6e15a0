using System.Collections.Generic;
using System.Linq;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Builds connection properties from JSON, connection strings or property maps, then overlays
    /// user id and credentials.
    /// </summary>
    public class DefaultConnectionPropertiesFactory : IConnectionPropertiesFactory
    {
        protected readonly IConnectorMetadataService connectorMetadataService;

        public DefaultConnectionPropertiesFactory(IConnectorMetadataService connectorMetadataService)
        {
            this.connectorMetadataService = connectorMetadataService;
        }

        public virtual ConnectionProperties CreateFromJson(string json, string userId, string credentialsConnectionString)
        {
            return CreateFromJsonInternal<ConnectionProperties>(json, userId, credentialsConnectionString);
        }

        public virtual ConnectionProperties CreateFromConnectionString(string connectionString, string userId, string credentialsConnectionString)
        {
            var map = ConnectionStringParser.Parse(connectionString);

            return CreateFromPropertyMap(map, userId, credentialsConnectionString, string.Empty);
        }

        public virtual ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId, string credentialsConnectionString, string nvpCredentialsString)
        {
            var properties = new ConnectionProperties();
            Initialize(properties, map, userId, credentialsConnectionString, nvpCredentialsString);
            return properties;
        }

        protected ConnectionProperties CreateFromJsonInternal<T>(string json, string userId, string credentialsConnectionString)
            where T : ConnectionProperties
        {
            ConnectionProperties properties = JsonUtils.ParseJson<T>(json);

            // An empty input type on the first property marks a flat name-value list rather than
            // full property definitions.
            if (properties.PropertiesList.Count > 0 && string.IsNullOrEmpty(properties.PropertiesList.First().InputType))
            {
                // UI sends property value pairs for this property set instead of json data.
                // We need to convert into a connection properties object.
                var propertyValues = this.GetValues(properties);
                // Encrypted pairs are collected before rebuilding, because plain values blank out
                // encrypted entries.
                var nvpCredentialsString = propertyValues.GetEncryptedNameValuePairsString();

                properties = this.CreateFromPropertyMap(
                                propertyValues.Values,
                                    userId,
                                        credentialsConnectionString,
                                            nvpCredentialsString);
            }
            else
            {
                // Full property JSON only overrides the user id field when a user id was supplied.
                if (!string.IsNullOrEmpty(userId))
                {
                    var prop = properties.GetConnectionPropertyByMetadataTag("SpecialFieldUserId");
                    if (prop != null)
                    {
                        prop.Value = userId;
                    }
                }

                if (!string.IsNullOrEmpty(credentialsConnectionString))
                {
                    properties.ApplyCredentialsFromConnectionString(credentialsConnectionString);
                }
            }
            return properties;
        }

        /// <summary>
        /// Merges client properties, their subproperties and execution options into values matched
        /// against the metadata prototypes.
        /// </summary>
        protected virtual PropertyValues GetValues(ConnectionProperties properties)
        {
            ICollection<Property> propertiesList = properties.PropertiesList;
            if (propertiesList == null)
            {
                propertiesList = new List<Property>();
            }

            var connectorProps = connectorMetadataService.GetSourceConfigurationSelectionProperties(); 
            // The first source-configuration selection property names the property set; without
            // one, the default set is used.
            var propertySetKeyName = connectorProps != null && connectorProps.Any() ? connectorProps.First().Name : null;

            IList<Property> prototypeConnectionProperties;

            if (!string.IsNullOrEmpty(propertySetKeyName))
            {
                var prop = properties.PropertiesList
                    .FirstOrDefault(p => p.Name == propertySetKeyName);

                prototypeConnectionProperties = connectorMetadataService
                    .GetConnectorProperties(prop?.Value);
            }
            else
            {
                prototypeConnectionProperties = connectorMetadataService
                    .GetConnectorProperties(null);
            }

            // Get subproperty data from the properties received from the client.
            // This is to ensure that setting values in subproperties is honored to
            // ensure that test connection uses the settings correctly.
            var subProperties = properties.PropertiesList
                .Where(prop => prop.SubPropertyList != null)
                .SelectMany(prop => prop.SubPropertyList);

            // Union removes duplicates by reference only, so same-named properties may both
            // remain, and the later one wins in the map.
            IEnumerable<Property> allPropTypes =
                propertiesList
                .Union(subProperties);
            // Add the execution options so their values get encrypted as needed for unattended execution
            var executionOptions = properties.ExecutionOptionsPropertiesList ?? new List<Property>();

            List<Property> propertyList = allPropTypes
                .Union(executionOptions)
                .ToList();

            return GetPropertyValues(propertyList, prototypeConnectionProperties);
        }

        public virtual void LoadDynamicProperties(ConnectionProperties properties, IxroRa.Qvx.QvxLibrary.EngineCallContext engineCallContext)
        {
            // We don't have custom source so nothing to do.
        }

        /// <summary>
        /// Properties found in neither the prototypes nor the subproperties are skipped silently.
        /// </summary>
        protected PropertyValues GetPropertyValues(List<Property> properties, IList<Property> prototypeProperties)
        {
            var values = new PropertyValues();

            // Extract subproperties that are defined in the properties from before
            var subProperties = properties
                .Where(prop => prop.SubPropertyList != null)
                .SelectMany(prop => prop.SubPropertyList);

            properties.ForEach(p =>
            {
                // If the property is not findable in the prototype property list, it is a subproperty and will
                // be found in the the list of subproperties. Use that if we didn't find it in the prototype properties
                var prop =
                    prototypeProperties.FirstOrDefault(pp => pp.Name == p.Name) ?? subProperties.FirstOrDefault(sp => sp.Name == p.Name);

                // Guard for when there is a subproperty that does exist in one but not the other
                if (prop == null)
                    return;

                // Only pairs marked Encrypt and having a name go into the encrypted string;
                // GetPropertyValue keeps the rest.
                if (prop.InputType == "keyvaluepairsencryptable")
                {
                    // Add the NVPs to the encrypted nvp string (encrypted separately, and put in the returned values)

                    // Make sure the last delimiter is there, otherwise the composer that takes the string apart, will not see the last value
                    string fixedUpNvpString = this.FixupNameValuePairString(ConnectionStringParser.Compose((p as NameValuePairCollectionProperty)
                        .NameValuePairs
                        .Where(nvp => !string.IsNullOrWhiteSpace(nvp.Name) && nvp.Encrypt)
                        .Select(nvp => new KeyValuePair<string, string>(nvp.Name, nvp.Value))));

                    values.EncryptedNameValuePairs[p.Name] = fixedUpNvpString;
                }

                if (InputTypeNames.IsSecurableProperty(prop))
                {
                    values.Values[p.Name] = GetPropertyValue(p);
                }
                else
                {
                    values.Values[p.Name] = GetPropertyValue(p);
                }
            });
            return values;
        }

        /// <summary>
        /// In name-value collections, encrypted pairs keep their name but lose their value, and
        /// nameless pairs are dropped.
        /// </summary>
        protected string GetPropertyValue(Property property)
        {
            if (property as NameValuePairCollectionProperty != null)
            {
                // Make sure the last delimiter is there, otherwise the composer that takes the string apart, will not see the last value
                string fixedupNvpString = this.FixupNameValuePairString(ConnectionStringParser.Compose((property as NameValuePairCollectionProperty)
                    .NameValuePairs
                    .Where(nvp => !string.IsNullOrWhiteSpace(nvp.Name))
                    .Select(nvp => new KeyValuePair<string, string>(nvp.Name, (!nvp.Encrypt) ? nvp.Value : string.Empty))));

                return fixedupNvpString;
            }
            return property.Value;
        }

        /// <summary>
        /// Make sure the last delimiter is there, otherwise any composer or parser will not see the last key/value pair.
        /// </summary>
        /// <param name="nvpString">Name value pair string to check.</param>
        protected string FixupNameValuePairString(string nvpString)
        {
            // Null and empty pass through unchanged; for example "a=1" becomes "a=1;".
            if (string.IsNullOrEmpty(nvpString) ||
                nvpString.EndsWith(";")) 
            {
                return nvpString;
            }
            return nvpString += ";";
        }

        /// <summary>
        /// The property set is chosen by the map value of the set key, and an empty string is used
        /// when the key is absent.
        /// </summary>
        protected virtual void Initialize(ConnectionProperties properties, IDictionary<string, string> map, string userId, string credentialsConnectionString, string nvpCredentialsString)
        {
            var connectorProps = connectorMetadataService.GetSourceConfigurationSelectionProperties();
            var propertySetKeyName = connectorProps != null && connectorProps.Any() ? connectorProps.First().Name : null;

            var keyValueName = (propertySetKeyName != null && map.ContainsKey(propertySetKeyName))
                ? map[propertySetKeyName] : string.Empty;

            var connectionProps = connectorMetadataService.GetConnectorProperties(keyValueName);
            var executionOptionsProps = connectorMetadataService.GetExecutionOptionsProperties();
            var config = connectorMetadataService.GetSourceConfiguration(keyValueName);
            var tag = connectorMetadataService.GetConnectorTag(keyValueName);

            properties.SetKeyDisplayName = config != null ? config.DisplayName : string.Empty;
            properties.ConnectorTag = tag != null ? tag : string.Empty;
            properties.Initialize(connectionProps, executionOptionsProps, connectorProps);
            // Passwords are handled after ApplyValues, so a non-blank Password property is cleared
            // and moved into credentials.
            properties.ApplyValues(map);

            // Initialize does not set passwords in the resulting array.
            // Move that here, except that we should not include the credential structure,
            // it should be handled by the server side encryption handling.
            if (map.ContainsKey("Password"))
            {
                var password = map["Password"];
                var passwordProp = properties.PropertiesList.FirstOrDefault(prop => prop.Name.Equals("Password", System.StringComparison.InvariantCultureIgnoreCase));

                // Setting the password as a credential is something the client may do and not expected to end up here, but
                // better to be safe or we end up sending an encrypted password back for sure.
                if (passwordProp != null && !string.IsNullOrWhiteSpace(passwordProp.Value))
                {
                    password = passwordProp.Value;
                    passwordProp.Value = string.Empty;
                }

                properties.ApplyCredentialsFromConnectionString(password);
            }

            // Explicit credentials and encrypted pairs are applied after the map password, so they
            // take effect last.
            if (!string.IsNullOrEmpty(credentialsConnectionString))
                properties.ApplyCredentialsFromConnectionString(credentialsConnectionString);

            if (!string.IsNullOrEmpty(nvpCredentialsString))
                properties.ApplyNvpCredentials(nvpCredentialsString);

            // Backwards compatibility issue: Be sure to apply the user ids since the metadata may not have the special
            // field user id set as a reserved userid field anymore. We may have to go all the way back to apply before init for this.
            var userIdProperty = properties.GetConnectionPropertyByMetadataTag("SpecialFieldUserId");
            // The user id is filled only when still empty, preferring the argument, then the
            // property's own map key, then "UserId".
            if (userIdProperty != null && string.IsNullOrEmpty(userIdProperty.Value))
            {
                if (!string.IsNullOrEmpty(userId))
                {
                    userIdProperty.Value = userId;
                }
                else if (map.ContainsKey(userIdProperty.Name))
                {
                    userIdProperty.Value = map[userIdProperty.Name];
                }
                else if (map.ContainsKey("UserId"))
                {
                    userIdProperty.Value = map["UserId"];
                }               
            }
        }
    }
}
