using Garvovex.Connectors.SDK.Common.Properties;
using System;
using System.IO;
using System.Reflection;

namespace Garvovex.Connectors.SDK.Common.Services
{
    public class PathService
    {
        /// <summary>
        /// With no entry assembly, for example in some hosts, "$" is used as the folder name.
        /// </summary>
        static PathService()
        {
            //It provides the right folder where the Windows user file can be stored, regardless the Windows version
            string appName = Assembly.GetEntryAssembly() == null ? "$" : Assembly.GetEntryAssembly().GetName().Name;
            // Per-user roaming folder, then a vendor folder, then one folder per entry
            // application.
            AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LocalizableResourcesUI.Garvovex, appName);
        }

        public static readonly string AppDataPath;
    }
}
