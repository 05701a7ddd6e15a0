using System;
using System.Linq;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.Extractor.Services
{
    /// <summary>
    /// Parses / validates a custom query for SAP extractors.
    /// </summary>
    public class ExtractorQueryParserService : IQueryParserService 
    {
        public ExtractorQueryParserService()
        {           
        }
        
        /// <summary>
        /// Uses the extractor connection to read the field metadata of a query string and provides a SourceQueryDescriptor that
        /// describes the related field information. 
        /// </summary>
        /// <param name="sourceConnection"></param>
        /// <param name="query"></param>
        /// <param name="engineCallContext"></param>
        /// <returns></returns>
        public SourceQueryDescriptor Parse(ISourceConnection sourceConnection, string query, EngineCallContext engineCallContext, GetTableMetadataParameters tableMetadataParameters = null)
        {
            // Validates the native connection, connects, then asks the extractor connection for
            // the field metadata of the query.
            SdkLogger.Info($"ExtractorQueryParserService.Parse() - Parsing query:{Environment.NewLine}{query}");

            var connectionNative = sourceConnection.NativeConnection as SapExtractorConnection;
            if (connectionNative == null) throw new System.Exception("Connection object is null");
            sourceConnection.Connect(engineCallContext); 
            // The connection must have a TimeoutInit property, or reading its Value throws; a
            // value that does not parse leaves the timeout at 0.
            var timeoutInitprop= sourceConnection.ConnectionProperties.GetConnectionProperty("TimeoutInit");
               
            int timeout = 0;
            int.TryParse(timeoutInitprop.Value,out timeout);
             var fieldInfoList = connectionNative.GetMetaData(query, timeout);
                var sourceQueryDescriptor = SourceQueryDescriptor.CreateSingleTableDescriptor(query, "ExtractorConnector", fieldInfoList.ToArray(), null);
                // Only field metadata is returned here; no rows are loaded with it.
                sourceQueryDescriptor.MetadataLoadedWithData = false;

             
            return sourceQueryDescriptor;
        }
    }
}
