using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides basic interface to get table key info metadata.
    /// </summary>
    public interface ITableKeyInfoService
    {
        /// <summary>
        /// Get key information for a given table.
        /// </summary>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="tableName">Table name to get key information for.</param>
        /// <param name="tableQualifiers">Table qualifiers for source.</param>
        /// <param name="tableInfo">Table Info</param>
        /// <returns>TableKeyInfo</returns>
        TableKeyInfo GetTableKeyInfo(IConnectionProperties connectionProperties, string tableName, IEnumerable<string> tableQualifiers, TableInfo tableInfo);
    }
}
