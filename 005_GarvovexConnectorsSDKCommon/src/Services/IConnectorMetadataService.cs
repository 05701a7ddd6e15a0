using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides an interface to manage connector metadata.
    /// </summary>
    public interface IConnectorMetadataService
    {
        /// <summary>
        /// Get the Id (name) of the connector.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Get the title of the connector.
        /// Used in "Connection string type" in the user interface
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Get the title fragment of the connector.
        /// Used in "Connection string type" in the user interface.
        /// </summary>
        string TitleFragment { get; }

        /// <summary>
        /// Get the version of the connector.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Get the version tag of the connector.
        /// </summary>
        string VersionTag { get; }

        /// <summary>
        /// Get the revision/last updated date of the connector.
        /// </summary>
        int Revision { get; }

        /// <summary>
        /// Help Url that points to help content specific for a given connector
        /// </summary>
        string HelpUrl { get; set; }

        /// <summary>
        /// Get list of required properties when using SELECT after CONNECT.
        /// </summary>
        SelectPrerequisiteType SelectPrerequisiteType { get; }

        /// <summary>
        /// Used to retrieve a list of dynamic properties which are described by NameValuePair.
        /// </summary>
        /// <returns>IEnumerable of dynamic property descriptions</returns>
        IEnumerable<NameValuePair> GetConfigurations();

        /// <summary>
        /// Get the connection properties for the connector.
        /// </summary>
        /// <param name="setId">Set id of the connection string to retrieve connection metadata</param>
        /// <returns>Property list describing details on the connection properties.</returns>
        IList<Property> GetConnectorProperties(string setId = null);

        /// <summary>
        /// Get the source configuration properties for the connector.
        /// </summary>
        /// <returns>Property list describing details on the source configuration properties.</returns>
        IList<Property> GetSourceConfigurationSelectionProperties();

        /// <summary>
        /// Get the execution properties for the connector.
        /// </summary>
        /// <returns>Property list describing details on the execution properties.</returns>
        IList<Property> GetExecutionOptionsProperties();

        /// <summary>
        /// Get list of required properties when using SELECT after CONNECT.
        /// </summary>
        /// <param name="setId">name of set in the key</param>
        /// <param name="selectPrerequisiteType">type of required properties.  Defaults to None.</param>
        /// <returns>Property list describing details on custom required properties.</returns>
        IList<Property> GetRequiredSelectProperties(string setId, out SelectPrerequisiteType selectPrerequisiteType);

        /// <summary>
        /// Get the custom connection options list
        /// </summary>
        /// <param name="setId">name of set in the key</param>
        /// <returns>Name value pairs describing the custom connection options.</returns>
        IList<NameValuePair> GetSourceConfigurationSelectionControlOptions(string setId);

        /// <summary>
        /// Get the connector tag used for element resource assembly
        /// </summary>
        /// <param name="setId">name of set in the key</param>
        /// <returns>connector tag</returns>
        string GetConnectorTag(string setId);

        /// <summary>
        /// Get the source configuration object
        /// </summary>
        /// <param name="setId">name of set in the key</param>
        /// <returns>source configuration object</returns>
        SourceConfiguration GetSourceConfiguration(string setId = null);

        /// <summary>
        /// Get the type mapping for a native source type name
        /// </summary>
        /// <param name="setId">name of set in the key</param>
        /// <param name="nativeTypeName">Native type name to search for</param>
        /// <returns> TypeMappingInfo or null if not found</returns>
        TypeMappingInfo GetTypeMapping(string setId, string nativeTypeName);

        /// <summary>
        /// Gets the set id of the source configuration for this connector
        /// </summary>
        /// <returns>set id of the source configuration</returns>
        string GetSourceConfigurationSetId();
    }
}
