/*
 * Shows an About window for a connector. The constructor loads the markup and then fills in the
 * title, name and version text. The version label appears only when one is given, and the OK
 * button closes the window.
 */
using System;
using System.Windows;
using Garvovex.Connectors.SDK.Common.Properties;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog
    {
        public AboutDialog(string connectorName, string versionNumber, string revisionNumber, string versionLabel)
        {
            InitializeComponent();
            // This must run after InitializeComponent, because the text blocks it fills are
            // created when the markup loads.
            Initialize(connectorName, versionNumber, revisionNumber, versionLabel);
        }

        private void Initialize(string connectorName, string versionNumber, string revisionNumber, string versionLabel)
        {
            Title = string.Format(LocalizableResourcesUI.AboutBoxTitle, connectorName);
            connectorNameTextBlock.Text = connectorName;
            versionNumberTextBlock.Text = versionNumber;
            if (!String.IsNullOrEmpty(versionLabel))
            {
                versionLabelTagTextBlock.Visibility = Visibility.Visible;
                versionLabelTagTextBlock.Text = versionLabel;
            }
        }
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
