using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;

using Autofac;

using IxroRa.Qvx.QvxLibrary;

using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    /// <summary>
    /// Encrypts secret connection-string fields in replies and decrypts them in incoming requests,
    /// for the commands listed below only.
    /// </summary>
    public class QvxEncryptor
    {
        /// <summary>
        /// List of QVX commands which must have connection strings encrypted. All other commands will be ignored by encryption service.
        /// </summary>
        private static readonly List<QvxCommand> CommandsForEncryption = new List<QvxCommand> { QvxCommand.QVX_TEST_CONNECTION, QvxCommand.QVX_GET_TABLES, QvxCommand.QVX_CONNECT_AND_SELECT, QvxCommand.QVX_EXTRACT_QUERY };
        /// <summary>
        /// Always treated as secret, in addition to the fields tagged in connector metadata. They
        /// are matched case-insensitively.
        /// </summary>
        private static readonly List<string> QvPropertiesForEncryption = new List<string>(){ "Password", "UserId" };

        /// <summary>
        /// Rewrites the connection string held in the first output value of a successful reply.
        /// Failed replies and other commands pass through unchanged.
        /// </summary>
        public static void EncryptReply(IContainer container, QvxRequest request, QvxReply reply)
        {
            // Only for production code there is some try/catch. If something goes wrong in here, we just return response, not encrypted.
            // Not throwing because otherwise there is a risk that a lot of other commands will be broken.
            // Just logging errors if something goes wrong.

            if (!CommandsForEncryption.Contains(request.Command) || reply.Result != QvxResult.QVX_OK)
            {
                return;
            }

            const int connectionStringIndex = 0;
            // A missing or empty output array is treated as having no connection string.
            String connectionStringValue = (reply.OutputValues != null && reply.OutputValues.Length >= connectionStringIndex + 1) ? reply.OutputValues[connectionStringIndex] : null;
            if (string.IsNullOrEmpty(connectionStringValue))
            {
                return;
            }

            try
            {
                bool anyUpdate = false;
                var map = QvxConnection.ParseConnectionString(connectionStringValue);
                // The properties are built with the secret fields removed, so the enabled check
                // never sees secret values, whether encrypted or plain.
                var connectionProperties = GetConnectionProperties(container, connectionStringValue);

                IEncryptionService encryptionService = container.Resolve<IEncryptionService>();
                if (!encryptionService.IsEncryptionEnabled(connectionProperties))
                {
                    return;
                }

                // go through all keys
                // map object is key value pair of connection string properties
                // propertiesForEncryption list will have list of properties which needs to be encrypted
                foreach (string property in GetPropertiesForEncryption(connectionProperties))
                {
                    // Keys match case-insensitively, because the list is lower-case and each key
                    // is lowered before comparing. If keys differ only in case, the first one
                    // found wins.
                    string propertyName = map.Keys.FirstOrDefault(x => x.ToLower() == property);
                    // Empty values are left as they are, so nothing is encrypted for a blank
                    // secret.
                    if (propertyName != null && !string.IsNullOrEmpty(map[propertyName]))
                    {
                        map[propertyName] = encryptionService.Encrypt(map[propertyName]);
                        anyUpdate = true;
                    }
                }

                // When nothing changed, the original string is kept exactly rather than rebuilt by
                // CreateModifiedConnectionString.
                if (!anyUpdate)
                {
                    return;
                }

                // prepare updated connection string, with encrypted values
                string updatedConnectionString = CreateModifiedConnectionString(map);
                reply.OutputValues[connectionStringIndex] = updatedConnectionString;
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(ex.Message);
            }
        }

        /// <summary>
        /// Mirror of EncryptReply for requests. It runs for the listed commands and writes the
        /// decrypted string back into the parameter it came from.
        /// </summary>
        public static void DecryptRequest(IContainer container, QvxRequest request)
        {
            // Only for production code there is some try/catch. If something goes wrong in here, we just return request, not decrypted.
            // Not throwing because otherwise there is a risk that a lot of other commands will be broken.
            // Just logging errors if something goes wrong.

            if (!CommandsForEncryption.Contains(request.Command))
            {
                return;
            }

            int connectionStringIndex;
            string connectionStringValue = ExtractConnectionString(request, out connectionStringIndex);
            if (string.IsNullOrEmpty(connectionStringValue))
            {
                return;
            }

            try
            {
                bool anyUpdate = false;
                var map = QvxConnection.ParseConnectionString(connectionStringValue);
                var connectionProperties = GetConnectionProperties(container, connectionStringValue);

                IEncryptionService encryptionService = container.Resolve<IEncryptionService>();
                if (!encryptionService.IsEncryptionEnabled(connectionProperties))
                {
                    return;
                }

                // go through all keys
                // map object is key value pair of connection string properties
                // propertiesForEncryption list will have list of properties which needs to be decrypted
                foreach (string property in GetPropertiesForEncryption(connectionProperties))
                {
                    string propertyName = map.Keys.FirstOrDefault(x => x.ToLower() == property);
                    if (propertyName != null && !string.IsNullOrEmpty(map[propertyName]))
                    {
                        // A value that Encrypt did not produce decrypts to an empty string.
                        map[propertyName] = encryptionService.Decrypt(map[propertyName]);
                        anyUpdate = true;
                    }
                }

                if (!anyUpdate)
                {
                    return;
                }

                // prepare updated connection string, with decrypted values
                string updatedConnectionString = CreateModifiedConnectionString(map);
                request.Parameters[connectionStringIndex] = updatedConnectionString;
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(ex.Message);
            }
        }

        /// <summary>
        /// Works in two passes. The first builds properties from only the source-configuration
        /// fields to learn which fields are secret; the second rebuilds from the full string minus
        /// those fields, e.g. "Host=h;Password=p;Port=1" leaves Host and Port.
        /// </summary>
        private static IConnectionProperties GetConnectionProperties(IContainer container, string connectionString)
        {
            var connectionStringProperties = ConnectionStringParser.Parse(connectionString);
            var connectorMetadataService = container.Resolve<IConnectorMetadataService>();
            var connectionProperties = connectorMetadataService
                                                .GetSourceConfigurationSelectionProperties()
                                                .Select(x => x.Name.ToLower());
            IConnectionPropertiesFactory connectionPropertiesFactory = container.Resolve<IConnectionPropertiesFactory>();
            var destinationConfigurationPropertyMap = connectionStringProperties
                                                        .Where(x => connectionProperties.Contains(x.Key.ToLower()))
                                                        .ToDictionary(x => x.Key, y => y.Value);
            var tempConnectionProperties = connectionPropertiesFactory.CreateFromPropertyMap(destinationConfigurationPropertyMap);
            var propertiesForEncryption = GetPropertiesForEncryption(tempConnectionProperties);
            var finalMap = connectionStringProperties
                                .Where(x => !propertiesForEncryption.Contains(x.Key.ToLower()))
                                .ToDictionary(x => x.Key, y => y.Value);
            return connectionPropertiesFactory.CreateFromPropertyMap(finalMap);
        }

        /// <summary>
        /// The connection string's position depends on the command: 0 for extract and
        /// connect-and-select, 1 for test connection, 2 for get tables.
        /// </summary>
        private static string ExtractConnectionString(QvxRequest request, out int connectionStringIndex)
        {
            connectionStringIndex = 0;

            switch (request.Command)
            {
                case QvxCommand.QVX_EXTRACT_QUERY:
                case QvxCommand.QVX_CONNECT_AND_SELECT:
                    connectionStringIndex = 0;
                    break;

                case QvxCommand.QVX_TEST_CONNECTION:
                    connectionStringIndex = 1;
                    break;

                case QvxCommand.QVX_GET_TABLES:
                    connectionStringIndex = 2;
                    break;
            }

            // Too few parameters means there is no connection string, and the caller then leaves
            // the request unchanged.
            if (request.Parameters.Length < connectionStringIndex + 1)
            {
                return null;
            }

            return request.Parameters[connectionStringIndex];
        }

        /// <summary>
        /// Union of the names tagged in metadata as password, user id or securable plus the fixed
        /// names above, lowered and de-duplicated.
        /// </summary>
        private static IEnumerable<string> GetPropertiesForEncryption(IConnectionProperties connectionProperties)
        {
            var result = new List<string>();
            result.AddRange(connectionProperties.GetConnectionPropertyListByMetadataTag("SpecialFieldPassword").Select(x => x.Name));
            result.AddRange(connectionProperties.GetConnectionPropertyListByMetadataTag("SpecialFieldUserId").Select(x => x.Name));
            result.AddRange(connectionProperties.GetConnectionPropertyListByMetadataTag("SpecialSecurableField").Select(x => x.Name));
            result.AddRange(QvPropertiesForEncryption);

            return result.Select(x => x.ToLower()).Distinct();
        }

        /// <summary>
        /// Writes "key=value;" for each entry in enumeration order, e.g. Host h and Port 1 become
        /// "Host=h;Port=1;".
        /// </summary>
        private static string CreateModifiedConnectionString(IDictionary<string, string> propertyMap)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var entry in propertyMap)
            {
                sb.Append(entry.Key + "=" + entry.Value + ";");
            }

            return sb.ToString();
        }
    }
}
