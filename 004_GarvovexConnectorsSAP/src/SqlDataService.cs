/*
 * Runs SQL-style queries against an SAP system through RFC function modules and returns the result
 * rows either as lists or by pushing them into a blocking collection. GetMetadata tokenizes the
 * query and takes one of two paths. For a normal query it opens a stream job with
 * /QTQVC/OPEN_STREAM and writes JOBNUMBER and TABLENAME back into the parameter collection. For a
 * WIDESELECT query it asks /QTQVC/SELECT_WIDE_FIELD for column metadata instead. The GetData
 * overloads then poll /QTQVC/FETCH_STREAM with that job number until EOF, retrying on SAP read
 * timeouts within configurable limits, while GetWideSelectData fetches a wide-field query in a
 * single call. CancelJob stops the SAP job and cancels a token source shared with the streaming
 * methods, so producers blocked on a full collection stop as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SAP.Middleware.Connector;
using log4net;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Specialized;

namespace Garvovex.Connectors.SAP
{
    /// <summary>
    /// Fetch service built on its own SapErpConnection. The instance holds one cancellation source
    /// and the Tokenizer it last assigned, so calls made on the same instance share that state.
    /// </summary>
    public class SqlDataService : SapDataService
    {
        /// <summary>
        /// Shared by CancelJob and the two streaming fetches. Once cancelled it stays cancelled
        /// until GetWideSelectData or the streaming GetData replaces it at its start.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public SqlDataService(ILog log = null) : base(new SapErpConnection(log))
        {
            // Logging goes through the connection's logger rather than the argument, so this class
            // and the connection write to the same instance.
            Log = Connection.Log;

            // Pause in milliseconds before retrying after a TIMEOUT_READ_DATA or
            // TIMEOUT_READ_MEMORY answer.
            ReadDelay = 100;

            _cancellationTokenSource = new CancellationTokenSource();
        }
        int ReadDelay { get; set; }

        /// <summary>
        /// Returns one list of strings per result column and reports the job number and table name
        /// that the later fetch needs. For a normal query both come from SAP. For a WIDESELECT,
        /// jobNumber is the fixed marker SELECT_WIDE_FIELD and tableName is the table parsed from
        /// the query. scriptTableName is always the table name parsed from the query text.
        /// </summary>
        public List<List<string>> GetMetadata(System.Collections.Specialized.NameValueCollection paramCollection, string query, out string jobNumber, out string tableName, out string scriptTableName)
        {
            // Replaces the shared Tokenizer. The query is set before Start, and the getters below
            // read the parsed result that Start produces.
            Tokenizer = new SapTokenize(null, null, null, Log);
            Tokenizer.SetQuery(query, false);
            Tokenizer.Start();

            scriptTableName = Tokenizer.GetTableName();

            if (Tokenizer.IsWideSelect)
            {
                Log.InfoFormat("SqlDataService.GetMetadata() - WIDESELECT statement detected in query:\n{0}", query);

                // Marker returned in place of an SAP job number, because no stream job is opened
                // on this path.
                jobNumber = "SELECT_WIDE_FIELD";
                tableName = scriptTableName; 

                var metadata = new List<List<string>>();

                string wideFieldName = Tokenizer.GetWideSelectColumnName();
                // A wide select needs its WIDE(fieldName) column. Without it, the exception
                // carries the table name in its Data dictionary.
                if (String.IsNullOrWhiteSpace(wideFieldName))
                {
                    var ex = new Exception("WIDESELECT statement without a WIDE(fieldName) specified not allowed!");
                    ex.Data.Add("TableName", tableName);
                    throw ex;
                }

                // Placeholder metadata row for requested columns that get no key-field row from
                // SAP. The same list instance is added for every such column.
                var dummyField = new List<string>() {
                     wideFieldName,
                     "000000",
                     "000000",
                     "g",
                     "000000"
                };

                // Passes every parsed column name so SAP can return a metadata row for each key
                // field it recognises.
                var keyFields = GetWideSelectMetadata(paramCollection, tableName, wideFieldName, Tokenizer.GetColumnNames());

                foreach (var fieldName in Tokenizer.GetColumnNames())
                {
                    // Contains tests whether any cell of a metadata row equals the column name,
                    // not just the name cell, and the first matching row is used. Example: columns
                    // A and B where only A has a key-field row give A's row followed by the dummy
                    // row, in query order.
                    if (keyFields.Any(x => x.Contains(fieldName)))
                        metadata.Add(keyFields.FirstOrDefault(x => x.Contains(fieldName)));
                    else
                        metadata.Add(dummyField);
                }
                return metadata;
            }

            var destination = Connection.GetDestination();
            // Normal path: opens the stream job on SAP.
            var function = destination.Repository.CreateFunction("/QTQVC/OPEN_STREAM");

            Log.InfoFormat("SqlDataService.GetMetadata() - About to invoke function: {0}", function.Metadata.Name);
            Log.DebugFormat("SqlDataService.GetMetadata() - function metadata: {0}", function.Metadata);

            Log.InfoFormat("SqlDataService.GetMetadata() - Parameters: {0}", Environment.NewLine + SapUtils.DumpParameters(paramCollection));

            List<string> sql = null;

            try
            {
                // Splits the query into lines for the SQL table. A tokenizer failure is logged and
                // rethrown unchanged.
                sql = Tokenizer.SqlGetLines(60);
            }
            catch (Exception ex)
            {
                Log.Error("Error catched in Tokenizer.SqlGetLines()", ex);
                throw;
            }

            IRfcTable sqlTable = function.GetTable("SQL");

            Log.Info("SQL Line(s): ");
            for (var i = 0; i < sql.Count; i++)
            {
                Log.Info(sql[i]);
            }

            // Each line goes into the SQL table with its zero-based index in POS, so the statement
            // can be rebuilt in order.
            for (var i = 0; i < sql.Count; i++)
            {
                sqlTable.Append();
                sqlTable.SetValue("POS", i);
                sqlTable.SetValue("LINE", sql[i]);
            }

            function.SetValue("SQL", sqlTable);

            // Every key except those listed as local-only is set as a function parameter under the
            // same name.
            if (paramCollection != null)
            {
                foreach (var key in paramCollection.AllKeys)
                {
                    if (!SapConstants.SapAdvancedPropertiesLocalOnly.Contains(key))
                    function.SetValue(key, paramCollection[key]);
                }
            }

            try
            {
                function.Invoke(destination);

                var sqlLines = function.GetTable("FIELDS");

                // These outputs are also written back into paramCollection, which is how GetData
                // later finds the job to poll and the name of its data table.
                tableName = function.GetString("TABLENAME");
                    jobNumber = function.GetString("JOBNUMBER");
                paramCollection?.Set("JOBNUMBER", jobNumber);
                paramCollection?.Set("TABLENAME", tableName);

                var batchJobName = function.GetString("BATCHJOBNAME");
                Log.InfoFormat("OpenStream invoked, returned TABLENAME:{0} JOBNUMBER:{1} BATCHJOBNAME:{2}", tableName, jobNumber, batchJobName);

                // Each FIELDS row becomes a list of its field values, in the table's column order.
                return sqlLines.Select(row => row.Select(field => field.GetString()).ToList()).ToList();
            }
            catch (RfcAbapException rfcAbapException)
            {
                // An ABAP exception is rethrown as a plain Exception. Its message is the
                // exception's message plus its message parameters, one per line, and the RFC
                // exception is not kept as the inner exception.
                var rfcClientMsg = string.Join(Environment.NewLine, rfcAbapException.AbapMessageParameters).Trim();
                throw new Exception(rfcAbapException.Message + Environment.NewLine + rfcClientMsg);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped, with the exception type's name as the message and
                // the original as the inner exception.
                throw new Exception(ex.GetType().Name, ex);
            }
        }

        /// <summary>
        /// Calls SELECT_WIDE_FIELD in mode M to get the key-field rows of a wide select, and
        /// returns each row as its list of field values. GetMetadata matches these rows against the
        /// query's columns. The parameters collection is indexed directly for WINUSER and WINIPNR.
        /// </summary>
        public List<List<string>> GetWideSelectMetadata(System.Collections.Specialized.NameValueCollection parameters, string tableName, string wideFieldName, List<string> fields)
        { 
            var destination = Connection.GetDestination();
            var function = destination.Repository.CreateFunction("/QTQVC/SELECT_WIDE_FIELD");

            Log.InfoFormat("SqlDataService.GetWideSelectMetadata() - About to invoke function: {0}", function.Metadata.Name);
            Log.DebugFormat("SqlDataService.GetWideSelectMetadata() - function metadata: {0}", function.Metadata);

            try
            {
                var prepTable = function.GetTable("FIELDS");
                Log.InfoFormat("SqlDataService.GetWideSelectMetadata() - FIELDS: {0}", string.Join(", ", fields));

                // Adds one FIELDS row per requested column name, in the given order.
                fields.ForEach(f => {                     
                    prepTable.Append();
                    prepTable.SetValue("FIELDNAME", f);
                });

                function.SetValue("FIELDS", prepTable);

                function.SetValue("MODE", "M");
                // CONVROUTINE is passed only when that connection-string property is enabled.
                if (SapConstants.IsConnectionStringPropertyEnabled(parameters, "CONVROUTINE"))
                    function.SetValue("CONVROUTINE", parameters["CONVROUTINE"]);

                function.SetValue("TABNAME", tableName);
                function.SetValue("FIELDNAME", wideFieldName);

                function.SetValue("WINUSER", parameters["WINUSER"]);
                function.SetValue("WINIPNR", parameters["WINIPNR"]);

                function.Invoke(destination);

                var keyFields = function.GetTable("KEYFIELDS");

                return keyFields.Select(row => row.Select(field => field.GetString()).ToList()).ToList();
            }
            catch (RfcAbapException rfcAbapException)
            {
                var rfcClientMsg = string.Join(Environment.NewLine, rfcAbapException.AbapMessageParameters).Trim();
                throw new Exception(rfcAbapException.Message + Environment.NewLine + rfcClientMsg);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.GetType().Name, ex);
            }
        }

        /// <summary>
        /// Asks FETCH_STREAM to cancel the job stored under JOBNUMBER. The local token is cancelled
        /// only after that call returns, so an RFC failure here leaves the token as it was.
        /// </summary>
        public void CancelJob(System.Collections.Specialized.NameValueCollection parameters)
        { 
            var destination = Connection.GetDestination();
            var function = destination.Repository.CreateFunction("/QTQVC/FETCH_STREAM");

            function.SetValue("JOBNUMBER", parameters["JOBNUMBER"]);
            Log.InfoFormat("SqlDataService.CancelJob() - About to cancel job: {0}", parameters["JOBNUMBER"]);
            // CANCEL is set as the character '1'.
            function.SetValue("CANCEL", '1');

            function.Invoke(destination);

            // Cancelling the token makes any producer blocked in sourceDataRows.Add on a full
            // collection throw OperationCanceledException. The source stays cancelled
            // until the next streaming fetch starts, which then uses a fresh source.
            _cancellationTokenSource.Cancel();
        }
        
        /// <summary>
        /// Polls FETCH_STREAM until EOF and returns all rows at once, parsing them only after the
        /// last batch. It needs JOBNUMBER and TABLENAME in paramCollection, as GetMetadata leaves
        /// them. Unlike the streaming overload, it never uses the cancellation token.
        /// </summary>
        public List<List<string>> GetData(System.Collections.Specialized.NameValueCollection paramCollection)
        {
            var destination = Connection.GetDestination();
            var function = destination.Repository.CreateFunction("/QTQVC/FETCH_STREAM");

            function.SetValue("JOBNUMBER", paramCollection["JOBNUMBER"]);
            
            Log.InfoFormat("SqlDataService.GetData() - About to invoke function: {0}", function.Metadata.Name);
            Log.DebugFormat("SqlDataService.GetData() - function metadata: {0}", function.Metadata);

            Log.DebugFormat("SqlDataService.GetData() - Parameters: {0}", Environment.NewLine + SapUtils.DumpParameters(paramCollection));
                       
            var result = new List<string>();
            
            // The start-batch limit is measured from this point, so it covers the whole wait until
            // SAP starts delivering.
            var startTime = DateTime.UtcNow;
            DateTime? lastMessageTime = null;
            // Connection-string values override these defaults. int.TryParse writes 0 when parsing
            // fails, so the 2400 and 600 initial values are always replaced, and a non-numeric
            // setting becomes a limit of 0 seconds.
            var startBatchLimit = SapConstants.SapAdvancedPropertiesDefaultValues["TIMEOUT_START_BATCH"];
            int startBatchTimeout = 2400;
            var fetchLimit = SapConstants.SapAdvancedPropertiesDefaultValues["TIMEOUT_FETCH"];
            var fetchTimeout = 600;
          
            var eof = false;
            var totalRowCount = 0;

            while (!eof)
            {
                try
                {
                    // The limits are re-read on each pass of the loop, so they follow the current
                    // contents of paramCollection.
                    int.TryParse((startBatchLimit = paramCollection["TIMEOUT_START_BATCH"] ?? startBatchLimit ), NumberStyles.Any, CultureInfo.InvariantCulture, out startBatchTimeout);

                    int.TryParse((fetchLimit = paramCollection["TIMEOUT_FETCH"] ?? fetchLimit), NumberStyles.Any, CultureInfo.InvariantCulture, out fetchTimeout);

                    function.Invoke(destination);
                    // Each successful call resets the base time for the fetch timeout.
                    lastMessageTime = DateTime.UtcNow;

                    // EOF is flagged by X in either case. The final call's data table is not read;
                    // instead, the ROWS count SAP reports must equal the rows counted here.
                    if (function.GetString("EOF").Equals("X", StringComparison.OrdinalIgnoreCase))
                    {
                        var stated = function.GetInt("ROWS");
                        eof = true;
                        // A mismatch throws inside the try, so the catch-all below logs it,
                        // cancels the job and rethrows.
                        if (stated == totalRowCount)
                            Log.InfoFormat("SqlDataService.GetData() - Fetch completed successfullly, received all {0} rows sent from SAP.", stated);
                        else
                            throw new Exception(string.Format("Fetch completed with mismatching number of rows, expected {0} rows but read {1} rows!", stated, totalRowCount));
                    }
                    else
                    {
                        // The data table's name is the TABLENAME that OPEN_STREAM returned, and
                        // each row's DATA field holds one raw record.
                        var dataTable = function.GetTable(paramCollection["TABLENAME"]);

                        var rows = dataTable.Select(row => row.GetString("DATA")).ToList();

                        Log.InfoFormat("SqlDataService.GetData() - read {0} data rows.", rows.Count);
                    
                        totalRowCount += rows.Count;

                        result.AddRange(rows);
                    }
                }
                catch (RfcAbapException rfcAbapException)
                {
                    var rfcClientMsg = string.Join(Environment.NewLine, rfcAbapException.AbapMessageParameters).Trim();

                    // TIMEOUT_READ_DATA means the batch has not started yet. It is retried every
                    // ReadDelay ms until the start-batch limit, counted from method start, is
                    // exceeded; then the job is cancelled. Example: with a limit of 2400, the
                    // first such answer arriving after 2400 s fails the fetch.
                    if (rfcAbapException.Message.Equals("TIMEOUT_READ_DATA"))
                    {
                        if (startTime.AddSeconds(startBatchTimeout) < DateTime.UtcNow)
                        {
                            var startMsg = string.Format("Timout: exceeded the TimeOutStartBatch limit of {0} sec.", startBatchTimeout);
                            Log.Error("SqlDataService.GetData() - " + startMsg, rfcAbapException);

                            CancelJob(paramCollection);
                            throw new Exception(startMsg, rfcAbapException);
                        }

                        Log.WarnFormat("SqlDataService.GetData() - TIMEOUT_READ_DATA received (the batch process has not started), sleeping for {0}ms", ReadDelay);
                        Thread.Sleep(ReadDelay);
                    }
                    else if (rfcAbapException.Message.Equals("TIMEOUT_READ_MEMORY"))
                    {
                        // TIMEOUT_READ_MEMORY is retried while less than the fetch limit has
                        // passed since the last successful call, or since the first such timeout
                        // if no call has succeeded yet. Example: with a limit of 600 and the last
                        // data at time t, retries continue until a timeout arrives after t + 600
                        // s, which cancels the job.
                        if (!lastMessageTime.HasValue) lastMessageTime = DateTime.UtcNow;

                        if (lastMessageTime.Value.AddSeconds(fetchTimeout) < DateTime.UtcNow)
                        {
                            var fetchMsg = string.Format("Timout: exceeded the TimeOutFetch limit of {0} sec.", fetchTimeout);
                            Log.Error("SqlDataService.GetData() - " + fetchMsg, rfcAbapException);

                            CancelJob(paramCollection);
                            throw new Exception(fetchMsg, rfcAbapException);
                        }

                        Log.WarnFormat("SqlDataService.GetData() - TIMEOUT_READ_MEMORY received, sleeping for {0}ms", ReadDelay);
                        Thread.Sleep(ReadDelay);
                    }
                    else
                    {
                        // Any other ABAP exception ends the fetch after cancelling the job, and
                        // its message parameters become the new exception's message.
                        Log.Error(string.Format("SqlDataService.GetData() - {0}", rfcClientMsg), rfcAbapException);
                        CancelJob(paramCollection);
                        throw new Exception(rfcClientMsg, rfcAbapException);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("SqlDataService.GetData() - Fetch aborted, due to an unexpected exception", ex);

                    // An OperationCanceledException skips the cancel request. Every other
                    // exception reaching this catch, including the row-count mismatch, cancels the
                    // SAP job before being rethrown.
                    if (!(ex is OperationCanceledException))
                        CancelJob(paramCollection);

                    throw ex;
                }
            }

            // Rows are parsed only after the fetch completes, with the REMOVE_ALL_BLANKS setting
            // passed to every ParseRow call.
            bool removeAllBlanks = SapConstants.IsConnectionStringPropertyEnabled(paramCollection, "REMOVE_ALL_BLANKS");
            return result.Select(row => DataConvert.ParseRow(row, removeAllBlanks)).ToList();
        }

        /// <summary>
        /// Runs a WIDESELECT query with one SELECT_WIDE_FIELD call and pushes each result row,
        /// converted by processRow, into sourceDataRows. The query is tokenized again here rather
        /// than reusing the Tokenizer that GetMetadata left.
        /// </summary>
        public void GetWideSelectData(string query, NameValueCollection parameters, BlockingCollection<object[]> sourceDataRows, Func<List<string>, bool, object, bool, bool, object[]> processRow, object tableInfo)
        {          
            try {
                // Replaces a source cancelled by an earlier CancelJob, so that the Add calls below
                // do not observe the old cancellation.
                if (_cancellationTokenSource.IsCancellationRequested)
                    _cancellationTokenSource = new CancellationTokenSource();
                // These flags are passed unchanged to processRow for every row.
                bool persistedTimestamps = SapConstants.IsConnectionStringPropertyEnabled(parameters, "NULL_DATE");
                bool dateLegacy = SapConstants.IsConnectionStringPropertyEnabled(parameters, "NULL_DATE_LEGACY");
                bool timsLegacy = SapConstants.IsConnectionStringPropertyEnabled(parameters, "TIMS_LEGACY");
                var destination = Connection.GetDestination();
                var function = destination.Repository.CreateFunction("/QTQVC/SELECT_WIDE_FIELD");

                Log.InfoFormat("SqlDataService.GetWideSelectData() - About to invoke function: {0}", function.Metadata.Name);
                Log.DebugFormat("SqlDataService.GetWideSelectData() - function metadata: {0}", function.Metadata);

                Log.DebugFormat("SqlDataService.GetWideSelectData() - Parameters: {0}", Environment.NewLine + SapUtils.DumpParameters(parameters));

                Tokenizer = new SapTokenize(null, null, null, Log);
                Tokenizer.SetQuery(query, false);
                Tokenizer.Start();

                var wideFieldName = Tokenizer.GetWideSelectColumnName();
                Log.InfoFormat("SqlDataService.GetWideSelectData() - TABNAME: '{0}' FIELDNAME: '{1}'", Tokenizer.GetTableName(), wideFieldName);
                    
                var function_SQL = function.GetTable("SQL");
                // Uses the same line split and POS numbering as the OPEN_STREAM call in
                // GetMetadata.
                var sql = Tokenizer.SqlGetLines(60);
                Log.InfoFormat("SqlDataService.GetWideSelectData() - SQL:");
                for (var i = 0; i < sql.Count; i++)
                {
                    function_SQL.Append();
                    function_SQL.SetValue("POS", i);
                    function_SQL.SetValue("LINE", sql[i]);
                    Log.InfoFormat(sql[i]);
                }

                function.SetValue("SQL", function_SQL);

                // The variable is reused for the FIELDS table after SQL has been set.
                function_SQL = function.GetTable("FIELDS");
                var fields = Tokenizer.GetColumnNames();
                Log.InfoFormat("SqlDataService.GetWideSelectData() - FIELDS:");
                for (var i = 0; i < fields.Count; i++)
                {
                    function_SQL.Append();
                    function_SQL.SetValue("FIELDNAME", fields[i]);
                    Log.InfoFormat(fields[i]);
                }

                function.SetValue("FIELDS", function_SQL);

                // Unlike GetWideSelectMetadata, no MODE is set here.
                function.SetValue("TABNAME", Tokenizer.GetTableName());
                function.SetValue("FIELDNAME", wideFieldName);

                function.SetValue("WINUSER", parameters["WINUSER"]);
                function.SetValue("WINIPNR", parameters["WINIPNR"]);

                function.Invoke(destination);

                // TABLENAME names the output table that holds the key records, each stored as a
                // fixed-width LINE.
                var tableName = function.GetString("TABLENAME");
                var dataTable = function.GetTable(tableName);

                var keyFields = function.GetTable("KEYFIELDS");

                // Maps each key field name to its offset and length within a LINE. A field name
                // listed twice makes ToDictionary throw.
                var keyFieldDic = keyFields.ToDictionary(
                    row => row.GetString("FIELDNAME"),
                    row => new { Offset = row.GetInt("OFFSET"), Length = row.GetInt("LENGTH") }
                );

                var result = dataTable.Select(row => row.GetString("LINE"));

                var rowData = new List<Dictionary<string, string>>();
                foreach (var row in result)
                {
                     var record = new Dictionary<string, string>();
                     foreach (var column in keyFieldDic)
                     {
                        // Slices each key field out of the record and trims it. An offset at or
                        // past the end gives an empty string, and a field running past the end is
                        // cut short. Example: a 10-character LINE with offset 6 and length 8
                        // yields characters 6 to 9, because 6 + 8 exceeds 10.
                        if (column.Value.Offset >= row.Length)
                            record.Add(column.Key, string.Empty);
                        else
                            record.Add(column.Key, row.Substring(column.Value.Offset, 
                                (column.Value.Offset + column.Value.Length) > row.Length ?
                                        row.Length - column.Value.Offset : 
                                        column.Value.Length).Trim());
                     }
                     rowData.Add(record);
                }

                var table_ROWDATA = function.GetTable("ROWDATA");
                // Groups ROWDATA lines by ROW_ID, keeping table order within each group. ROW_ID is
                // used as a 1-based index into rowData.
                var resultRows = table_ROWDATA.ToLookup(row => row.GetInt("ROW_ID"), row => row.GetString("LINE"));

                // Only ROW_IDs that occur in ROWDATA produce an output row, in the order in which
                // each first appears.
                foreach (var row in resultRows)
                {
                     var singleRow = new List<string>();

                     // Columns follow query order. A key field takes its sliced value, and the
                     // wide field is every LINE piece of that ROW_ID joined with no separator. Any
                     // other column is left out, so the row can be shorter than the field list.
                     foreach (var field in fields)
                     {
                        if (rowData[row.Key - 1].ContainsKey(field)) 
                           singleRow.Add(rowData[row.Key - 1][field]);  
                        else if (field == wideFieldName)     
                           singleRow.Add(string.Join(string.Empty, row));        
                     }

                    // Add blocks while a bounded collection is full, and throws
                    // OperationCanceledException once CancelJob cancels the token.
                    sourceDataRows.Add(processRow(singleRow, persistedTimestamps, tableInfo, dateLegacy, timsLegacy), _cancellationTokenSource.Token);
                }

                // ROWS is compared with the number of distinct ROW_IDs, not with the number of
                // ROWDATA lines.
                var totalRowCount = function.GetInt("ROWS");
                if (totalRowCount == resultRows.Count)
                    Log.InfoFormat("SqlDataService.GetWideSelectData() - Fetch completed successfullly, received all {0} rows sent from SAP.", totalRowCount);
                else
                    throw new Exception(string.Format("Fetch completed with mismatching number of rows, expected {0} rows but read {1} rows!", totalRowCount, resultRows.Count));
            }
            catch (RfcAbapException rfcAbapException)
            {
                // Unlike the GetData overloads, failures here never call CancelJob. ABAP
                // exceptions are kept as the inner exception.
                var rfcClientMsg = string.Join(Environment.NewLine, rfcAbapException.AbapMessageParameters).Trim();
                Log.Error(string.Format("SqlDataService.GetWideSelectData() - {0}", rfcClientMsg), rfcAbapException);
                throw new Exception(rfcClientMsg, rfcAbapException);
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetWideSelectData()", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Streaming fetch: polls FETCH_STREAM until EOF and parses each batch as it arrives. Each
        /// row is passed through processRow and pushed into sourceDataRows, so the consumer can
        /// work while SAP is still producing. JOBNUMBER and TABLENAME must already be in
        /// paramCollection from GetMetadata.
        /// </summary>
        public void GetData(System.Collections.Specialized.NameValueCollection paramCollection, BlockingCollection<object[]> sourceDataRows, Func<List<string>, bool, object, bool, bool, object[]> processRow, object tableInfo)
        {          
            if (_cancellationTokenSource.IsCancellationRequested)
                _cancellationTokenSource = new CancellationTokenSource();
            var destination = Connection.GetDestination();
            var function = destination.Repository.CreateFunction("/QTQVC/FETCH_STREAM");

            function.SetValue("JOBNUMBER", paramCollection["JOBNUMBER"]);

            // When the SAP-721 feature is supported, CHECK_JOB stays N on normal polls and is set
            // to Y for a single call after a stretch without data.
            if (SapConstants.SapFeaturesSupported["SAP-721"])
                function.SetValue("CHECK_JOB", "N");

            Log.InfoFormat("SqlDataService.GetData() - About to invoke function: {0}", function.Metadata.Name);
            Log.DebugFormat("SqlDataService.GetData() - function metadata: {0}", function.Metadata);

            Log.DebugFormat("SqlDataService.GetData() - Parameters: {0}", Environment.NewLine + SapUtils.DumpParameters(paramCollection));
                       
            var startTime = DateTime.UtcNow;
            DateTime? lastMessageTime = null;
            var startBatchLimit = SapConstants.SapAdvancedPropertiesDefaultValues["TIMEOUT_START_BATCH"];
            int startBatchTimeout = 2400;
            var fetchLimit = SapConstants.SapAdvancedPropertiesDefaultValues["TIMEOUT_FETCH"];
            var fetchTimeout = 600;
            var checkJobLimit = SapConstants.SapAdvancedPropertiesDefaultValues["TIMEOUT_CHECK_JOB"];
            // checkJobTimeout is the step between job checks, and checkJobAfter is the idle time
            // in seconds that triggers the next check. A failed parse leaves 0, as with the other
            // limits.
            var checkJobTimeout = 60;
            int checkJobAfter;

            int.TryParse((checkJobLimit = paramCollection["TIMEOUT_CHECK_JOB"] ?? checkJobLimit), NumberStyles.Any, CultureInfo.InvariantCulture, out checkJobTimeout);
            checkJobAfter = checkJobTimeout;          

            bool removeAllBlanks = SapConstants.IsConnectionStringPropertyEnabled(paramCollection, "REMOVE_ALL_BLANKS");
            bool persistedTimestamps = SapConstants.IsConnectionStringPropertyEnabled(paramCollection, "NULL_DATE");
            bool dateLegacy = SapConstants.IsConnectionStringPropertyEnabled(paramCollection, "NULL_DATE_LEGACY");
            bool timsLegacy = SapConstants.IsConnectionStringPropertyEnabled(paramCollection, "TIMS_LEGACY");

            // Unlike the list overload, the limits are read only once, before the loop.
            int.TryParse((startBatchLimit = paramCollection["TIMEOUT_START_BATCH"] ?? startBatchLimit), NumberStyles.Any, CultureInfo.InvariantCulture, out startBatchTimeout);

            int.TryParse((fetchLimit = paramCollection["TIMEOUT_FETCH"] ?? fetchLimit), NumberStyles.Any, CultureInfo.InvariantCulture, out fetchTimeout);
          
            var eof = false;
            var totalRowCount = 0;

            while (!eof)
            {
                try
                {
                    // Times the call plus parsing, for the batch log line.
                    var stopWatch = Stopwatch.StartNew();
                    function.Invoke(destination);
                    lastMessageTime = DateTime.UtcNow;
                    
                    // Resets CHECK_JOB after each successful call, so a Y set during a wait is
                    // sent only once.
                    if (SapConstants.SapFeaturesSupported["SAP-721"])
                        function.SetValue("CHECK_JOB", "N");

                    // Data has arrived, so the next job check is again due checkJobTimeout seconds
                    // after this call.
                    checkJobAfter = checkJobTimeout;

                    // EOF handling and the row-count check match the list overload. A mismatch is
                    // caught below, which cancels the job.
                    if (function.GetString("EOF").Equals("X", StringComparison.OrdinalIgnoreCase))
                    {
                        var stated = function.GetInt("ROWS");
                        eof = true;
                        if (stated == totalRowCount)
                            Log.InfoFormat("SqlDataService.GetData() - Fetch completed successfullly, received all {0} rows sent from SAP.", stated);
                        else
                            throw new Exception(string.Format("Fetch completed with mismatching number of rows, expected {0} rows but read {1} rows!", stated, totalRowCount));
                    }
                    else
                    {
                        var dataTable = function.GetTable(paramCollection["TABLENAME"]);

                        // Unlike the list overload, each batch is parsed as soon as it arrives.
                        var rows = dataTable.Select(row => DataConvert.ParseRow(row.GetString("DATA"), removeAllBlanks)).ToList();

                        Log.InfoFormat("SqlDataService.GetData() - read and parsed {0} data rows in {1} ms", rows.Count, stopWatch.ElapsedMilliseconds);
                    
                        totalRowCount += rows.Count;
                        foreach (var row in rows)
                            sourceDataRows.Add(processRow(row, persistedTimestamps, tableInfo, dateLegacy, timsLegacy), _cancellationTokenSource.Token);
                    }
                }
                catch (RfcAbapException rfcAbapException)
                {
                    var rfcClientMsg = string.Join(Environment.NewLine, rfcAbapException.AbapMessageParameters).Trim();

                    // Same start-batch rule as the list overload: retry every ReadDelay ms until
                    // the limit, measured from before the loop, is exceeded.
                    if (rfcAbapException.Message.Equals("TIMEOUT_READ_DATA"))
                    {
                        if (startTime.AddSeconds(startBatchTimeout) < DateTime.UtcNow)
                        {
                            var startMsg = string.Format("Timout: exceeded the TimeOutStartBatch limit of {0} sec.", startBatchTimeout);
                            Log.Error("SqlDataService.GetData() - " + startMsg, rfcAbapException);

                            CancelJob(paramCollection);
                            throw new Exception(startMsg, rfcAbapException);
                        }

                        Log.WarnFormat("SqlDataService.GetData() - TIMEOUT_READ_DATA received (the batch process has not started), sleeping for {0}ms", ReadDelay);
                        Thread.Sleep(ReadDelay);
                    }
                    else if (rfcAbapException.Message.Equals("TIMEOUT_READ_MEMORY"))
                    {
                        // The flag is reset to N first, before deciding whether this retry should
                        // check the job.
                        if (SapConstants.SapFeaturesSupported["SAP-721"])
                             function.SetValue("CHECK_JOB", "N");

                        if (!lastMessageTime.HasValue) lastMessageTime = DateTime.UtcNow;

                        if (lastMessageTime.Value.AddSeconds(fetchTimeout) < DateTime.UtcNow)
                        {
                            var fetchMsg = string.Format("Timout: exceeded the TimeOutFetch limit of {0} sec.", fetchTimeout);
                            Log.Error("SqlDataService.GetData() - " + fetchMsg, rfcAbapException);

                            CancelJob(paramCollection);
                            throw new Exception(fetchMsg, rfcAbapException);
                        }

                        if (SapConstants.SapFeaturesSupported["SAP-721"])
                        {
                            // Once the idle time since the last data exceeds checkJobAfter, the
                            // next call asks SAP to check the background job and the threshold
                            // moves one step further. Example: with a step of 60, checks go out
                            // after about 60 s, 120 s and 180 s without data, until new data
                            // resets the threshold to 60.
                            if (lastMessageTime.Value.AddSeconds(checkJobAfter) < DateTime.UtcNow)
                            {
                                function.SetValue("CHECK_JOB", "Y");
                                Log.InfoFormat("SqlDataService.GetData() - {0} seconds of inactivity, checking background job.", checkJobAfter);
                                checkJobAfter = checkJobAfter + checkJobTimeout;
                            }           
                        }

                        Log.WarnFormat("SqlDataService.GetData() - TIMEOUT_READ_MEMORY received, sleeping for {0}ms", ReadDelay);
                        Thread.Sleep(ReadDelay);
                    }
                    else
                    {
                        Log.Error(string.Format("SqlDataService.GetData() - {0}", rfcClientMsg), rfcAbapException);
                        // On JOB_CANCELLED no cancel request is sent. The new exception carries
                        // only the message parameters and does not keep the original as its inner
                        // exception.
                        if (!rfcAbapException.Message.Equals("JOB_CANCELLED"))
                             CancelJob(paramCollection);
                        throw new Exception(rfcClientMsg);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("SqlDataService.GetData() - Fetch aborted, due to an unexpected exception", ex);

                    // In the shown code, the token is cancelled only in CancelJob. An
                    // OperationCanceledException from Add therefore follows a cancel that has
                    // already been requested, so no second request is sent.
                    if (!(ex is OperationCanceledException))
                        CancelJob(paramCollection);

                    throw ex;
                }
            }
        }
    }
}
