/*
 * Both edit handlers run their dialog inside Handle, which reports QVX_OK when the dialog returns
 * and QVX_EXECUTION_FAILED with a message after any exception. The dialogs and the connection
 * properties factory are resolved from the Autofac container given to the constructor. When a
 * dialog gives no answer and the result is QVX_OK, the output becomes ExitAll. After a failure,
 * the output is null.
 */
using System;
using Autofac;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Answers the engine's edit requests with the connect and select dialogs, and carries the
    /// answers to its capability questions (select button, custom caption, star field).
    /// </summary>
    public class EditRequestHandler : IEditRequestHandler
    {
        /// <summary>
        /// The answer of an edit the user aborted.
        /// </summary>
        public const string ExitAll = "exit all";

        private readonly IContainer container;

        public EditRequestHandler(IContainer container)
        {
            this.container = container;
        }

        public bool DisableSelectCommand { get; set; }

        public string CustomCommandCaption { get; set; }

        public bool HaveStarField { get; set; }

        public void HandleEditConnect(string parentWindow, out QvxResult result, out string outputString, out string errorMessage)
        {
            string output = null;
            // A cancelled connect dialog gives null properties, so output stays null and becomes
            // ExitAll below.
            Handle(() => output = StandaloneUtils.ShowConnectDialog(container, parentWindow)?.ToGarvovexConnectionString(), out result, out errorMessage);
            outputString = output ?? (result == QvxResult.QVX_OK ? ExitAll : null);
        }

        public void HandleEditSelect(string parentWindow, string connectionString, out QvxResult result, out string outputString, out string errorMessage)
        {
            string output = null;
            Handle(
                () =>
                {
                    // A connection string that fails to parse is caught by Handle just like a
                    // failing dialog.
                    var connection = container.Resolve<IConnectionPropertiesFactory>().CreateFromConnectionString(connectionString, null, null);
                    output = StandaloneUtils.ShowSelectDialog(container, connection, parentWindow);
                },
                out result,
                out errorMessage);
            // Unlike the connect case, an empty script also counts as no answer here.
            outputString = !string.IsNullOrEmpty(output) ? output : (result == QvxResult.QVX_OK ? ExitAll : null);
        }

        private static void Handle(Action edit, out QvxResult result, out string errorMessage)
        {
            try
            {
                edit();
                result = QvxResult.QVX_OK;
                errorMessage = null;
            }
            catch (Exception ex)
            {
                SdkLogger.Error("Error handling an edit request.", ex);
                result = QvxResult.QVX_EXECUTION_FAILED;
                // GetBaseException gives the innermost exception, so a wrapped failure reports its
                // root message.
                errorMessage = ex.GetBaseException().Message;
            }
        }
    }
}
