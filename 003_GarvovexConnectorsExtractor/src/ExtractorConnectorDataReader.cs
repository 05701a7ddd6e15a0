using System;
using System.Collections.Concurrent;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Services;

using log4net;

namespace Garvovex.Connectors.Extractor
{
    /// <summary>
    /// Reads extractor rows through the shared SapExtractorConnection and pushes them into the
    /// framework's blocking collection.
    /// </summary>
    public class ExtractorConnectorDataReader : IConnectorSourceDataReader, IEmbeddedMetadata
    {
        private readonly SourceQueryDescriptor sourceQueryDescriptor;
        private static ILog _log = null;

        private SapExtractorConnection localConnection_ = null;

        public ExtractorConnectorDataReader(ISourceConnection connection, SourceQueryDescriptor sourceQueryDescriptor)
        {
            this.sourceQueryDescriptor = sourceQueryDescriptor;
            this.SourceConnection = connection;

            // The reader works only with the extractor connection type; any other native
            // connection fails at construction.
            localConnection_ = SourceConnection.NativeConnection as SapExtractorConnection;
            if (localConnection_ == null)
            {
                throw new Exception("Connection object is null");
            }

            // The log is static, so every reader uses the logger of the last constructed
            // connection.
            _log = localConnection_.GetLog();
        }

        /// <summary>
        /// Returns the Source connection being used by the reader
        /// </summary>
        public ISourceConnection SourceConnection { get; private set; }

        /// <summary>
        /// Reads the data from the source in a streaming fashion and adds the rows to the passed in
        /// sourceDataRows blocking collection. This method MUST call CompleteAdding() on the blocking
        /// collection to signal that the reader is done adding the rows to the blocking collection
        /// </summary>
        /// <param name="sourceDataRows">Blocking collection that needs to be populated with the data read from 
        /// the source.</param>
        /// <param name="engineCallContext">Engine Call context structure passed in from IxroRa</param>
        public void Read(BlockingCollection<object[]> sourceDataRows, EngineCallContext engineCallContext, GetDataOptions getDataOptions = null)
        {
            try
            {
                this.SourceConnection.Connect(engineCallContext);

                int rowsSent = 0;

                _log.Info("Starting to receive rows");

                Property p = this.SourceConnection.ConnectionProperties.GetConnectionProperty("TimeoutActivity");
                int iTimeoutActivity = 0;
                // A missing or non-numeric value stays 0 because TryParse failed.
                int.TryParse(p.Value, out iTimeoutActivity);
                p = this.SourceConnection.ConnectionProperties.GetConnectionProperty("TimeoutData");
                int iTimeoutData = 0;
                int.TryParse(p.Value, out iTimeoutData);
                _log.DebugFormat("Timeout values: TimeoutActivity=[{0}], TimeoutData=[{1}].", iTimeoutActivity, iTimeoutData);

                // The first wait uses the activity timeout; after the first non-empty batch the
                // data timeout applies to all later waits.
                int currentTimeout = iTimeoutActivity;

                bool bDone = false;
                while (!bDone)   // continue to read packets until EOF  
                {
                    // bDone is set by the connection; the loop has no other exit, so ending on a
                    // timeout is up to GetExtrData, for example by throwing.
                    System.Collections.Generic.IList<string> rows = localConnection_.GetExtrData(ref bDone, currentTimeout);
                    if (rows.Count > 0)
                    { 
                        rowsSent += rows.Count;
                       
                        for (int i = 0; i < rows.Count; i++)
                        {
                            object[] workRow = localConnection_.SplitRow(rows[i]);

                            // TryAdd waits up to 10 minutes for room; when it returns false the
                            // read fails with an error.
                            if (!sourceDataRows.TryAdd(workRow, Const.TimeoutTemp))
                            {
                                throw new Exception("Timed out adding a row to the data collection");
                            }
                        }
                        currentTimeout = iTimeoutData;
                    }
                }

                _log.InfoFormat("Total rows received: {0}", rowsSent);
            }
            catch (Exception exp)
            {
                // Errors are stored rather than thrown; the framework reads ReadException after
                // the collection completes.
                this.ReadException = new SourceDataReadException(exp.Message, exp.GetBaseException());
            }
            finally
            {
                // CompleteAdding must run on every path, or the consumer would block forever; the
                // connection is closed afterwards.
                sourceDataRows.CompleteAdding();
                this.SourceConnection.Close();
            }
        }

        /// <summary>
        /// Ability to cancel the reader mid execution
        /// </summary>
        public void CancelAsync()
        {
        }

        /// <summary>
        /// Preview the data for the chosen dataset and numberOfRows
        /// </summary>
        /// <param name="rowCount">Number of rows to return in the PreviewDataRow enumeration</param>
        /// <param name="engineCallContext">Engine Call context structure passed in from IxroRa</param>
        /// <returns>An enumeration of PreviewDataRow</returns>
        public PreviewDataResult PreviewData(int rowCount, EngineCallContext engineCallContext)
        {
            System.Collections.Generic.List<Garvovex.Connectors.SDK.Common.DataContracts.PreviewDataRow> rowsToReturn = new System.Collections.Generic.List<Garvovex.Connectors.SDK.Common.DataContracts.PreviewDataRow>();

            try
            {
                // Preview returns fixed sample rows and does not query the source.
                rowsToReturn.AddRange(
                new SDK.Common.DataContracts.PreviewDataRow[] 
                {
                    new Garvovex.Connectors.SDK.Common.DataContracts.PreviewDataRow(new string[] { "MyString"
                        , "MyMultByteString", "MyInt", "MyDate", "MyTime", "MyTimestamp", "MyInterval" }),
                    new Garvovex.Connectors.SDK.Common.DataContracts.PreviewDataRow(new string[] { "val01"
                        , "val02", "val03", "val04", "val05", "val06", "val07" }),
                    new Garvovex.Connectors.SDK.Common.DataContracts.PreviewDataRow(new string[] { "val11"
                        , "val12", "val13", "val14", "val15", "val16", "val17" })
                });
            }
            catch (Exception e)
            {
                _log.Error(
                    String.Format("ExtractorConnectorDataReader.PreviewData() - Error previewing data: {0}", e.Message),
                    e);

                throw new UserNotificationException("Error previewing data", e, e.Message);
            }
            finally
            {
            }
            return new PreviewDataResult(rowsToReturn, rowsToReturn.Count);
        }

        /// <summary>
        /// Event handler that is required to be raised when the reading of the metadata is complete.
        /// </summary>
        public event EventHandler<MetadataReadCompleteEventArgs> OnMetadataReadComplete;

        /// <summary>
        /// If and exception is thrown during the Read(...) method, this field should be populated with the
        /// exception. Once this is populated, the framework will stop reading the values
        /// added to the sourceDataRow collection and throw a user notification for the Error.
        /// </summary>
        public Exception ReadException { get; private set; }

        public bool IsConnectAndSelectValid => ReadException == null;
    }
}
