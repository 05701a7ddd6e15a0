using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.Common.Services
{
    /// <summary>
    /// Callers must handle a null result, which means no descriptions exist. Otherwise each key is
    /// a table name and its value is that table's description.
    /// </summary>
    public interface ITableDescriptionsService
    {
        /// <summary>
        ///     Returns a dictionary of table description. Key is the table name and the value is the corresponding description.
        ///     If no description then return null
        /// </summary>
        /// <param name="connectionProperties">The properties to connect to the service with</param>
        /// <param name="parameters">Paramatere of the request</param>
        Dictionary<string, string> GetTableDescriptions(IConnectionProperties connectionProperties,
            GetTableMetadataParameters parameters);
    }
}
