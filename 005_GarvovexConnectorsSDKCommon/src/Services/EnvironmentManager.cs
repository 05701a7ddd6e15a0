/*
 * Reports facts about the process environment. GetCurrentEnvironmentInfo classifies the folder of
 * the executing assembly on first call and keeps the result for later calls on the same instance.
 * GetInstallationMode reads the "InstallationMode" app setting on every call and maps it onto the
 * InstallationMode enum.
 */
using System;
using System.Configuration;
using System.Reflection;
using Garvovex.Connectors.SDK.Common.Properties;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Class that can be used to get extended information about the current execution environment.
    /// </summary>
    public class EnvironmentManager
    {
        /// <summary>
        /// Null until the first GetCurrentEnvironmentInfo call fills it; it is never reset
        /// afterwards.
        /// </summary>
        private ConnectorEnvironmentInfo _connectorEnvironmentInfo;

        public ConnectorEnvironmentInfo GetCurrentEnvironmentInfo()
        {
            if (this._connectorEnvironmentInfo == null)
            {
                this._connectorEnvironmentInfo = GetConnectorEnvironmentInfoInternal();
            }

            return this._connectorEnvironmentInfo;
        }

        /// <summary>
        /// Has an empty body here, so it does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void InitEnvironment()
        {
        }

        /// <summary>
        /// The Program Files check runs before the user profile check, and the first prefix that
        /// matches wins. When neither matches, the result keeps the Unknown value set by the
        /// ConnectorEnvironmentInfo constructor.
        /// </summary>
        private static ConnectorEnvironmentInfo GetConnectorEnvironmentInfoInternal()
        {
            ConnectorEnvironmentInfo environmentInfo = new ConnectorEnvironmentInfo();

            var location = Assembly.GetExecutingAssembly().Location;

            // see if it is in program files
            var programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // The comparison is an ordinal, case-insensitive prefix test on the path string.
            if (location.StartsWith(programFilesFolder, StringComparison.OrdinalIgnoreCase))
            {
                environmentInfo.ExecutingLocation = ConnectorExecutingLocation.ProgramFiles;
                return environmentInfo;
            }

            // see if it is in user profile
            var userProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (location.StartsWith(userProfileFolder, StringComparison.OrdinalIgnoreCase))
            {
                environmentInfo.ExecutingLocation = ConnectorExecutingLocation.UserProfile;
                return environmentInfo;
            }

            return environmentInfo;
        }

        public InstallationMode GetInstallationMode()
        {
            const string INSTALLATION_MODE_SETTING_NAME = "InstallationMode";

            var value = ConfigurationManager.AppSettings.Get(INSTALLATION_MODE_SETTING_NAME);
            // A missing setting means Enterprise. An empty string is not null, so it goes on to
            // parsing instead.
            if (value == null)
            {
                return InstallationMode.Enterprise;
            }

            // Enum.TryParse ignores case here and also accepts numeric strings. Text that is
            // neither a name nor a number falls through to the exception.
            if (Enum.TryParse<InstallationMode>(value, ignoreCase: true, out var installationMode))
            {
                return installationMode;
            }

            throw new Exception(LocalizableResourcesUI.EnviromentManager_Invalid_InstallationMode);
        }
    }
}
