namespace Garvovex.Connectors.SDK.Common.Commands
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    using Garvovex.Connectors.SDK.Common.DataContracts;
    using Garvovex.Connectors.SDK.Common.Factories;
    using Garvovex.Connectors.SDK.Common.Properties;
    using Garvovex.Connectors.SDK.Common.Utilities;
    using Garvovex.Connectors.SDK.Common.Logging;
    using Garvovex.Connectors.SDK.Common.JSON;

    /// <summary>
    /// Creates the <see cref="GetConnectionInfoCommandParameters"/> from the request parameters.
    /// </summary>
    public class GetConnectionInfoCommandParametersFactory : ICommandParametersFactory
    {
        /// <summary>
        /// Creates the command parameters. The connection string is taken from the first user parameter.
        /// </summary>
        /// <param name="connectionString">The connection string of the request (not used).</param>
        /// <param name="userId">The user id.</param>
        /// <param name="credentialsConnectionString">The credentials connection string.</param>
        /// <param name="userParameters">The user parameters; the first one is the connection string.</param>
        /// <returns>The command parameters.</returns>
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Only the first user parameter is used, as the connection string. The request's own
            // connection string is ignored, and an empty array gives an empty string.
            string connectionStringParameter = userParameters.Length != 0 ? userParameters[0] : string.Empty;
            // Credentials are never requested through this factory, so the command builds
            // properties without the user id or the credentials string.
            bool includeCredentials = false;
            return new GetConnectionInfoCommandParameters(connectionStringParameter, userId, credentialsConnectionString, includeCredentials);
        }
    }

    /// <summary>
    /// Contains the get connection information command parameters.
    /// </summary>
    [DataContract]
    public class GetConnectionInfoCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetConnectionInfoCommandParameters" /> class.
        /// </summary>
        /// <param name="connectionString">A string contained in the connection file that links to the content source.
        /// For example, <code>CUSTOM CONNECT TO "connectstring=dsn=Excel Files";</code>
        /// The connection string parameter name/value pairs are connector specific.
        /// </param>
        /// <param name="userId">The Garvovex Sense user id. For example, <code>DOMAIN\USERNAME.</code></param>
        /// <param name="credentialsConnectionString">The credentials (name, value) pair containing the username of the authenticate Garvovex Sense user
        /// and the password of used to connect to the underlying source.
        /// The credentials connection string parameter name/value pairs are connector specific.</param>
        /// <param name="includeCredentials">Whether or not to return the credentials in the response.</param>
        public GetConnectionInfoCommandParameters(string connectionString, string userId, string credentialsConnectionString, bool includeCredentials) :
                base(connectionString, userId, credentialsConnectionString)
        {
            this.IncludeCredentials = includeCredentials;
        }

        /// <summary>
        /// Gets or sets a value indicating if the underlying \'userName\' and \'password\' values should be included
        /// when retrieving the connection string information.
        /// </summary>
        [DataMember(Name = "includeCredentials")]
        public bool IncludeCredentials { get; private set; }
    }

    /// <summary>
    /// This command provides a connector an opportunity to modify the connection string when the user first updates the connection dialog.
    /// </summary>
    /// <remarks>This command is useful for:
    /// <list>Adding extra parameters not relevant to the user to the connection string.
    /// <description>For example the ODBC and OLEDB connectors use this to set the according to whether the required provider/driver is available.</description></list>
    /// </remarks>
    /// <example>The following is an example usage of this command.
    /// <code LineNumbers="true" lang="mvc-json" title="Command.json request structure">
    /// HTTP request
    /// https://localhost:5555/data/postcommand
    /// Request parameters 
    /// {
    ///   "capability": "getConnectionInfo",
    ///   "userName": "{userName}",
    ///   "parameters": {
    ///      "connectionstring": "{connectionstring}"
    ///   }
    /// }
    /// <code LineNumbers="true" lang="json" title="Response payload">
    /// </code> </example>
    /// <typeparam name="T">The connection properties object used by this connector.</typeparam>
    public class GetConnectionInfoCommand<T> : IConnectorCommand where T : ConnectionProperties
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetConnectionInfoCommand{T}" /> class.
        /// </summary>
        /// <param name="connectionPropertiesFactory">The connection properties factory.</param>
        public GetConnectionInfoCommand(IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <param name="commandContext">The command context.</param>
        /// <param name="requestParameters">The request containing the command parameters.</param>
        /// <returns>The command response.</returns>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // The cast yields null for any other parameter type, so this command expects
            // GetConnectionInfoCommandParameters.
            GetConnectionInfoCommandParameters parameters = requestParameters as GetConnectionInfoCommandParameters;
            var jsonParameters = IxroRa.Qvx.QvxLibrary.ConnectionStringParser.Parse(parameters.ConnectionStringJson);
            // This stays null until the first encryptable property needs it, and then the
            // credentials string is parsed only once for the whole loop.
            IDictionary<string, string> incomingCredentials = null; // Used for Preload only. Determine which encryptable values were stored.

            // The user id and credentials are passed only when IncludeCredentials is set.
            // Otherwise the properties are built from the connection string alone.
            var connectionProperties = this.connectionPropertiesFactory.CreateFromPropertyMap(jsonParameters, parameters.IncludeCredentials ? parameters.UserId : null, parameters.IncludeCredentials ? parameters.CredentialsConnectionString : null, string.Empty);
            // Dynamic properties are loaded before filtering, so feature flags also apply to them.
            this.connectionPropertiesFactory.LoadDynamicProperties(connectionProperties, commandContext.EngineCallContext);

            // Handle feature flags, dynamic options for "select" inputType and clear out credentials for keyvaluepairsencryptable inputType.
            foreach (Property prop in connectionProperties.PropertiesList.ToList())
            {
                // If property is gated behind feature flag, validate feature flag and remove property if flag is off.
                string propFeatureFlagName = FeatureFlagsResolver.GetFeatureFlagName(prop);
                if (!string.IsNullOrEmpty(propFeatureFlagName))
                {
                    var propFeatureFlagIsOn = FeatureFlagsResolver.HasFeatureFlag(commandContext.EngineCallContext, propFeatureFlagName);
                    // A property is removed only when its flag is known and off. An unknown flag
                    // (null) keeps the property.
                    if (propFeatureFlagIsOn.HasValue && !propFeatureFlagIsOn.Value)
                    {
                        connectionProperties.PropertiesList.Remove(prop);
                        // A removed property needs no further option or credential handling.
                        continue;
                    }
                }

                if (prop.InputType == "select")
                {
                    // If property InputOptions items gated behind feature flags, validate feature flags and remove option items where flag is off.
                    if (prop.InputOptions?.Items != null)
                    {
                        // Remove any dynamic options items not required for this environment.
                        IList<NameValuePair> validPropOptions = prop.InputOptions.Items.ToList();
                        // This iterates the original items while removing from the copy, so the
                        // collection being enumerated is never modified.
                        foreach (NameValuePair option in prop.InputOptions.Items)
                        {
                            string optFeatureFlagName = FeatureFlagsResolver.GetFeatureFlagName(option);
                            if (!string.IsNullOrEmpty(optFeatureFlagName))
                            {
                                var optFeatureFlagIsOn = FeatureFlagsResolver.HasFeatureFlag(commandContext.EngineCallContext, optFeatureFlagName);
                                // if flag is present and is turned off then remove option item.
                                if (optFeatureFlagIsOn.HasValue && !optFeatureFlagIsOn.Value)
                                {
                                    validPropOptions.Remove(option);
                                }
                            }
                        }

                        // A fewer count means at least one option was filtered out. In that case a
                        // clone with the reduced list replaces the property, and when nothing was
                        // removed the original is kept as is.
                        if (validPropOptions.Count < prop.InputOptions.Items.Count)
                        {
                            // Replace InputOptions collection as it has been changed.
                            Property propCopy = prop.Clone();
                            propCopy.InputOptions = this.OverrideOptions(propCopy.InputOptions, validPropOptions);
                            // Later steps in this iteration still use the original prop, not the
                            // clone.
                            connectionProperties.PropertiesList.Swap(prop, propCopy);
                        }
                    }
                }

                if (prop.InputType == "keyvaluepairsencryptable")
                {
                    // A Preload call is recognised by credentials being sent without
                    // IncludeCredentials.
                    if (!parameters.IncludeCredentials && !String.IsNullOrEmpty(parameters.CredentialsConnectionString))
                    {
                        // If this is a Preload call, set a flag in the NameValuePair's whether the matching NameValuePair in the CredentialsConnectionString has an existing value
                        if (incomingCredentials == null)
                        {
                            // check for a credentialsConnectionString with "name=value" format. JSON format will be processed later.
                            if (CommandUtils.IsConnectionStringFormat(parameters.CredentialsConnectionString))
                            {
                                incomingCredentials = IxroRa.Qvx.QvxLibrary.ConnectionStringParser.Parse(parameters.CredentialsConnectionString);
                            }
                        }

                        // The credentials entry named after the property is itself a "name=value"
                        // string of that property's pairs.
                        if (incomingCredentials != null && incomingCredentials.ContainsKey(prop.Name))
                        {
                            // we have any credentials to work with, find any that belong to the current property.
                            var jsonSettings = (prop as NameValuePairCollectionProperty).NameValuePairs;

                            // only set the connsettings property to true if it has an existing value. This allows for a prompt only for those that have pre-existing values.
                            foreach (var keyValue in IxroRa.Qvx.QvxLibrary.ConnectionStringParser.Parse(incomingCredentials[prop.Name]))
                            {
                                // for any property matching a key in the connection settings dictionary collection update the encrypt flag.
                                var nvp = jsonSettings.FirstOrDefault(x => keyValue.Key == x.Name);

                                // if there is a match, determine if the nvp should be encrypted.
                                if (nvp != null)
                                {
                                    // Encrypt marks pairs that already have a stored value, so the
                                    // dialog prompts only for those.
                                    nvp.Encrypt = true;
                                }
                            }
                        }
                    }
                    else if (!parameters.IncludeCredentials)
                    {
                        // If we find any empty nvp user settings are not to be returned (when not from preload) we want to mask that so that it forces user updates.
                        var connSettings = (prop as NameValuePairCollectionProperty).NameValuePairs;

                        // any empty value is set to the encrypt flag when we are returning credentials.
                        connSettings.Where(x => !x.Encrypt && string.IsNullOrEmpty(x.Value)).ToList().ForEach(emptynvp =>
                        {
                            emptynvp.Encrypt = true;
                        });
                    }
                }
            }

            // Data Json debug logging
            foreach (var p in connectionProperties.PropertiesList)
            {
                if (p != null)
                {
                    // Only whether a value exists is logged, never the value itself.
                    var hasValue = string.IsNullOrEmpty(p.Value) ? "no" : "a";
                    SdkLogger.Debug("GetConnectionInfoCommand.Execute: " + p.Name + " has " + hasValue + " value.", commandContext.EngineCallContext);
                }
            }

            // The as cast gives null properties if the factory produced a type other than T.
            return new Response<T>(connectionProperties.SetKeyDisplayName, connectionProperties as T, connectionProperties.ConnectorTag);
        }

        /// <summary>
        /// Only the items change. The collection flags are copied from the original list.
        /// </summary>
        private OptionsList OverrideOptions(OptionsList list, IList<NameValuePair> newItems) => new OptionsList(newItems)
        {
            IsStaticCollection = list.IsStaticCollection,
            CollectionProperty = list.CollectionProperty
        };

        /// <summary>
        /// Contains the command response.
        /// </summary>
        /// <typeparam name="T2">The connection properties object.</typeparam>
        [DataContract]
        internal class Response<T2> : DataContractResponse
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Response{T2}" /> class.
            /// </summary>
            /// <param name="displayName">The display name of the connection to be used in the connection dialog.</param>
            /// <param name="properties">The connection properties of this set.</param>
            /// <param name="connectorTag">The optional connector tag associated with this properties.</param>
            public Response(string displayName, T2 properties, string connectorTag = null)
            {
                this.DisplayName = displayName;
                this.ConnectorTag = connectorTag;
                this.Properties = properties;

                this.Version = VersionUtils.GetProductVersion();
                this.Revision = VersionUtils.GetRevision().ToString();
                this.CopyrightNotice = LocalizableResourcesUI.CopyrightNotice;

                this.Success = true;
            }

            /// <summary>
            /// Gets the connector display name.
            /// </summary>
            [DataMember(Name = "displayName")]
            public string DisplayName { get; private set; }

            /// <summary>
            /// Gets the connector tag.
            /// </summary>
            [DataMember(Name = "connectorTag")]
            public string ConnectorTag { get; private set; }

            /// <summary>
            /// Gets the connection properties.
            /// </summary>
            [DataMember(Name = "properties")]
            public T2 Properties { get; set; }

            /// <summary>
            /// Gets the product version.
            /// </summary>
            [DataMember(Name = "version")]
            public string Version { get; private set; }

            /// <summary>
            /// Gets the product revision.
            /// </summary>
            [DataMember(Name = "revision")]
            public string Revision { get; private set; }

            /// <summary>
            /// Gets the product copy right notice.
            /// </summary>
            [DataMember(Name = "copyrightNotice")]
            public string CopyrightNotice { get; private set; }

            /// <summary>
            /// Gets the properties names.
            /// </summary>
            [DataMember(Name = "propertyMemberNames")]
            public IList<string> PropertyMemberNames
            {
                // The member names are computed from T2 on every read. The empty setter exists
                // only so the data contract can list the member.
                get
                {
                    return CodeGenerationUtils.GetDataMemberNames(typeof(T2));
                }

                private set
                {
                }
            }

            /// <summary>
            /// Gets the json property name containing the primary key for source configurations.
            /// </summary>
            [DataMember(Name = "sourceConfigurationIdPropertyName")]
            public string SourceConfigurationIdPropertyName
            {
                get
                {
                    // This is also computed from T2 on each read. The empty setter below serves
                    // the same purpose.
                    return PropertyMetadataUtils.GetSourceConfigurationCollectionPropertyName(typeof(T2));
                }

                private set
                {
                }
            }
        }
    }
}
