/*
 * Reads encryption settings from the application's appSettings: whether credential encryption is
 * on, and the resource and process names that EncryptionService uses to locate its key. Members
 * are virtual, so a subclass can supply them differently.
 */
using System;
using System.Configuration;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public class EncryptionSettings : IEncryptionSettings
    {
        public virtual bool IsEncryptionEnabled(IConnectionProperties connectionProperties)
        {
            if (connectionProperties == null) throw new ArgumentNullException("connectionProperties");

            string encryptionEnabled = GetSetting("EnableCredentialEncryption");
            bool parsedEncryptionEnabled;
            // A missing, empty or non-boolean value means disabled; bool.TryParse accepts any
            // letter case, so "TRUE" enables it.
            if (string.IsNullOrEmpty(encryptionEnabled) || !bool.TryParse(encryptionEnabled, out parsedEncryptionEnabled))
            {
                return false;
            }

            return parsedEncryptionEnabled;
        }

        public virtual string EncryptionResourceName
        {
            get { return GetSetting("EncryptionResourceName"); }
        }

        public virtual string EncryptionProcessName
        {
            get { return GetSetting("EncryptionProcessName"); }
        }

        protected string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
