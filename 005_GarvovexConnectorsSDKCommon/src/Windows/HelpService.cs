/*
 * Opens the connector's help. An http or https HelpUrl, matched case-insensitively, is launched
 * directly. Any other value is treated as a path relative to this assembly's folder and launched
 * if the file exists; if it does not, a message box names the file.
 */
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    public class HelpService
    {
        private readonly IConnectorMetadataService _connectorMetadataService;

        public HelpService(IConnectorMetadataService connectorMetadataService)
        {
            _connectorMetadataService = connectorMetadataService;
        }

        internal void ShowHelp()
        {
            if (_connectorMetadataService.HelpUrl.ToLower().StartsWith("http://") || _connectorMetadataService.HelpUrl.ToLower().StartsWith("https://"))
            {
                Process.Start(_connectorMetadataService.HelpUrl);
                return;
            }
            // The parent of the assembly file is its folder, so HelpUrl help.chm next to the
            // library resolves to that folder's help.chm. Under Path.Combine, an absolute HelpUrl
            // replaces the folder entirely.
            var helpFile = new DirectoryInfo(Assembly.GetExecutingAssembly().Location).Parent.FullName;
            helpFile = Path.Combine(helpFile, _connectorMetadataService.HelpUrl);
            if (File.Exists(helpFile))
                Process.Start(helpFile);
            else
                MessageBox.Show(string.Format(LocalizableResourcesUI.HelpFileNotFoundMessage, _connectorMetadataService.HelpUrl), string.Format(LocalizableResourcesUI.HelpFileNotFoundTitle, helpFile));
        }
    }
}
