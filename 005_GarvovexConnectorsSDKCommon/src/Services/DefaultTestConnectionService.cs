using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Turns known connection failures into a localized message and an outcome of false; unknown
    /// exceptions are logged and rethrown.
    /// </summary>
    public class DefaultTestConnectionService : ITestConnectionService
    {
        readonly ISourceConnectionFactory _sourceConnectionFactory;

        public DefaultTestConnectionService(ISourceConnectionFactory sourceConnectionFactory)
        {
            _sourceConnectionFactory = sourceConnectionFactory;
        }

        /// <summary>
        /// Test whether a connection can be established, using the given properties.
        /// </summary>
        /// <param name="properties">The properties to attempt a connection with.</param>
        /// <param name="message">The test result message (success or failure reason).</param>
        /// <param name="detailMessage">An additional message to accompany if exceptions are encountered (empty if no exceptions encountered).</param>
        /// <returns>True if connection was successful, false otherwise (requires a detail message).</returns>
        public virtual bool Test(IConnectionProperties properties, out string message, out string detailMessage, EngineCallContext engineCallContext, string connectionName = null, string connectionId = null)
        {
            var result = false;
            message = string.Empty;
            detailMessage = string.Empty;
            // The source connection is disposed on every path, including a rethrow.
            using (var sourceConnection = _sourceConnectionFactory.Create(properties))
            {
                try
                {
                    result = sourceConnection.TestConnect(engineCallContext, out message, out detailMessage, connectionName, connectionId);
                    if (result)
                    {
                        // On success the message from TestConnect is replaced by the standard
                        // success text; detailMessage is kept.
                        message = LocalizableResourcesUI.ConnectionTestSuccessMessage;
                    }
                    else
                    {
                        // On failure the connection's own message and detail are passed back
                        // unchanged.
                        SdkLogger.Warn($"TestConnect was not successful: message='{message}', detailMessage='{detailMessage}'.", engineCallContext);
                    }
                }
                catch (InvalidConnectAndSelectException e)
                {
                    // The template gets the exception text as {0}.
                    message = string.Format(LocalizableResourcesUI.ConnectionTestFailureMessageTemplate, e.Message);
                    detailMessage = e is IDetailMessage ? (e as IDetailMessage).DetailMessage : string.Empty;
                    SdkLogger.Warn("Test connection failed, exception: " + e.GetType().Name + ", message: " + e.Message, engineCallContext);
                }
                catch (DataSourceException e)
                {
                    message = string.Format(LocalizableResourcesUI.ConnectionTestFailureMessageTemplate, e.Message);
                    detailMessage = e is IDetailMessage ? (e as IDetailMessage).DetailMessage : string.Empty;
                    SdkLogger.Warn("Test connection failed, exception: " + e.GetType().Name + ", message: " + e.Message, engineCallContext);
                }
                catch (System.Exception e)
                {
                    SdkLogger.Error("Unknown exception in Test Connection", engineCallContext, e);
                    // Rethrown so unexpected faults are not reported as an ordinary failed test.
                    throw;
                }
            }

            return result;
        }
    }
}
