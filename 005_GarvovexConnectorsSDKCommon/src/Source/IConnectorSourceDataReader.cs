using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;
using System;
using System.Collections.Concurrent;

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>
    /// Interface that represents a connector source data reader.
    /// </summary>
    public interface IConnectorSourceDataReader
    {
        /// <summary>
        /// Get the source connection.
        /// </summary>
        ISourceConnection SourceConnection { get; }

        /// <summary>
        /// Read data from the source.
        /// </summary>
        /// <param name="sourceDataRows">BlockingCollection for data read.</param>
        /// <param name="engineCallContext">EngineCallContext containing the VisualStudio debug flag and other environment configurations.</param>
        /// <param name="getDataOptions">SelectRecordCount providing the select record count query option.</param>
        void Read(BlockingCollection<object[]> sourceDataRows, EngineCallContext engineCallContext, GetDataOptions getDataOptions = null);

        /// <summary>
        /// Provides the reads for select preview.
        /// </summary>
        /// <param name="rowCount">Number of rows to read.</param>
        /// <param name="engineCallContext"><see cref="EngineCallContext" /> for current context.</param>
        /// <returns>ConnectorPreviewResult.</returns>
        PreviewDataResult PreviewData(int rowCount, EngineCallContext engineCallContext);

        /// <summary>
        /// Exception that occurred while reading data from the source connection.
        /// </summary>
        Exception ReadException { get; }

        /// <summary>
        /// True if connection created and SQL is valid, otherwise false.
        /// </summary>
        bool IsConnectAndSelectValid { get; }

        /// <summary>
        /// Cancel read asynchronously.
        /// </summary>
        void CancelAsync();
    }
}
