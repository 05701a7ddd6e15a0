using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Interface for writing data to a sink.
    /// </summary>
    public interface IConnectorDataWriter
    {
        /// <summary>
        /// Write containing rows from collection.
        /// </summary>
        /// <param name="sourceDataRows">Source data rows.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        void Write(BlockingCollection<object[]> sourceDataRows, CancellationToken cancellationToken);

        /// <summary>
        /// Initialize field metadata needed for writing.
        /// </summary>
        /// <param name="selectColumnNamesList">Select column names.</param>
        void InitializeFieldMetadata(List<QvxField> selectColumnNamesList);

        /// <summary>
        /// Write exception.
        /// </summary>
        Exception WriteException { get; }

        /// <summary>
        /// Cancel write asynchronously.
        /// </summary>
        void CancelAsync();
    }
}
