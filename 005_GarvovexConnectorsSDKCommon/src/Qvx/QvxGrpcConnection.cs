using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garvovex.Connectors.Common;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Utilities;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    /// <summary>
    /// The connection of a gRPC data request: the rows read from the source are left in the
    /// request's collection, from which the gRPC service writes them to its client. A table whose
    /// fields come with the data signals TableHeadersReadyEvent once they are known; its header is
    /// then the answer for the statement.
    /// </summary>
    public class QvxGrpcConnection : QvxPipeConnection
    {
        private QvxDataTable headerFromData;
        private string headerQuery;

        public QvxGrpcConnection(ISourceMetadataService sourceMetadataService,
                                 IConnectionPropertiesFactory connectionPropertiesFactory,
                                 ISourceConnectionFactory sourceConnectionFactory,
                                 IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory,
                                 IQueryParserService queryParserService,
                                 IConnectorMetadataService connectorMetadataService,
                                 FileStorageProviderResolver fileStorageProviderResolver)
            : base(sourceMetadataService, connectionPropertiesFactory, sourceConnectionFactory, connectorSourceDataReaderFactory,
                   queryParserService, connectorMetadataService, fileStorageProviderResolver)
        {
        }

        public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext)
        {
            if (headerFromData != null && query == headerQuery)
            {
                return headerFromData;
            }

            headerFromData = null;
            headerQuery = query;
            var table = base.ExtractQuery(query, tables, engineCallContext);
            TableHeadersReadyEvent = sourceQueryDescriptor.MetadataLoadedWithData ? new ManualResetEventSlim(false) : null;
            return table;
        }

        /// <summary>
        /// Reads the rows into the collection; returns when the reading ends.
        /// </summary>
        public void StartGetData(BlockingCollection<object[]> sourceDataRows, GetDataOptions getDataOptions, CancellationTokenSource cancellationTokenSource,
                                 ManualResetEventSlim getRowsReadyEvent, ManualResetEventSlim getRowsCompleteEvent)
        {
            try
            {
                // The header the pipe path would transmit goes nowhere: the gRPC service sends its own.
                PipeStream = Stream.Null;
                getRowsReadyEvent?.Set();
                GetData(CallContext ?? EngineCallContext.UnavailableEngineCallContext, getDataOptions, cancellationTokenSource, sourceDataRows);
            }
            finally
            {
                TableHeadersReadyEvent?.Set();
                getRowsCompleteEvent?.Set();
            }
        }

        protected override IConnectorDataWriter CreateDataWriter()
        {
            return new RowsLeftForClientWriter(this, selectedColumns, sourceQueryDescriptor.MetadataLoadedWithData);
        }

        /// <summary>
        /// Takes no rows: they stay in the collection for the gRPC service.
        /// </summary>
        private class RowsLeftForClientWriter : ConnectorDataWriterBase
        {
            private readonly QvxGrpcConnection connection;

            public RowsLeftForClientWriter(QvxGrpcConnection connection, List<QvxField> selectColumnNamesList, bool fieldHeadersPending)
                : base(selectColumnNamesList, fieldHeadersPending)
            {
                this.connection = connection;
            }

            public override void Write(BlockingCollection<object[]> sourceDataRows, CancellationToken cancellationToken)
            {
            }

            public override void InitializeFieldMetadata(List<QvxField> selectColumnNamesList)
            {
                base.InitializeFieldMetadata(selectColumnNamesList);
                connection.headerFromData = new QvxDataTable(new QvxTable
                {
                    TableName = connection.sourceQueryDescriptor.TableName,
                    Fields = selectColumnNamesList.ToArray()
                });
                connection.TableHeadersReadyEvent?.Set();
            }
        }
    }
}
