using System;
using Garvovex.Connectors.SDK.Common.DataContracts;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>
    /// Event arguments when reading Garvovex metadata has completed, resulting in a table info.
    /// </summary>
    public class MetadataReadCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Success form; Exception stays null.
        /// </summary>
        public MetadataReadCompleteEventArgs(TableInfo tableInfo, EngineCallContext engineCallContext)
        {
            TableInfo = tableInfo;
            EngineCallContext = engineCallContext;
        }

        /// <summary>
        /// Failure form; TableInfo may still hold partial data.
        /// </summary>
        public MetadataReadCompleteEventArgs(TableInfo tableInfo, EngineCallContext engineCallContext, Exception ex)
        {
            TableInfo = tableInfo;
            Exception = ex;
            EngineCallContext = engineCallContext;
        }

        /// <summary>
        /// Gets the EngineCallContext for the current user.
        /// </summary>
        public EngineCallContext EngineCallContext { get; private set; }

        /// <summary>
        /// Gets the resulting Garvovex tableInfo.
        /// </summary>
        public TableInfo TableInfo { get; private set; }

        /// <summary>
        /// Gets any exception that might have occurred while retrieving data.
        /// </summary>
        public Exception Exception { get; private set; }
    }
}
