using Garvovex.Connectors.SDK.Common.Metadata;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides basic interface to test a source connection.
    /// </summary>
    public interface ITestConnectionService
    {
        /// <summary>
        /// Test the source connection.
        /// </summary>
        /// <param name="properties">ConnectionProperties to use for test.</param>
        /// <param name="message">Message to display.</param>
        /// <param name="detailMessage">Message containing additional details</param>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio</param>
        /// <param name="connectionName">The name that represents the required credential connection</param>
        /// <param name="connectionId">The connection identifier</param>
        /// <returns>True if connection is successful, false otherwise.</returns>
        bool Test(IConnectionProperties properties, out string message, out string detailMessage, EngineCallContext engineCallContext, string connectionName = null, string connectionId = null);
    }
}
