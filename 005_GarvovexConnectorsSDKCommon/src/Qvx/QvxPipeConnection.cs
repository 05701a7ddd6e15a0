/*
 * Connects the QVX engine to a source connector, and hands back a table description or streams
 * rows or a file to the engine. Init builds connection properties from MParameters and creates
 * SourceConnection. ExtractQuery parses the query into sourceQueryDescriptor and returns one of
 * three results: a streaming table for binary data, null when metadata arrives with the data, or a
 * DynamicQvxTable of mapped fields. GetData then connects if needed and runs a LoadDataExecutive
 * that writes rows straight to PipeStream, so it must follow Init and ExtractQuery and needs
 * PipeStream set. sourceQueryDescriptor, selectedColumns, PipeStream, cancellationTokenSource and
 * sessionId are shared across these calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using IxroRa.Qvx.QvxLibrary;
using System.Threading;
using System.Collections.Concurrent;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Commands;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    public class QvxPipeConnection : QvxConnection
    {
        private bool _disposed;
        /// <summary>
        /// Replaced on each CreateQvxDataTable call and handed to the data writer, so the writer
        /// gets the columns of the most recently built table header; Reset empties it.
        /// </summary>
        protected readonly List<QvxField> selectedColumns = new List<QvxField>();

        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceConnectionFactory sourceConnectionFactory;
        private readonly IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory;
        private readonly IQueryParserService queryParserService;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly FileStorageProviderResolver fileStorageProviderResolver;
        /// <summary>
        /// Set by GetDescriptorFromQuery and read by GetData and CreateDataWriter; Reset sets it to
        /// null, so a load needs a fresh ExtractQuery after a reset.
        /// </summary>
        protected SourceQueryDescriptor sourceQueryDescriptor;

        /// <summary>
        /// Holds a value only while a load is running or has just failed; AbortSourceReading
        /// cancels through it.
        /// </summary>
        protected LoadDataExecutive _loadDataExecutive;

        /// <summary>
        /// Created on the first GetData call when none is passed; later loads reuse it, because
        /// callers pass this field back in.
        /// </summary>
        protected CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Goes into each CommandContext for storage calls; it is regenerated on Recycle.
        /// </summary>
        private string sessionId;

        public QvxPipeConnection(ISourceMetadataService sourceMetadataService,
                                 IConnectionPropertiesFactory connectionPropertiesFactory,
                                 ISourceConnectionFactory sourceConnectionFactory,
                                 IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory,
                                 IQueryParserService queryParserService,
                                 IConnectorMetadataService connectorMetadataService,
                                 FileStorageProviderResolver fileStorageProviderResolver)
            : base()
        {
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
            this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
            this.queryParserService = queryParserService;
            this.connectorMetadataService = connectorMetadataService;
            this.DataTransportType = DataTransportType.QVX;
            this.fileStorageProviderResolver = fileStorageProviderResolver;

            this.sessionId = SessionIdHelper.Create();
        }

        /// <summary>
        /// Gets or sets the PipeStream.
        /// </summary>
        public Stream PipeStream { get; protected set; }

        /// <summary>
        /// Gets or sets the ISourceConnection to the source.
        /// </summary>
        public ISourceConnection SourceConnection { get; protected set; }

        /// <summary>
        /// Gets or sets the DataTransportType between Garvovex Sense and the Connector.
        /// </summary>
        public DataTransportType DataTransportType { get; internal set; }

        protected override void WriteTableItemsToStreamImpl(QvxDataTable table, Stream pipeStream, EngineCallContext engineCallContext)
        {
            // Must be assigned before GetData, because CreateDataWriter builds the writer over
            // PipeStream.
            PipeStream = pipeStream;
            // The return value is ignored because GetData writes the rows to the stream itself and
            // returns null.
            GetData(engineCallContext, null, cancellationTokenSource);
        }

        protected override void Dispose(bool disposing)
		{
			// A second Dispose returns at once, so SourceConnection is released at most once.
			if (_disposed)
            {
				return;
            }

			// The source connection is released only on explicit disposal; it is set to null so
			// that Recycle and later checks see no connection.
			if (disposing && this.SourceConnection != null)
            {
				this.SourceConnection.Dispose();
				this.SourceConnection = null;
			}

			this._disposed = true;
			base.Dispose(disposing);
		}

        /// <summary>
        /// We init the QvxPipeConnection and create the ISourceConnection.
        /// </summary>
        public override void Init()
        {
            MTables = new List<QvxTable>();

            // Only the parameter map is supplied; the remaining arguments are null or empty.
            ConnectionProperties connectionProperties = connectionPropertiesFactory.CreateFromPropertyMap(MParameters, null, null, string.Empty);

            this.SourceConnection = this.sourceConnectionFactory.Create(connectionProperties);
        }

        /// <summary>
        /// We start by getting the SourceQueryDescriptor for the query.
        /// </summary>
        public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables, EngineCallContext engineCallContext)
        {
            QvxDataTable qvxTable = GetDescriptorFromQuery(query, engineCallContext);
            return qvxTable;
        }

        /// <summary>
        /// Maps the fields through GetQvxFieldsFromFieldInfos and wraps them in a table whose row
        /// source is GetData. This also replaces selectedColumns. It is called from ExtractQuery
        /// and from the load callbacks, so the data writer receives the last header built.
        /// </summary>
        public QvxDataTable CreateQvxDataTable(string tableName, IList<FieldInfo> fields, EngineCallContext engineCallContext)
        {
            // Passing the fields to the constructor marks the table as populated, so no GetFields
            // delegate is needed.
            QvxTable codeGenTable = new DynamicQvxTable(this.GetQvxFieldsFromFieldInfos(fields))
            {
                TableName = tableName,
                GetTableRows = () => this.GetData(engineCallContext, null, this.cancellationTokenSource),
            };

            QvxDataTable dataTable = new QvxDataTable(codeGenTable);

            this.selectedColumns.Clear();
            this.selectedColumns.AddRange(codeGenTable.Fields);
            return dataTable;
        }

        /// <summary>
        /// Drops per-query state so that a later query starts with no columns and no descriptor.
        /// </summary>
        internal override void Reset()
        {
            this.selectedColumns.Clear();
            this.sourceQueryDescriptor = null;
            base.Reset();
        }

        /// <summary>
        /// Also releases the source connection, so Init must run again before any call that uses
        /// SourceConnection. A new session id keeps later storage calls apart from the earlier
        /// session.
        /// </summary>
        internal override void Recycle()
        {
            this.Reset();
            if (this.SourceConnection != null)
            {
                this.SourceConnection.Dispose();
                this.SourceConnection = null;
            }
            base.Recycle();

            this.sessionId = SessionIdHelper.Create();
        }

        protected override long GetDataStreamSize(QvxStreamingDataTable table, EngineCallContext engineCallContext)
        {
            IFileStorageProvider storageProvider = GetStorageProvider();
            CommandContext commandContext = new CommandContext(this.sessionId, engineCallContext);
            // The size is taken from the storage provider's file information for the blob path in
            // the table.
            return storageProvider.GetFileInfo(commandContext, SourceConnection, table.FilePath).Size;
        }

        /// <summary>
        /// The QvxStreamingDataTable contains the path to the blob file.
        /// </summary>
        protected override void WriteStreamDatatoStream(QvxStreamingDataTable table, Stream pipeStream, EngineCallContext engineCallContext)
        {
            IFileStorageProvider storageProvider = GetStorageProvider();
            CommandContext commandContext = new CommandContext(this.sessionId, engineCallContext);
            // The file is copied directly to the engine's pipe instead of being written as rows.
            storageProvider.DownloadFile(commandContext, SourceConnection, table.FilePath, pipeStream);
        }

        /// <summary>
        /// Returns the file storage provider for the connection's set key.
        /// The file storage provider makes the required calls to the storage.
        /// </summary>
        private IFileStorageProvider GetStorageProvider()
        {
            // The provider is chosen by the connection's set key, so each connector set can use
            // different storage.
            string setKey = SourceConnection.ConnectionProperties.SetKey;
            return fileStorageProviderResolver.GetProvider(setKey);
        }

        /// <summary>
        /// Create a QvxStreamingDataTable with the path to the blob.
        /// </summary>
        private QvxDataTable CreateStreamingDataTable(SourceQueryDescriptor sourceQueryDescriptor)
        {
            return new QvxStreamingDataTable(sourceQueryDescriptor.FilePath);
        }

        /// <summary>
        /// Returns a descriptor of the fields and other metadata from the query.
        /// </summary>
        protected QvxDataTable GetDescriptorFromQuery(string query, EngineCallContext engineCallContext)
        {
            // The parsed descriptor is kept for the later GetData call.
            this.sourceQueryDescriptor = this.queryParserService.Parse(this.SourceConnection, query, engineCallContext);

            // Binary data is checked first, so a binary query yields a streaming table even when
            // MetadataLoadedWithData is also set.
            if (this.sourceQueryDescriptor.IsBinaryData)
            {
                return CreateStreamingDataTable(this.sourceQueryDescriptor);
            }
            if (this.sourceQueryDescriptor.MetadataLoadedWithData)
            {
                // No table is returned here; the load is given the MetadataLoadedWithData flag
                // together with callbacks that build and send headers while data is read.
                return null;
            }
            else { 
                return this.CreateQvxDataTable(this.sourceQueryDescriptor.TableName, this.sourceQueryDescriptor.Fields, engineCallContext);
            }
        }

        ///<summary>
        /// Creates a parameters Dictionary object from Connector Select Metadata from required properties and what is contained in the select statement, i.e:
        /// Below is a Connector  'Select' command with Required properties 'GarvovexSenseApp.prop.App.Id' and 'GarvovexSenseApp.prop.App.Name'
        /// building the following dictionary:
        /// $Select <CONNECT TO [Provider=QvsConnector.exe;connectstring=Garvovex.GarvovexSenseApp.DocId=ff588080-1c1c-4a36-80f5-6aa0b183bb31;Garvovex.Tables.DownloadAsQvd=False...];SELECT ff588080-1c1c-4a36-80f5-6aa0b183bb31 Master OK 1 GarvovexSenseApp from ff588080-1c1c-4a36-80f5-6aa0b183bb31 (qvf);
        /// (with the SourceConnection, string.Empty)
        /// For connectors which don't have prerequisites or unknown prerequisites, the function will return an empty dictionary.
        /// </summary>
        protected GetTableMetadataParameters CreateTableParameters(IEnumerable<string> parameters)
        {
            // Pairs each required select property, in order, with the next parameter. Surplus
            // parameters are ignored and missing ones become empty strings. Example: required
            // properties A, B and C with parameters ["x"] give A="x", B="", C="". Once MoveNext
            // returns false it is not called again. A repeated property name makes Dictionary.Add
            // throw.
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            IEnumerator<string> enumerator = parameters.GetEnumerator();
            bool parameterExists = true;

            SelectPrerequisiteType selectPrerequisiteType;
            foreach (Property requiredSelectProperty in connectorMetadataService.GetRequiredSelectProperties(this.SourceConnection.ConnectionProperties.SetKey, out selectPrerequisiteType))
            {
                if (parameterExists)
                {
                    parameterExists = enumerator.MoveNext();
                }

                string item = parameterExists ? enumerator.Current : string.Empty;
                dictionary.Add(requiredSelectProperty.Name, item);
            }
            return GetTableMetadataParameters.Create(dictionary, null);
        }

        protected override QvxField[] GetFields(QvxTable table)
        {
            var qvxTable = table as DynamicQvxTable;
            if (qvxTable == null)
            {
                // Tables that are not DynamicQvxTable keep the base field lookup.
                return base.GetFields(table);
            }

            // For a table created without fields, this getter runs its GetFields delegate on first
            // access and caches the result.
            return qvxTable.Fields;
        }

        protected override void AddParameterDelegate(Dictionary<string, string> parameterDictionary, string parameterName, string parameterValue)
        {
            // Names and values are decoded before storage; a repeated decoded name makes
            // Dictionary.Add throw.
            parameterDictionary.Add(ConnectionStringParser.Decode(parameterName), ConnectionStringParser.Decode(parameterValue));
        }

        /// <summary>
        /// Full retrieval of the Metadata from the Connector for writing.
        /// </summary>
        private void GetTableMetadata(GetTableMetadataParameters parameters, EngineCallContext engineCallContext)
        {
            // Rebuilds MTables from the source's table list. Tables that arrive with fields get
            // them mapped now. The others get a GetFields delegate that queries the source for
            // their fields only when Fields is first read.
            IEnumerable<TableInfo> tables = sourceMetadataService.GetTables(this.SourceConnection.ConnectionProperties, parameters, engineCallContext);
            MTables.Clear();
            foreach (TableInfo tableInfo in tables)
            {
                // Names that are not plain identifiers are wrapped in double quotes; the lazy
                // GetFields delegate receives this stored name.
                string tableName = GetQuotedIdentifierName(tableInfo.TableName);
                MTables.Add(new DynamicQvxTable(tableInfo.HasFieldsPopulated ? this.GetQvxFieldsFromFieldInfos(tableInfo.Fields) : null)
                {
                    TableName = tableName,
                    GetTableRows = () => this.GetData(engineCallContext, null, this.cancellationTokenSource),
                    GetFields = (t) => this.GetFieldMetadata(t.TableName, parameters, engineCallContext)
                });
            }
        }

        private QvxField[] GetFieldMetadata(string tableName, GetTableMetadataParameters tableParameters, EngineCallContext engineCallContext)
        {
            GetFieldMetadataParameters fieldParameters = GetFieldMetadataParameters.Create(tableName, tableParameters);
            IEnumerable<FieldInfo> fields = this.sourceMetadataService.GetFields(this.SourceConnection.ConnectionProperties, fieldParameters, engineCallContext);
            return GetQvxFieldsFromFieldInfos(fields.ToArray());
        }

        /// <summary>
        /// Converts a list of Connector FieldInfo into Garvovex data fields
        /// </summary>
        private QvxField[] GetQvxFieldsFromFieldInfos(IEnumerable<FieldInfo> fieldInfoList)
        {
            List<QvxField> fields = new List<QvxField>();
            foreach (FieldInfo fieldInfo in fieldInfoList)
            {
                // The type mapping is looked up per connector set key and the field's native type;
                // a null result selects the text fallback below.
                TypeMappingInfo typeMapping = this.connectorMetadataService.GetTypeMapping(this.SourceConnection.ConnectionProperties.SetKey, fieldInfo.NativeType);
                if (typeMapping != null)
                {
                    ExtendedQvxField qvxField = new ExtendedQvxField
                    (
                        fieldInfo.Name,
                        typeMapping.QvxTargetType.Type,
                        typeMapping.QvxTargetType.NullRepresentation,
                        typeMapping.QvxTargetType.AttrType
                    )
                    {
                        SourceType = typeMapping.SourceType,
                        ByteWidth = typeMapping.QvxTargetType.Length > 0 ? typeMapping.QvxTargetType.Length : typeMapping.SourceType.Length
                    };

                    // The target format is applied unless the source type carries the
                    // "DoNotFormat" marker.
                    if (typeMapping.SourceType.Format != "DoNotFormat")
                    {
                        qvxField.SetFormat(typeMapping.QvxTargetType.FieldFormat);
                    }
                    fields.Add(qvxField);
                }
                else
                {
                    // If the type is missing from the map, fallback to the string type
                    fields.Add(
                        new ExtendedQvxField
                        (
                            fieldInfo.Name,
                            QvxFieldType.QVX_TEXT,
                            QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA,
                            FieldAttrType.ASCII
                        )
                    );
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Connects if needed, builds a reader for the current descriptor and a writer over
        /// PipeStream, then runs the load, which writes rows to the stream. All failures are
        /// converted to QvxPleaseSendReplyException.
        /// </summary>
        internal virtual IEnumerable<QvxDataRow> GetData(EngineCallContext engineCallContext,
                                                         GetDataOptions getDataOptions,
                                                         CancellationTokenSource cancellationTokenSource,
                                                         BlockingCollection<object[]> sourceDataRows = null)
        {
            try
            {
                // A passed-in source replaces the field; otherwise a new one is created, so
                // cancellation always has a source.
                this.cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();

                // The connection is opened lazily, on the first load that finds it closed.
                if (!this.SourceConnection.IsConnected)
                {
                    this.SourceConnection.Connect(engineCallContext);
                }

                IConnectorSourceDataReader sourceDataReader = this.connectorSourceDataReaderFactory
                    .Create(this.SourceConnection, this.sourceQueryDescriptor);
                // The writer takes selectedColumns as it stands now; the header callbacks passed
                // below can replace that list during the load.
                var dataWriter = CreateDataWriter();

                _loadDataExecutive = new LoadDataExecutive(
                    this,
                    sourceDataReader,
                    dataWriter,
                    this.cancellationTokenSource,
                    this.sourceQueryDescriptor.MetadataLoadedWithData,
                    (tableInfo, callContext) => SendQvxTableHeaders(tableInfo, callContext),
                    (tableName, fieldInfos) => InitializeFieldMetadata(dataWriter, tableName, fieldInfos, engineCallContext),
                    getDataOptions,
                    sourceDataRows,
                    this.ExecuteInfo
                );

                _loadDataExecutive.Run(engineCallContext);

                // A failure in the load's thread is recorded in Exception and rethrown, unless the
                // base's recycled flag is set, in which case the method returns null quietly. The
                // rethrow is caught below and converted like any other error.
                if (_loadDataExecutive.ThreadException != null)
                {
                    if (!recycled)
                    {
                        this.Exception = _loadDataExecutive.ThreadException;
                        throw _loadDataExecutive.ThreadException;
                    }
                }
                // Cleared so that AbortSourceReading does nothing once the load has finished.
                _loadDataExecutive = null;

                // We need to return null, since we have already written to the stream
                return null;
            }
            catch (UserNotificationException exception)
            {
                _loadDataExecutive = null;
                // User-facing errors are reported as table-not-found, with their original message.
                throw new QvxPleaseSendReplyException(QvxResult.QVX_TABLE_NOT_FOUND, exception.Message);
            }
            catch (Exception exception)
            {
                _loadDataExecutive = null;
                // Other errors are mapped by exception type, and the innermost exception's message
                // is reported.
                throw new QvxPleaseSendReplyException(
                    this.GetResultTypeFromException(exception),
                    exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Virtual so that derived connections can supply another writer; the default one writes
        /// QVX to PipeStream.
        /// </summary>
        protected virtual IConnectorDataWriter CreateDataWriter()
        {
            return new QvxDataPipeWriter(PipeStream, this.selectedColumns, 
                this.sourceQueryDescriptor.MetadataLoadedWithData);
        }

        /// <summary>
        /// A name needs quoting unless it starts with a letter and contains only letters, digits,
        /// $, _ and #. Example: "Orders" is left alone, "Order Lines" and "1Table" are quoted, and
        /// "_x" is quoted because it starts with an underscore. Null or empty names are never
        /// quoted.
        /// </summary>
        private static bool IsQuoteIdentifierRequired(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (char.IsLetter(name[0]))
            {
                return name.Any(ch => !char.IsLetterOrDigit(ch)
                        && !ch.Equals('$') && !ch.Equals('_') && !ch.Equals('#'));
            }
            return true;
        }

        private static string GetQuotedIdentifierName(string name)
        {
            if (!IsQuoteIdentifierRequired(name))
            {
                return name;
            }
            return "\"" + name + "\"";
        }

        /// <summary>
        /// If the exception is SourceDataReadException then it means that there
        /// was an error while trying the get data from the source
        /// </summary>
        private QvxResult GetResultTypeFromException(Exception ex)
        {
            // Read failures map to table-not-found, write failures to out-of-memory, and anything
            // else to unknown error.
            if (ex is SourceDataReadException)
            {
                return QvxResult.QVX_TABLE_NOT_FOUND;
            }
            else if (ex is DataWritingException)
            {
                return QvxResult.QVX_OUT_OF_MEMORY;
            }

            return QvxResult.QVX_UNKNOWN_ERROR;
        }

        private void SendQvxTableHeaders(TableInfo tableInfo, EngineCallContext engineCallContext)
        {
            // Building the header also replaces selectedColumns before the header is written to
            // PipeStream.
            QvxDataTable tableHeader = this.CreateQvxDataTable(tableInfo.TableName, tableInfo.Fields, engineCallContext);
            TransmitTableHeader(tableHeader, PipeStream);
        }

        private void InitializeFieldMetadata(IConnectorDataWriter dataPipeWriter, string tableName, FieldInfo[] fieldInfos, EngineCallContext engineCallContext)
        {
            QvxDataTable tableHeader = this.CreateQvxDataTable(tableName, fieldInfos, engineCallContext);

            // The writer receives the freshly mapped fields for the table being loaded.
            dataPipeWriter.InitializeFieldMetadata(tableHeader.Fields.ToList());
        }

        public void AbortSourceReading()
        {
            // Does nothing when no load is in progress.
            _loadDataExecutive?.CancelAsync();
        }
    }
}
