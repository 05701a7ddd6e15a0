using Garvovex.Connectors.SDK.Common.DataContracts;
using IxroRa.Qvx.QvxLibrary;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides an interface for the properties needed to manage a connection.
    /// </summary>
    public interface IConnectionProperties
    {
        /// <summary>
        /// A collection of properties to be shown in property grid.
        /// </summary>
        [DataMember(Name = "propertiesList")]
        ICollection<Property> PropertiesList { get; }

        /// <summary>
        /// A collection of properties to be shown in the source configuration selection window.
        /// </summary>
        [DataMember(Name = "sourceConfigurationSelectionPropertiesList")]
        ICollection<Property> SourceConfigurationSelectionPropertiesList { get; }

        /// <summary>
        /// A collection of properties showing where to find the connector configuration properties.
        /// </summary>
        [DataMember(Name = "executionOptionsPropertiesList")]
        ICollection<Property> ExecutionOptionsPropertiesList { get; }

        /// <summary>
        /// Get the connection Key.
        /// </summary>
        string SetKey { get; }

        /// <summary>
        /// Return a connection string from the property list values.
        /// </summary>
        /// <param name="excludeCredentials">flag to determine if credential properties should be excluded or not</param>
        /// <returns>Connection string.</returns>
        string ToGarvovexConnectionString(bool excludeCredentials = false);

        /// <summary>
        /// Return a source (database) connection string from the property list values.
        /// </summary>
        string ToSourceConnectionString();

        /// <summary>
        /// Return a password credentials string from the property list values.
        /// </summary>
        /// <param name="sourceConnection"> whether to return properties used for source connection or Garvovex connection</param>
        /// <param name="userCredentialsOnly">if true returns only user credentials</param>
        /// <returns>Password credentials connection string.</returns>
        string ToPasswordCredentialsString(bool sourceConnection = true, bool userCredentialsOnly = false);

        /// <summary>
        /// Get the NameValuePair list for the dynamic property list
        /// </summary>
        /// <param name="collectionPropertyName">Name of property</param>
        /// <returns>List of NameValuePair</returns>
        IList<NameValuePair> GetDynamicItemList(string collectionPropertyName);

        /// <summary>
        /// Gets property from connection properties by name
        /// </summary>
        /// <param name="name">property name or tag</param>
        Property GetConnectionProperty(string name);

        /// <summary>
        /// Gets execution property from connection properties by name
        /// </summary>
        /// <param name="name">property name or tag</param>
        Property GetExecutionOptionProperty(string name);

        /// <summary>
        /// Gets the connection property with the given metadata tag
        /// </summary>
        /// <param name="metadataTag">property metadata tag to search for</param>
        /// <returns>the first connection property with associated metadata tag</returns>
        Property GetConnectionPropertyByMetadataTag(string metadataTag);

        /// <summary>
        /// Get list of connection properties by matching metadata tags
        /// </summary>
        /// <param name="metadataTag">metadatatag to search on multiple propertyies</param>
        /// <returns></returns>
        IEnumerable<Property> GetConnectionPropertyListByMetadataTag(string metadataTag);
    }
}
