using System.Collections.Generic;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Provides a factory to create connection properties.
    /// </summary>
    public interface IConnectionPropertiesFactory
    {
        /// <summary>
        /// Create connection properties given a JSON document.
        /// </summary>
        /// <param name="json">JSON string containing the connection properties.</param>
        /// <param name="userId">userId if passed in the Connect Statement or through the API</param>
        /// <param name="credentialsConnectionString">Configuration string Representing credentials (password, node information, etc) passed from the client</param>
        /// <returns>ConnectionProperties object.</returns>
        ConnectionProperties CreateFromJson(string json, string userId = null, string credentialsConnectionString = null);

        /// <summary>
        /// Create connection properties given a connection string.
        /// </summary>
        /// <param name="connectionString">Connection string to use.</param>
        /// <param name="userId">userId if passed in the Connect Statement or through the API</param>
        /// <param name="credentialsConnectionString">Configuration string Representing credentials (password, node information, etc) passed from the client</param>
        /// <returns>ConnectionProperties object.</returns>
        ConnectionProperties CreateFromConnectionString(string connectionString, string userId, string credentialsConnectionString);

        /// <summary>
        /// Create connection properties given a property map.
        /// </summary>
        /// <param name="map">Dictionary containing connection properties.</param>
        /// <param name="userId">userId if passed in the Connect Statement or through the API</param>
        /// <param name="credentialsConnectionString">Configuration string Representing credentials (password, node information, etc) passed from the client</param>
        /// <param name="nvpCredentialsString">Connection string Representing credentials (password, node information, etc)</param>
        /// <returns>ConnectionProperties object.</returns>
        ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId = null, string credentialsConnectionString = null, string nvpCredentialsString = null);

        /// <summary>
        /// Load any dynamic properties
        /// </summary>
        /// <param name="properties"><see cref="ConnectionProperties"/></param>
        /// <param name="engineCallContext"><see cref="EngineCallContext"/></param>
        void LoadDynamicProperties(ConnectionProperties properties, EngineCallContext engineCallContext);
    }
}
