using System;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>
    /// Interface that represents a basic source connection.
    /// </summary>
    public interface ISourceConnection : IDisposable
    {
        /// <summary>
        /// Connect to the source given the connection parameters.
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing the VisualStudio debug flag and other environment configurations.</param>
        void Connect(EngineCallContext engineCallContext);

        /// <summary>
        /// Test the source connection.
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing the VisualStudio debug flag and other environment configurations.</param>
        /// <param name="message">Message to return from test call.</param>
        /// <param name="detailMessage">Message containing additional details</param>
        /// <param name="connectionName">The name that represents the required credential connection</param>
        /// <param name="connectionId">The connection identifier</param>
        /// <returns>true if successful, false otherwise.</returns>
        bool TestConnect(EngineCallContext engineCallContext, out string message, out string detailMessage, string connectionName = null, string connectionId = null);

        /// <summary>
        /// Close the connection.
        /// </summary>
        void Close();

        /// <summary>
        /// Provide access to the native connection object.
        /// </summary>
        object NativeConnection { get; }

        /// <summary>
        /// Property to expose collection properties used during connect
        /// </summary>
        IConnectionProperties ConnectionProperties { get; }

        /// <summary>
        /// Whether this source connection is connected to source
        /// </summary>
        bool IsConnected { get; }
    }
}
