using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides interface to parse query string into query descriptor.
    /// </summary>
    public interface IQueryParserService
    {
        /// <summary>
        /// Parse given query into query descriptor containing fields referenced by query.
        /// </summary>
        /// <param name="sourceConnection">Source connection.</param>
        /// <param name="query">Query to parse.</param>
        /// <param name="engineCallContext">EngineCallContext (for logging purposes)</param>
        /// <param name="tableMetadataParameters">Table metadata parameters.</param>
        /// <returns>SourceQueryDescriptor.</returns>
        SourceQueryDescriptor Parse(ISourceConnection sourceConnection, string query, EngineCallContext engineCallContext, GetTableMetadataParameters tableMetadataParameters = null);
    }
}
