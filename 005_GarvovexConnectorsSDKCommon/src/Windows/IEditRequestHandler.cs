using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Provides interface to handle edit events.
    /// </summary>
    public interface IEditRequestHandler
    {
        /// <summary>
        /// Property to disable performing of the Test and Select commands.
        /// </summary>
        bool DisableSelectCommand { get; set; }

        /// <summary>
        /// Property to set for the custom command caption.
        /// </summary>
        string CustomCommandCaption { get; set; }

        /// <summary>
        /// Flag to specify that the HaveStarField capability should be enabled.
        /// </summary>
        bool HaveStarField { get; set; }

        #region Public Methods
        /// <summary>
        /// Delegate used to pass to connectors taking care of the connect edit windows.
        /// This is the point of entry when user press the Edit connect button on the data source view.
        /// </summary>
        /// <param name="parentWindow">The window handle of the parent window</param>
        /// <param name="result">Indicates result type</param>
        /// <param name="outputString">Will contain connection string if result is success. Can contain "exit all" value if user aborted the action.</param>
        /// <param name="errorMessage">Is used to report error if result is error.</param>
        void HandleEditConnect(string parentWindow, out QvxResult result, out string outputString, out string errorMessage);

        /// <summary>
        /// Delegate used to pass to connectors taking care of the select edit windows.
        /// This is the point of entry when user presses the Edit select button in the data source view.
        /// </summary>
        /// <param name="parentWindow">The window handle of the parent window (for Owning modal dialogs)</param>
        /// <param name="connectionString">Current connection string</param>
        /// <param name="result">Indicates result type</param>
        /// <param name="outputString">Will contain connection string if result is success. Can contain "exit all" value if user aborted the action.</param>
        /// <param name="errorMessage">Is used to report error if result is error.</param>
        void HandleEditSelect(string parentWindow, string connectionString, out QvxResult result, out string outputString, out string errorMessage);
        #endregion
    }
}
