using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.SDK.Common
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	using DataContracts;

	using Logging;

	using IxroRa.Qvx.QvxLibrary;
	using IxroRa.Qvx.QvxLibrary.Logging;

	/// <summary>
	///  Executes the flow of requesting/writing data.
	/// Accepts requests of any length.
	/// </summary>
	public class LoadDataExecutive
	{
		private readonly QvxConnection connection;
		private readonly IConnectorSourceDataReader sourceDataReader;

		/// <summary>
		/// The destination data writer.
		/// Use the IConnectorDataWriter, to allow for a custom data writer to be set.
		/// </summary>
		private readonly IConnectorDataWriter destinationDataWriter;
		private readonly bool registerMetadataReadCallback;
		private readonly Action<TableInfo, EngineCallContext> sendTableHeadersDelegate;
		private readonly Action<string, FieldInfo[]> initializeWriterFieldMetadata;
		/// <summary>
		/// The queue is bounded, so the reader blocks once it holds 10000 rows, until the writer
		/// takes some out.
		/// </summary>
		private readonly BlockingCollection<object[]> sourceDataRows;
		private readonly ExecuteInfo executeInfo;
		/// <summary>
		/// Set only after a callback finishes without throwing, so a second metadata callback for
		/// the same instance throws.
		/// </summary>
		private bool metaReadCompleteCalled = false;
		private bool userCancelled;
		private GetDataOptions getDataOptions;
		private readonly CancellationTokenSource cancellationTokenSource;

		private DateTime startLoadTime;
		private TimeSpan readRowsDuration;
		private TimeSpan writeRowsDuration;

		/// <summary>
		/// Gets any exception that was encountered during read or write operations.
		/// </summary>
		public Exception ThreadException { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="LoadDataExecutive"/> class.
		/// </summary>
		/// <param name="connection">The connection.</param>
		/// <param name="sourceDataReader">The source data reader.</param>
		/// <param name="destinationDataWriter">The destination data writer</param>
		/// <param name="cancellationTokenSource"></param>
		/// <param name="registerMetadataReadCallback"></param>
		/// <param name="sendTableHeadersDelegate">A delegate for sending the table headers after the metadata reader has completed.</param>
		/// <param name="initializeWriterFieldMetadata">Should be provided for data writers that have field metadata to write - for example: Parquet</param>
		/// <param name="getDataOptions">A GetDataOptions object with direct discover settings</param>
		/// <param name="sourceDataRows">Optional: Source of the connector's data records</param>
		/// <param name="executeInfo">Optional: Information gathered during execute not currently available anywhere else</param>
		public LoadDataExecutive(
			QvxConnection connection,
			IConnectorSourceDataReader sourceDataReader,
			IConnectorDataWriter destinationDataWriter,
			CancellationTokenSource cancellationTokenSource,
			bool registerMetadataReadCallback = false,
			Action<TableInfo, EngineCallContext> sendTableHeadersDelegate = null,
			Action<string, FieldInfo[]> initializeWriterFieldMetadata = null,
			GetDataOptions getDataOptions = null,
			BlockingCollection<object[]> sourceDataRows = null,
			ExecuteInfo executeInfo = null)
		{
			this.connection = connection;
			this.sourceDataReader = sourceDataReader;
			this.cancellationTokenSource = cancellationTokenSource;
			this.destinationDataWriter = destinationDataWriter;
			this.registerMetadataReadCallback = registerMetadataReadCallback;
			this.sendTableHeadersDelegate = sendTableHeadersDelegate;
			this.initializeWriterFieldMetadata = initializeWriterFieldMetadata;
			this.getDataOptions = getDataOptions;
			this.executeInfo = executeInfo;
			var maxCollectionSize = 10000;
			// A queue supplied by the caller is used with whatever capacity it already has, and
			// 10000 applies only to the queue created here.
			this.sourceDataRows = sourceDataRows ?? new BlockingCollection<object[]>(maxCollectionSize);
		}

		/// <summary>
		/// Executes the flow of requesting the data from the source, and sending it to the destination.
		/// </summary>
		/// <remarks>
		/// Start this on a new thread.
		/// Call CancelAsync to request cancelation of the work.
		/// </remarks>
		public void Run(EngineCallContext engineCallContext)
		{
			IEmbeddedMetadata embeddedSourceDataReader = this.sourceDataReader as IEmbeddedMetadata;
			ThreadException = null;
			try
			{
				// Track how long it takes
				startLoadTime = System.DateTime.Now;
				// If required, subscribe to receive a read metadata event. This lets the data get sent after SQL is read, but before rows are read.
				if (registerMetadataReadCallback && embeddedSourceDataReader != null)
				{
					// Must be subscribed before the read task starts, or headers raised early in
					// the read could be missed.
					embeddedSourceDataReader.OnMetadataReadComplete += this.sourceDataReader_OnMetadataReadComplete;
				}

				// Start a tasks to perform the data read/write.
				IList<Task> tasks = new List<Task>();
				// Both tasks share the token; if it is cancelled before a task starts, that task
				// never runs and WaitAll reports the cancellation. Each runs on a thread of its own,
				// as each names its thread (a pooled thread named by an earlier load can't be renamed).
				Task tReadSourceData = Task.Factory.StartNew(() => { ReadSourceData(engineCallContext); }, this.cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
				tasks.Add(tReadSourceData);
				Task tWriteDestinationData = Task.Factory.StartNew(() => { WriteDestinationData(); }, this.cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
				tasks.Add(tWriteDestinationData);

				try
				{
					// Passing the token lets a cancellation end the wait even while a task is
					// still blocked on the queue.
					Task.WaitAll(tasks.ToArray(), this.cancellationTokenSource.Token);
				}
				catch (OperationCanceledException oce)
				{
					// Either: "task was canceled"; from LoadDataExecutive tasks, Or... 
					// "A task was canceled. Inner Exception: A task was canceled."; which is from Task.WaitAll()
					QvxLogger.Info($"OperationCanceledException from LoadDataExecutive tasks: {GetInnermostExceptionMessage(oce)}", engineCallContext);
					// Cancellation is recorded but execution goes on, so reader and writer
					// exceptions below are still checked and may replace it.
					ThreadException = oce;
				}

				if (this.executeInfo != null)
				{
					this.executeInfo.IsConnectAndSelectValid = sourceDataReader.IsConnectAndSelectValid;
				}

				// Throw any exception that came out of the read, so it can be handled upstream
				if (sourceDataReader.ReadException != null)
				{
					QvxLogger.Error("reload-read-error: LoadDataExecutive ReadException", engineCallContext, sourceDataReader.ReadException);
					// The read error is checked first, so when both sides fail, the write error is
					// logged only through its own path and never thrown.
					throw this.sourceDataReader.ReadException;
				}

				// Throw any exception that came out of the write, so it can be handled upstream
				if (this.destinationDataWriter.WriteException != null)
				{
					QvxLogger.Error("reload-write-error: LoadDataExecutive WriteException", engineCallContext, this.destinationDataWriter.WriteException);
					throw this.destinationDataWriter.WriteException;
				}
			}
			catch (OperationCanceledException oce)
			{
				QvxLogger.Info($"OperationCanceledException: {GetInnermostExceptionMessage(oce)}", engineCallContext);
				// This catches a cancellation rethrown by the reader or writer, which would
				// otherwise be reported as an error below.
				ThreadException = oce;
			}
			catch (Exception ex)
			{
				QvxLogger.Error($"Error occurred reading data from server: {GetInnermostExceptionMessage(ex)}", engineCallContext, ex);
				ThreadException = ex;
			}
			finally
			{
				// Unsubscribe under the same condition as subscribe, so a reader used again does
				// not call back into this finished instance.
				if (registerMetadataReadCallback && embeddedSourceDataReader != null)
				{
					// Tidy up beacuse we hooked this up in a previous life, in a different context
					embeddedSourceDataReader.OnMetadataReadComplete -= this.sourceDataReader_OnMetadataReadComplete;
				}
				
				// For convenience...
				var duration = new TimeSpan(DateTime.Now.Ticks - startLoadTime.Ticks);

				SdkLogger.Debug($"LoadDataExecutive: finished with state {GetFinishState()} - total time: ({duration})", engineCallContext);
			}
		}

		/// <summary>
		/// Requests cancellation of the work of the LoadDataExecutive.
		/// </summary>
		public void CancelAsync()
		{
			// Only user requests set this flag; internal cancels after metadata errors do not, and
			// an error state outranks it in GetFinishState.
			this.userCancelled = true;
			this.CancelAsyncInternal();
		}

		private void CancelAsyncInternal()
		{
			SdkLogger.Debug("Cancelling the source reader and data writer");
			// The token is cancelled before the reader and writer are asked to stop, so tasks that
			// have not started yet never start.
			this.cancellationTokenSource.Cancel();
			this.sourceDataReader.CancelAsync();
			this.destinationDataWriter.CancelAsync();
		}

		private string GetFinishState()
		{
			string runState = "SUCCESS";
			if (ThreadException != null)
			{
				runState = "ERROR";
			}
			else if (userCancelled)
			{
				runState = "CANCELLED";
			}
			return runState;
		}

		/// <summary>
		/// Fire when source data reader completes reading the metadata. Should be used to set output table definitions.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void sourceDataReader_OnMetadataReadComplete(object sender, MetadataReadCompleteEventArgs e)
		{
			if (this.metaReadCompleteCalled)
			{
				throw new InvalidOperationException("The metadata read complete callback can only be called once for a table.");
			}
			if (e.Exception != null)
			{
				// This check runs only on the error path; the header code below still dereferences
				// TableInfo regardless.
				DebugHelper.Assert(e.TableInfo != null, "", "");

				if (this.connection != null && this.connection.Exception == null)
				{
					// The first error recorded on the connection is kept; a later one never
					// overwrites it.
					this.connection.Exception = e.Exception; // this message gets displayed to the UI.
				}
			}

			// Call to send the table header - this will also write source header response information to the client, if available
			var tableInfo = e.TableInfo;
			if (sendTableHeadersDelegate != null)
			{
				// Headers go out before any rows are written, because this runs from the read,
				// before row reading begins.
				this.sendTableHeadersDelegate(tableInfo, e.EngineCallContext);
			}
			initializeWriterFieldMetadata?.Invoke(tableInfo.TableName, tableInfo.Fields);

			// For security and performance reasons cancel the 
			// reader when an exception is thrown after reading the metadata.
			if (e.Exception != null)
			{
				// Cancelled only after headers were sent, so the client still gets a table
				// definition alongside the error.
				CancelAsyncInternal();
			}

			this.metaReadCompleteCalled = true;
		}

		/// <summary>
		/// Executed in a Task; responsible for getting rows from the data source.
		/// </summary>
		private void ReadSourceData(EngineCallContext engineCallContext)
		{
			Thread.CurrentThread.Name = "ReadSourceData thread: " + engineCallContext.RequestGuid;
			SdkLogger.Info("LoadDataExecutive: Reading SourceData start.", engineCallContext);
			bool readExceptionOccured = false;
			try
			{
				this.sourceDataReader.Read(this.sourceDataRows, engineCallContext, getDataOptions);
			}
			catch (Exception ex)
			{
				readExceptionOccured = true;
				SdkLogger.Error("ReadSourceData exception", engineCallContext, ex);
				throw;
			}
			finally
			{
				// Measured from the start of the whole load, not from when this task began, so
				// read and write times overlap.
				readRowsDuration = new TimeSpan(DateTime.Now.Ticks - startLoadTime.Ticks);
				SdkLogger.Info($"LoadDataExecutive: Reading SourceData finished ({readRowsDuration}) with exception:{readExceptionOccured}", engineCallContext);
			}
		}

		/// <summary>
		/// Executed in a Task; responsible for writing rows to the data writer.
		/// </summary>
		private void WriteDestinationData()
		{
			try
			{
				Thread.CurrentThread.Name = "WriteDestinationData thread";
				// The writer is given the same token, so a cancel interrupts its blocking takes
				// from the queue.
				this.destinationDataWriter.Write(this.sourceDataRows, this.cancellationTokenSource.Token);
			}
			catch
			{
				SdkLogger.Debug("LoadDataExecutive: Writing QVX exception.");
				// Allow it to break out of the loop if it has blocked upstream, making any in-flight data available
				this.sourceDataRows.CompleteAdding();
				throw;
			}

			// Not reached when Write throws, so the write duration is logged only on success.
			writeRowsDuration = new TimeSpan(DateTime.Now.Ticks - startLoadTime.Ticks);
			SdkLogger.Debug($"LoadDataExecutive: Writing QVX data finished ({writeRowsDuration})", EngineCallContext.UnavailableEngineCallContext);
		}

		private static string GetInnermostExceptionMessage(Exception ex)
		{
			// GetBaseException returns the exception itself when there is no inner one, so the
			// base message is always used.
			if (ex.GetBaseException() == null)
			{
				return ex.Message;
			}

			return ex.GetBaseException().Message;
		}

	}
}
