/*
 * Reports version details of the entry assembly, caching the short version string and the revision
 * in static fields after the first call.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public class VersionUtils
    {
        private static string _applicationVersion;
        private static int? _revision;

        public static string GetApplicationVersion()
        {
            if (_applicationVersion == null)
            {
                var versionInfo = GetVersionInfo();
                var appVersion = $"{versionInfo.Major}.{versionInfo.Minor}";
                if (versionInfo.Build > 0)
                {
                    appVersion = $"{appVersion}.{versionInfo.Build}";
                }
                _applicationVersion = appVersion;
            }
            return _applicationVersion;
        }

        public static string GetProductVersion()
        {
            try
            {
                var assembly = Assembly.GetEntryAssembly();
                if(assembly != null)
                {
                    return FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
                }
                return String.Empty;
            }
            catch (Exception)
            {
                // A failure reading the file's product version falls back to the assembly version
                // string, while a missing entry assembly gives an empty string.
                return GetApplicationVersion();
            }
        }

        public static int GetRevision()
        {
            if (!_revision.HasValue)
            {
                var versionInfo = GetVersionInfo();
                _revision = versionInfo.Revision;
            }

            return _revision.Value;
        }

        private static Version GetVersionInfo()
        {
            var versionInfo = Assembly.GetEntryAssembly();
            // Without an entry assembly a default Version is used, which reads as "0.0" with
            // revision -1.
            return versionInfo == null ? new Version() : versionInfo.GetName().Version;
        }
    }
}
