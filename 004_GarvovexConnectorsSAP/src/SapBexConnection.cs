/*
 * Wraps a statically shared SAP connector destination so that RFC function modules can be run
 * against a BW system and their output tables or structures returned. A caller first runs SetUp to
 * register the destination configuration. AddOrEditServer then turns a semicolon-separated
 * key=value string into RfcConfigParameters and applies them to the destination, and
 * TestConnection pings the system and checks the installed transport's version. The Get methods
 * that call SAP create a function from the destination's repository, fill its inputs from
 * name/value collections, invoke it and read the named outputs. GetBExData also arms a
 * System.Timers.Timer that aborts the calling thread if the call runs too long, coordinated
 * through the timer, mJobThread and isRunning fields. RFC failures are logged through the static
 * ConnectionLog and rethrown as plain Exception carrying the text from
 * SapUtils.ExtractAbapExceptionDetails.
 */
namespace Garvovex.Connectors.SAP {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using log4net;
    using log4net.Appender;
    using global::SAP.Middleware.Connector;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Manages the SAP connection to the BW Query Cube instance.
    /// </summary>
    public class SapBexConnection {
        #region Fields

        // General connection to R3
        internal static SapDestination Destination = SapBaseConnection.Destination;
        /// <summary>
        /// Per-call limit for GetBExData in milliseconds. It starts at one hour (3600 * 1000 =
        /// 3,600,000) and a TIMEOUT key in AddOrEditServer overwrites it.
        /// </summary>
        private int timeoutMillis;
        /// <summary>
        /// Set after the first AddOrEditServer on this instance writes its log line. Later calls on
        /// the same instance parse and apply the string but do not log it again.
        /// </summary>
        private bool hasLoggedConnStr;
        /// <summary>
        /// Holds the thread running GetBExData so that KillJob, called from the timer's thread-pool
        /// callback, can abort it.
        /// </summary>
        private System.Threading.Thread mJobThread;
        /// <summary>
        /// True only while GetBExData is between arming its timer and its finally block. KillJob
        /// does nothing when this is false.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Non-null exactly while a timeout is armed. StartTimer and StopTimer use it as their
        /// guard, so a second StartTimer does not restart the countdown.
        /// </summary>
        private Timer timer = null;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Static, so every instance and the SapConstants fallback in TransportsHaveCorrectVersion
        /// share whichever logger was set last.
        /// </summary>
        public static ILog ConnectionLog { get; set; }

        /// <summary>
        /// Timeout in seconds kept as text only for the timeout log message. It stays in step with
        /// timeoutMillis only through the TIMEOUT branch of AddOrEditServer.
        /// </summary>
        private string infoTimeoutValue = "3600";

        #endregion Properties

        #region Constructors

        //Construct
        public SapBexConnection(ILog log = null) {
            // A logger passed in replaces the shared one. Without one, an existing logger is kept,
            // and only if none exists is the logger named "Log" fetched.
            SapBexConnection.ConnectionLog = log != null ? log : (SapBexConnection.ConnectionLog ?? LogManager.GetLogger("Log"));
            timeoutMillis = 3600*1000;
        }

        #endregion Constructors

        #region Methods for the connection setup

        /// <summary>
        /// Prepares a connection to a SAP BW system.
        /// </summary>
        /// <exception cref="Exception">Setup failed</exception>
        public void SetUp() {
            // Registration is process-wide in the connector. This method therefore registers the
            // shared Destination only when no configuration is registered yet, so repeated calls
            // do not register twice.
            ConnectionLog.Info("Setup Connection");

            try {
                // If some other configuration is already registered, this check is also true, and
                // Destination is then not registered by this call.
                if (!RfcDestinationManager.IsDestinationConfigurationRegistered()) {
                    RfcDestinationManager.RegisterDestinationConfiguration(Destination);
                }
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.SetUp(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// Removes the destination.
        /// </summary>
        /// <exception cref="Exception">Teardown failed.</exception>
        public void TearDown() {
            // Unregisters the shared Destination with no prior check. Every instance uses that one
            // static configuration, so tearing down here affects all of them.
            ConnectionLog.Info("Teardown Connection");

            try {
                // remove destination
                RfcDestinationManager.UnregisterDestinationConfiguration(Destination);
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.TearDown(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        // Configures destination.

        public void AddOrEditServer(string connectionString) {
            // A fresh parameter set is built on each call. Keys from earlier calls are not carried
            // over unless the caller repeats them.
            var rfcParm = new RfcConfigParameters();
            // A null string fails here with NullReferenceException before the try block, so it is
            // not wrapped the way the other parse errors are.
            if (connectionString.Length == 0) {
                throw new Exception("Connection string cannot be empty");
            }

            try {
                // Each "key=value" pair is split on the first '=' with empty parts
                // dropped. A value containing '=' is kept whole. A pair written as "KEY=" leaves one
                // element, so strings[1] throws IndexOutOfRangeException. A key that repeats,
                // compared case-insensitively, makes ToDictionary throw. All of these surface as
                // the wrapped exception below.
                var tokens = connectionString
                    .Split(';')
                    .Select(keyValue => keyValue.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries))
                    .Where(strings => strings.Length != 0)
                    .ToDictionary(strings => strings[0].ToUpper(CultureInfo.InvariantCulture), strings => strings[1]);

                // The environment variable takes precedence for SNC_LIB, and an SNC_LIB given in
                // the connection string is always discarded. If both are present, the value from
                // the environment variable replaces the one from the connection string.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GARVOVEX_SNC_LIB")))
                    tokens["SNC_LIB"] = Environment.GetEnvironmentVariable("GARVOVEX_SNC_LIB");
                else tokens.Remove("SNC_LIB");

                // The log text collects every non-secret key in iteration order, each written as
                // KEY=[value].
                var connectionStringLog = "Connection string: ";

                foreach (var kvp in tokens) {
                    // Log all keys except user name, password and server type
                    if (!hasLoggedConnStr && kvp.Key != "PASSWORD" && kvp.Key != "USERID" && kvp.Key != "SERVERTYPE") {
                        connectionStringLog += $"{kvp.Key}=[{kvp.Value}] ";
                    }

                    // Keys were upper-cased while parsing, so "userid" and "UserId" both reach the
                    // USERID branch.
                    switch (kvp.Key) {
                        case "USERID":
                            rfcParm[RfcConfigParameters.User] = kvp.Value;
                            break;
                        case "PASSWORD":
                            rfcParm[RfcConfigParameters.Password] = kvp.Value;
                            break;
                        case "TIMEOUT":
                            // The value is given in seconds, so TIMEOUT=120 gives 120 * 1000 =
                            // 120,000 ms. A non-numeric value makes int.Parse throw
                            // FormatException, which is wrapped by the catch below.
                            timeoutMillis = (int.Parse(kvp.Value)*1000);
                            infoTimeoutValue = kvp.Value;
                            break;
                        case "MSHOST":
                            rfcParm[RfcConfigParameters.MessageServerHost] = kvp.Value;
                            // Using a message server means any application server host must be
                            // dropped. rfcParm is new on each call, so this only removes a host
                            // copied earlier in this same loop.
                            if (rfcParm.ContainsKey(RfcConfigParameters.AppServerHost)) {
                                rfcParm.Remove(RfcConfigParameters.AppServerHost);
                            }
                            break;
                        case "SNC_PARTNERNAME":
                            // Each "%2" in the value is replaced by "=" before it is stored.
                            rfcParm["SNC_PARTNERNAME"] = kvp.Value.Replace("%2", "=");
                            break;
                        case "LANG":
                            rfcParm[RfcConfigParameters.Language] = kvp.Value;
                            break;
                        default:
                            // Every key without its own branch, SERVERTYPE and SNC_LIB included,
                            // is stored under its upper-cased name after passing through
                            // SapUtils.BooleanStringToBitString.
                            rfcParm[kvp.Key] = SapUtils.BooleanStringToBitString(kvp.Value);
                            break;
                    }
                }

                // Logged once per instance, even when it only says "Connection string: " because
                // every key was excluded.
                if (!hasLoggedConnStr) {
                    ConnectionLog.Info(connectionStringLog);
                    hasLoggedConnStr = true;
                }

                // The parameters are applied to the shared static Destination, so every
                // SapBexConnection sees the new settings.
                Destination.AddOrEditDestination(rfcParm);

                var rfcTrace = string.Empty;
                // Connector trace files are sent to the directory of the first log4net
                // FileAppender in the repository, when one exists.
                if (ConnectionLog.Logger.Repository.GetAppenders().OfType<FileAppender>().FirstOrDefault() != null) {
                    rfcTrace = Path.GetDirectoryName(
                        ConnectionLog.Logger.Repository.GetAppenders()
                            .OfType<FileAppender>()
                            .FirstOrDefault()
                            .File);
                }

                // An empty string means no file appender was found, and the connector's current
                // trace directory is then left unchanged.
                RfcTrace.TraceDirectory = rfcTrace != string.Empty ? rfcTrace : RfcTrace.TraceDirectory;

            } catch (Exception exception) {
                ConnectionLog.ErrorFormat("Error in SapBexConnection.AddOrEditServer: {0}", exception.Message);
                // Every failure, including parse errors, int.Parse errors and connector errors, is
                // rethrown with the original exception type's name prefixed to its message.
                throw new Exception(exception.GetType().Name + ":" + exception.Message, exception);
            }
        }

        /// <summary>
        /// The name argument is not used. The result is the same as GetConnection's: the parameters
        /// of the shared Destination.
        /// </summary>
        public RfcConfigParameters GetDestination(string name) {
            try {
                return Destination.GetParameters();
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetDestination(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        public RfcConfigParameters GetConnection() {
            try {
                return Destination.GetParameters();
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetConnection(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// Tests the connection.
        /// </summary>
        public bool TestConnection() {
            // Ping only proves the system is reachable. The return value comes from the transport
            // check, which returns false, returns true or throws.
            try {
                Destination.GetDestination().Ping();
                ConnectionLog.Info("Connection to SAP verified");

                // TransportsHaveCorrectVersion catches everything and rethrows plain Exception, so
                // its errors pass this RfcBaseException handler unchanged.
                return TransportsHaveCorrectVersion();
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.TestConnection(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// Reads release data from the BW transport. It returns false only when no transport number
        /// is reported, returns true for a foreign transport or an approved one, and throws on an
        /// unapproved one. As a side effect it switches on supported feature flags in SapConstants.
        /// </summary>
        public bool TransportsHaveCorrectVersion()
        {
            var destination = Destination.GetDestination();

            try {
                var function = destination.Repository.CreateFunction("/QTQVC/CHECK_RELEASE_BW");
                function.Invoke(destination);
                var transportCurrent = function.GetString("TRANSPORT_CURRENT");
                var transportDate = function.GetString("TRANSPORT_DATE");
                var transportTime = function.GetString("TRANSPORT_TIME");
                var sapBasis = function.GetInt("SAP_BASIS");
                // Stays 0 when the function has no TRANSPORT_RELEASE output. That 0 is what the
                // approval and feature checks below then receive.
                var transportRelease = 0;
                try {
                        transportRelease = function.GetInt ("TRANSPORT_RELEASE");
                } catch ( RfcInvalidParameterException ) {
                        ConnectionLog.WarnFormat ( "Output parameter 'TRANSPORT_RELEASE' is not available, this indicates that an older transport is in use. Some features will be disabled and performance might not be optimal. Consider upgrading SAP transports!" );
                }
                ConnectionLog.InfoFormat("SAP Transport information: version: {0}; date: {1}; time: {2}; release: {3} SAP basis: {4};", transportCurrent, transportDate, transportTime, transportRelease, sapBasis);

                // Must stay before the Substring below, which would otherwise fail on an empty
                // transport number.
                if (transportCurrent.Length == 0) {
                    ConnectionLog.Error("Missing transport number. Cannot verify version.");
                    return false;
                }

                // SapConstants gets a logger here only if it had none, so the shared logger
                // reaches the checks that follow.
                if (SapConstants.Log == null)
                    SapConstants.Log = ConnectionLog;

                var transportOk = SapConstants.IsTransportApprovedBW(transportCurrent, sapBasis, transportRelease);
                var latestTransport = SapConstants.GetLatestTransportForBW(transportCurrent, sapBasis);

                // Flags are only ever set to true here. A later check against an older release
                // does not clear one that an earlier check set.
                if (SapConstants.IsFeatureAvailable("SAP-735", transportRelease)) SapConstants.SapFeaturesSupported["SAP-735"] = true;
                if (SapConstants.IsFeatureAvailable("SAP-839", transportRelease)) SapConstants.SapFeaturesSupported["SAP-839"] = true;
                if (SapConstants.IsFeatureAvailable("SAP-365", transportRelease)) SapConstants.SapFeaturesSupported["SAP-365"] = true;
                if (SapConstants.IsFeatureAvailable("SAP-1083", transportRelease)) SapConstants.SapFeaturesSupported["SAP-1083"] = true;


                // A transport number shorter than five characters makes Substring throw
                // ArgumentOutOfRangeException, which the catch below wraps.
                var transportStub = transportCurrent.Substring(0, 5);

                // When the first five characters match no entry in TranspStubBEx (case ignored),
                // the transport is reported only in the log. The method returns true without
                // applying the approval check.
                if (!SapConstants.TranspStubBEx.Contains(transportStub, StringComparer.InvariantCultureIgnoreCase)) {
                    ConnectionLog.InfoFormat(
                        $"SAP transport used is: \'{transportCurrent}\'. This is not the original Garvovex SAP Connector transport. " +
                        $"The current transport for this release is \'{latestTransport}\'.");
                    return true;
                }
                // A difference from the latest transport only causes a warning. Whether the method
                // fails is decided solely by transportOk.
                if (transportCurrent != latestTransport) {
                    ConnectionLog.WarnFormat(
                        $"This transport: \'{transportCurrent}\' is not the recommended one for the SAP basis version and connector client version being used, " +
                        $"you should consider using an appropriate transport for your SAP basis version and connector client version: \'{latestTransport}\'.");
                }

                // The mismatch exception thrown here is caught by the handler below and rethrown
                // once more, so callers see its message with the "Mismatch Error" prefix.
                if (!transportOk) {
                    var msg = "Mismatch between SAP transport and connector versions. Please import the correct SAP transport. " +
                              $"Transport: \'{transportCurrent}\' installed on date {transportDate} was found on system with SAP basis {sapBasis}. " +
                              $"This connector requires SAP transport \'{latestTransport}\'.";
                    ConnectionLog.Error(msg);
                    throw new Exception(msg);
                }
                ConnectionLog.Info("Transport check completed successfully.");
                return true;
            } catch (Exception exception) {
                // RFC errors get the ABAP details from SapUtils. Every other exception keeps its
                // own message.
                var exMessage = exception.Message;
                if (exception is RfcBaseException)
                    exMessage = SapUtils.ExtractAbapExceptionDetails(exception as RfcBaseException);
                ConnectionLog.ErrorFormat("Mismatch Error in SapBexConnection.TransportsHaveCorrectVersion(): {0}", exMessage);
                throw new Exception($"Mismatch Error in SapBexConnection.TransportsHaveCorrectVersion(): {exMessage}", exception);
            }
        }

        /// <summary>
        /// Get a table <see cref="IRfcTable" /> as an View.
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="paramCollection">Collection of parameters (optional).</param>
        /// <exception cref="Exception">RFC call 'functionName' failed.</exception>
        /// <exception cref="Exception">Exception in GetTable(functionName, tableName, paramCollection).</exception>
        public IList GetTableView(string functionName, string tableName, NameValueCollection paramCollection) {
            try {
                // GetTable already logs and wraps RFC failures as plain Exception. A cast failure
                // on the next line is not caught here either.
                var table = GetTable(functionName, tableName, paramCollection);
                // The cast needs the returned table to implement ISupportTableView, otherwise
                // InvalidCastException is thrown.
                return ((ISupportTableView)table).DefaultView;
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetTableView(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// Get multiple output tables IRfcTable.
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="tableStrings">List of tables names.</param>
        /// <param name="paramCollection">Collection of parameters.</param>
        /// <returns>
        /// List of tables <see cref="IRfcTable" />.
        /// </returns>
        /// <exception cref="Exception">RFC call 'functionName' failed. RfcBaseException</exception>
        public Dictionary<string, IRfcTable> GetTables(string functionName, List<string>tableStrings, NameValueCollection paramCollection) {
            // Parameter values are all set as strings. Each name in tableStrings becomes a key
            // holding that output table.
            var destination = Destination.GetDestination();
            var rfcTablesDict = new Dictionary<string, IRfcTable>();

            try {
                var function = destination.Repository.CreateFunction(functionName);

                // A null collection means the function runs with default inputs.
                if (paramCollection != null) {
                    foreach (var key in paramCollection.AllKeys) {
                        function.SetValue(key, paramCollection[key]);
                    }
                }

                function.Invoke(destination);

                // A name repeated in tableStrings makes Dictionary.Add throw ArgumentException,
                // which the RfcBaseException handler does not catch.
                foreach (var tableName in tableStrings) {
                    var rfcTable = function.GetTable(tableName);
                    rfcTablesDict.Add(tableName, rfcTable);
                }
                return rfcTablesDict;
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetTables(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// The timer auto-resets by default, so OnTimedEvent would fire every millis ms until
        /// StopTimer runs. KillJob stops it on the first firing.
        /// </summary>
        public void StartTimer(int millis) {
            if (timer != null) return;
            timer = new Timer(millis);
            timer.Elapsed += OnTimedEvent;
            timer.Enabled = true;
            timer.Start();
        }

        /// <summary>
        /// Safe to call more than once. GetBExData calls it after the invoke and again in finally.
        /// </summary>
        public void StopTimer() {
            if (timer == null) return;
            timer.Stop();
            timer.Close();
            timer = null;
        }

        /// <summary>
        /// Runs on the timer's thread. It aborts the thread recorded by GetBExData, and the
        /// ThreadAbortException then surfaces inside that method's try block.
        /// </summary>
        public void KillJob() {
            if (!isRunning) return;
            StopTimer();
            if (mJobThread != null) {
                // Thread.Abort raises ThreadAbortException on the target thread. GetBExData
                // catches it and rethrows it wrapped, and the runtime re-raises the abort at the
                // end of that catch block.
                mJobThread.Abort();
                mJobThread = null;
            }
            isRunning = false;
        }

        /// <summary>
        /// Logs the configured seconds text, not the elapsed time, then cancels the running job.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e) {
            ConnectionLog.InfoFormat("Timeout was triggered after: {0} seconds.", infoTimeoutValue);
            KillJob();
        }

        /// <summary>
        /// Get multiple output tables IRfcTable.
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="tableStrings">List of tables names.</param>
        /// <param name="paramColl">Collection of parameters.</param>
        /// <returns>
        /// List of tables <see cref="IRfcTable" />.
        /// </returns>
        /// <exception cref="Exception">RFC call 'functionName' failed. RfcBaseException</exception>
        public Dictionary<string, IRfcTable> GetBExData(string functionName, List<string> tableStrings, NameValueCollection paramColl, string prepTableName, NameValueCollection prepDataColl, 
                                                          IList<NameValueCollection> optionsList, IList<string> dimensionList, IList<string> measureList, IList<string> unitList) {
            // Runs one BEx query with a timeout. It fills the prep table, the query variables and
            // parameters, and the dimension and measure rows. Dimension and measure rows are
            // copied from a metadata call to /QTQVC/CALL_BEXQUERY. It then invokes the function
            // and returns the named output tables.
            var destination = Destination.GetDestination();
            var rfcTablesDict = new Dictionary<string, IRfcTable>();
            ConnectionLog.InfoFormat("Creation of function: {0}", functionName);
            try {
                // The current thread is recorded before the timer starts, so an abort hits the
                // caller's thread.
                mJobThread = System.Threading.Thread.CurrentThread;
                StartTimer(timeoutMillis);
                isRunning = true;

                var function = destination.Repository.CreateFunction(functionName);
                IRfcTable prepDataTable = null;
                // prepTableName must be non-null, since only its length is checked here.
                if (prepTableName.Length > 0 && prepDataColl != null) {
                    ConnectionLog.InfoFormat("Table name: {0}", prepTableName);
                    prepDataTable = function.GetTable(prepTableName);
                    foreach (var key in prepDataColl.AllKeys) {
                        // Each key gets its own new row with just that one field set. A collection
                        // with three keys therefore yields three rows.
                        prepDataTable.Append();
                        prepDataTable.SetValue(key, prepDataColl[key]);
                        ConnectionLog.InfoFormat("Key: {0}, Value: {1}", key, prepDataColl[key]);
                    }
                    function.SetValue(prepTableName, prepDataTable);
                }
                string inputLog = "QUERY_VARIABLES:  ";
                IRfcTable inputTableLog = null;
                // Each options collection becomes one row in QUERY_VARIABLES, with all of its keys
                // set as fields of that row.
                if (optionsList != null) {
                    inputTableLog = function.GetTable("QUERY_VARIABLES");
                    foreach (NameValueCollection optionColl in optionsList) {
                        inputTableLog.Append();
                        foreach (var key in optionColl.AllKeys) {
                            inputLog = inputLog + $"[{key}={optionColl[key]}]  ";
                            inputTableLog.SetValue(key, optionColl[key]);
                        }
                    }
                    function.SetValue("QUERY_VARIABLES", inputTableLog);
                }

                // call CALL_BEXQUERY to get unit and currency fields if known
                var paramCollTmp = new NameValueCollection();
                // paramColl is read here before the null check further down, so it must be
                // non-null on entry. Mode "M" is sent to the metadata call along with the user and
                // query identifiers.
                paramCollTmp.Add("MODE", "M");
                paramCollTmp.Add("WINUSER", paramColl["WINUSER"]);
                paramCollTmp.Add("WINIPNR", paramColl["WINIPNR"]);
                paramCollTmp.Add("QUERY_NAME", paramColl["QUERY_NAME"]);
                paramCollTmp.Add("INFOPROVIDER", paramColl["INFOPROVIDER"]);
                // This nested call is synchronous and runs inside the same timeout window. An RFC
                // error here is already wrapped by GetTables, so the handlers below do not treat
                // it as an RfcBaseException.
                var tableDict = GetTables("/QTQVC/CALL_BEXQUERY", new List<string> {
                    "QUERY_DIMENSIONS",
                    "QUERY_MEASURES"
                }, paramCollTmp);

                // put parameters dim, key and mea into function with currency and units from query structure
                IRfcTable queryDims = null;
                IRfcTable queryDimsInput = null;
                string inputLogDim = "QUERY_DIMENSIONS: ";
                // Rows are appended in the order of dimensionList. A name listed twice is appended
                // twice, and a name with no matching FIELDNAME adds nothing.
                if (dimensionList != null) {
                    queryDims = tableDict["QUERY_DIMENSIONS"];
                    queryDimsInput = function.GetTable("QUERY_DIMENSIONS");
                    foreach (var d in dimensionList) {
                        foreach (var dim in queryDims) {
                            // Compares with the invariant culture. A name that differs from
                            // FIELDNAME only in case does not match.
                            if (String.Compare(d, dim.GetValue("FIELDNAME").ToString(), StringComparison.InvariantCulture) == 0) {
                                inputLogDim = inputLogDim + $"[{d}] ";
                                queryDimsInput.Append(dim);
                            }
                        }
                    }
                    function.SetValue("QUERY_DIMENSIONS", queryDimsInput);
                }

                IRfcTable queryMeas = null;
                IRfcTable queryMeasInput = null;
                string inputLogMea = "QUERY_MEASURES:   ";
                if (measureList != null) {
                    queryMeas = tableDict["QUERY_MEASURES"];
                    queryMeasInput = function.GetTable("QUERY_MEASURES");
                    // Each matched measure row may get a currency or unit field before it is
                    // copied in, as set from unitList below.
                    foreach (var m in measureList) {
                        foreach (var mea in queryMeas) {
                            if (String.Compare(m, mea.GetValue("FIELDNAME").ToString(), StringComparison.InvariantCulture) == 0) {
                                inputLogMea = inputLogMea + $"[{m}] ";
                                // unitList must be non-null once any measure matches. Entries have
                                // the form UNITFIELD.MEASURE, so "0CURRENCY.AMOUNT" and measure
                                // "AMOUNT" set CFIELDNAME to "0CURRENCY".
                                foreach (var unit in unitList) {
                                    // Only the first two dot-separated parts are used. A prefix
                                    // containing neither "CURRENCY" nor "UNIT" changes nothing.
                                    if (unit.Split('.').Count() > 1 && unit.Split('.')[1].Equals(m)) {
                                        if (unit.Split('.')[0].Contains("CURRENCY")) { // string CFIELDNAME is used
                                            mea.SetValue("CFIELDNAME", unit.Split('.')[0]);
                                        } else if (unit.Split('.')[0].Contains("UNIT")) { //string QFIELDNAME is used
                                            mea.SetValue("QFIELDNAME", unit.Split('.')[0]);
                                        }
                                    }
                                }
                                // The row from the metadata table is modified in place above
                                // before it is appended.
                                queryMeasInput.Append(mea);
                            }
                        }
                    }
                    function.SetValue("QUERY_MEASURES", queryMeasInput);
                }
                string inputWinsetup = "Parameters:       ";
                // Scalar parameters are set last, after all tables are filled. Every key in
                // paramColl is passed to the function, not only the ones used for the metadata
                // call.
                if (paramColl != null) {
                    foreach (var key in paramColl.AllKeys) {
                        inputWinsetup += $"[{key}={paramColl[key]}] ";
                        function.SetValue(key, paramColl[key]);
                    }
                }
                ConnectionLog.Info(inputWinsetup);
                ConnectionLog.Info(inputLog);
                ConnectionLog.Info(inputLogMea);
                ConnectionLog.Info(inputLogDim);

                function.Invoke(destination);
                // The timer is stopped as soon as the call returns, so reading the output tables
                // is not covered by the timeout.
                StopTimer();

                // tableStrings must name DATA512, DATA1024, DATA2048, DATA4096 and DATA8192, or
                // the lookups below throw KeyNotFoundException.
                foreach (var tableName in tableStrings) {

                    var rfcTable = function.GetTable(tableName);
                    rfcTablesDict.Add(tableName, rfcTable);
                }

                var dataTable = rfcTablesDict["DATA512"];

                // The first data table holding rows is used for the count, tried in order of
                // width. If all are empty, dataTable ends on DATA8192 and 0 lines are logged.
                if (dataTable.RowCount == 0) {
                    string[] tableNames = { "DATA1024", "DATA2048", "DATA4096", "DATA8192" };
                    foreach (var tableName in tableNames) {
                        dataTable = rfcTablesDict[tableName];
                        if (dataTable.RowCount > 0) {
                            break;
                        }
                    }
                }

                ConnectionLog.InfoFormat("Retrieved data: {0} lines", dataTable.RowCount);
                return rfcTablesDict;
            } catch (System.Threading.ThreadAbortException ex) {
                // Reached when KillJob aborts this thread because the timeout elapsed.
                ConnectionLog.ErrorFormat("Timeout in GetTables: {0}", ex.Message);
                throw new Exception(ex.GetType().Name + ":" + ex.Message, ex);
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetTables(): {0}", codes);
                throw new Exception(codes, rfcx);
            } finally {
                // Runs on every exit so that neither a timer nor the running flag outlives this
                // call.
                StopTimer();
                isRunning = false;
            }
        }

        /// <summary>
        /// Get a structure <see cref="IRfcStructure" />.
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="structureName">Name of the structure.</param>
        /// <param name="paramCollection">The collection of (optional) parameters.</param>
        /// <exception cref="Exception">RFC call 'functionName' failed.</exception>
        /// <exception cref="Exception">Exception in GetStructure(functionName, structureName, paramCollection.</exception>
        public IRfcStructure GetStructure(string functionName, string structureName, NameValueCollection paramCollection) {
            var destination = Destination.GetDestination();

            try {
                var function = destination.Repository.CreateFunction(functionName);

                if (paramCollection != null) {
                    foreach (var key in paramCollection.AllKeys) {
                        function.SetValue(key, paramCollection[key]);
                    }
                }

                function.Invoke(destination);
                // Only the named structure is read back. Other outputs of the function are
                // ignored.
                var structure = function.GetStructure(structureName, false);

                return structure;
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetStructure(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// Get a table <see cref="IRfcTable" />.
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="paramCollection">The collection of (optional) parameters.</param>
        /// <exception cref="Exception">RFC call 'functionName' failed.</exception>
        /// <exception cref="Exception">Exception in GetTable(functionName, tableName, paramCollection.</exception>
        public IRfcTable GetTable(string functionName, string tableName, NameValueCollection paramCollection) {
            // Same flow as GetTables, but for a single output table.
            var destination = Destination.GetDestination();

            try {
                var function = destination.Repository.CreateFunction(functionName);

                if (paramCollection != null) {
                    foreach (var key in paramCollection.AllKeys) {
                        function.SetValue(key, paramCollection[key]);
                    }
                }

                function.Invoke(destination);
                var table = function.GetTable(tableName);

                return table;
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetTable(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        /// <summary>
        /// Gets a table IRfcTable
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="resultTableName">Name of the table containing the data to be returned.</param>
        /// <param name="prepTableName">Name of the table to receive the prepData values.</param>
        /// <param name="prepDataList">List of FieldName and EntryValue to be assigned to the prepTable <seealso cref="IRfcTable"/></param>
        /// <exception cref="Exception">RFC call 'functionName' failed.</exception>
        /// <exception cref="Exception">Exception in GetTable(functionName, tableName, paramCollection.</exception>
        public IRfcTable GetTable(string functionName, string resultTableName, string prepTableName,IList<PrepData> prepDataList) {
            // Fills prepTableName from prepDataList before invoking, then returns only
            // resultTableName.
            var destination = Destination.GetDestination();

            try {
                var function = destination.Repository.CreateFunction(functionName);
                var prepDataTable = function.GetTable(prepTableName);

                // Every PrepData appends a new row and sets one field. Entries for different
                // fields therefore land on separate rows, never on a shared one.
                for (int row = 0; row < prepDataList.Count; row++) {
                    var prepData = prepDataList[row];
                    prepDataTable.Append();
                    prepDataTable.SetValue(prepData.FieldName, prepData.EntryValue);
                }

                function.SetValue(prepTableName, prepDataTable);

                function.Invoke(destination);
                var table = function.GetTable(resultTableName);

                return table;
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetTable(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        #endregion Methods for the connection setup

        #region Misc

        /// <summary>
        /// One field name and value for a row of a prep table, used by the list overload of
        /// GetTable.
        /// </summary>
        public class PrepData {
            public string FieldName { get; set; }
            public string EntryValue { get; set; }

        }

        /// <summary>
        /// The field is looked up by name. Its value is returned through ToString.
        /// </summary>
        public string GetField(string fieldName, IRfcStructureView structureView) {
            return structureView[fieldName].ToString();
        }

        public string GetField(int fieldIndex, IRfcStructureView structureView) {
            return structureView[fieldIndex].ToString();
        }

        /// <summary>
        /// Asks the repository for structure metadata under the given name and returns it as the
        /// connector formats it.
        /// </summary>
        public string GetStructureMetaDataAsString(string tableName) {
            try {
                var destination = Destination.GetDestination();
                var structureMetadata = destination.Repository.GetStructureMetadata(tableName);

                return structureMetadata.ToString();
            } catch (RfcBaseException rfcx) {
                var codes = SapUtils.ExtractAbapExceptionDetails(rfcx);
                ConnectionLog.ErrorFormat("Error in SapBexConnection.GetStructureMetaDataAsString(): {0}", codes);
                throw new Exception(codes, rfcx);
            }
        }

        #endregion Misc
    }
}
