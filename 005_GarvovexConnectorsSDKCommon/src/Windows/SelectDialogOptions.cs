namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Options read by a selection dialog to control how item descriptions are shown.
    /// </summary>
    public class SelectDialogOptions
    {
        /// <summary>
        /// Gets or sets whether descriptions are visible, and the user
        /// can toggle their visibility by a button
        /// </summary>
        public bool ShowDescriptionsVisible { get; set; }

        /// <summary>
        /// Gets or sets whether descriptions are visible by default.
        /// If the user has performed a selection by clicking the toggle
        /// descriptions button, that will override this setting.
        /// </summary>
        public bool ShowDescriptionsDefault { get; set; }
    }
}
