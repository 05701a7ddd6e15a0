/*
 * Turns the connection dialog's JSON into the "CUSTOM CONNECT TO" statement, plus an encoded user
 * id and encoded credentials. Execute first trims the table-info cache, then builds connection
 * properties through the factory and derives every response string from them. It returns the
 * separated secret only when requested. When a source connection factory is supplied, it
 * test-connects before answering, so a bad connection ends in an exception rather than a response.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Returns the GARVOVEX connection string to use in the "CUSTOM CONNECT TO" Garvovex scripting command, including user parameters entered by the user in the UI
    /// The Connection Property with tag "SpecialFieldUserId" is returned as the encoded User Id
    /// </summary>
    public class GetConnectionStringCommand : IConnectorCommand, IMetadataCache
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceConnectionFactory sourceConnectionFactory;
        /// <summary>
        /// Settable and possibly null, which is why Execute checks it before use.
        /// </summary>
        public TableInfoCacheService CacheService { get; set; }

        public GetConnectionStringCommand(IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService cacheService, ISourceConnectionFactory sourceConnectionFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            CacheService = cacheService;
            this.sourceConnectionFactory = sourceConnectionFactory;
        }

        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var parameters = requestParameters as GetConnectionStringCommandParameters;

            // Cleanup runs only when a cache exists and caching is on, and it happens before any
            // properties are built.
            if (CacheService != null && CacheService.CachingEnabled)
            {
                CacheService.Cleanup();
            }

            var connectionProperties = connectionPropertiesFactory.CreateFromJson(parameters.ConnectionStringJson, parameters.UserId, parameters.CredentialsConnectionString);

            // The provider is the entry assembly's file name. For example, an entry assembly at
            // C:\bin\connector.exe gives CUSTOM CONNECT TO "provider=connector.exe;..." followed
            // by the property pairs.
            var connectionString = string.Format("CUSTOM CONNECT TO \"provider={0};{1}\"", GetExecutableName(), connectionProperties.ToGarvovexConnectionString(true));

            var specialUseridconnectionProperty = connectionProperties.GetConnectionPropertyByMetadataTag("SpecialFieldUserId");
            // When no property carries the SpecialFieldUserId tag, the response's userId is null.
            var encodedUserId = specialUseridconnectionProperty != null ? ConnectionStringParser.Encode(specialUseridconnectionProperty.Value) : null;

            // SeparateCredentials is passed through here and also decides below whether a secret
            // string is produced.
            var encodedCredentialsString = ConnectionStringParser.Encode(connectionProperties.ToPasswordCredentialsString(false, parameters.SeparateCredentials));

            var connectionSecretString = string.Empty;
            // Without SeparateCredentials the secret stays an empty string, not null.
            if (parameters.SeparateCredentials)
            {
                connectionSecretString = connectionProperties.ToConnectionPasswordString();
            }

            // The using block disposes the source connection even when the test fails and the
            // exception propagates.
            if (sourceConnectionFactory != null)
            {
                string message, detailMessage;
                using (var sourceConnection = sourceConnectionFactory.Create(connectionProperties))
                {
                    if (!sourceConnection.TestConnect(commandContext.EngineCallContext, out message, out detailMessage))
                    {
                        // The message and detail from TestConnect reach the user, and no response
                        // is returned.
                        throw new UserNotificationException(message, detailMessage);
                    }
                }
            }

            return new Response(connectionString, encodedUserId, encodedCredentialsString, connectionSecretString);
        }

        /// <summary>
        /// Only the file name is kept, not the directory; "unknown" is used when the runtime
        /// reports no entry assembly.
        /// </summary>
        public static string GetExecutableName()
        {
            if (Assembly.GetEntryAssembly() != null)
            {
                var fileInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
                return fileInfo.Name;
            }

            return "unknown";
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(string connectionString, string userId, string credentialsConnectionString, string connectionSecretString)
            {
                ConnectionString = connectionString;
                UserId = userId;
                CredentialsConnectionString = credentialsConnectionString;
                ConnectionSecretString = connectionSecretString;
                // Success is always true here, because Execute reports failures by throwing
                // instead.
                Success = true;
            }

            [DataMember(Name = "connectionString")]
            public string ConnectionString { get; set; }

            [DataMember(Name = "userId")]
            public string UserId { get; set; }

            [DataMember(Name = "credentialsConnectionString")]
            public string CredentialsConnectionString { get; set; }

            [DataMember(Name = "connectionSecretString")]
            public string ConnectionSecretString { get; set; }
        }
    }
}
