/*
 * Registers one shared SAP destination configuration with the RFC destination manager and fills it
 * from a semicolon-separated key=value connection string. It then checks the link by pinging the
 * server and testing the version of the SAP transport installed there. AddOrEditServer loads the
 * parameters, SetUp registers the shared Destination, TestConnection verifies it, and TearDown
 * unregisters it. During TestConnection a timer sized from the TIMEOUT key runs; if it fires
 * before the test ends, KillJob aborts the calling thread. The Destination object and the
 * connection-string logging flag are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Timers;
using SAP.Middleware.Connector;

namespace Garvovex.Connectors.SAP
{
    /// <summary>
    /// SAP connection class for the SAP.NET Connector
    /// </summary>
    public class SapConnection
    {
        #region private fields
        /// <summary>
        /// Static, so all instances share it: after any instance has logged a connection string,
        /// later calls by every instance skip building and logging it.
        /// </summary>
        private static bool _hasLoggedConnStr;
        private bool _isRunning;
        private System.Threading.Thread _jobThread;
        /// <summary>
        /// Defaults to one hour and is replaced from the TIMEOUT key in AddOrEditServer; only
        /// TestConnection reads it, when it arms the timer.
        /// </summary>
        private int _timeoutMillis;        // timeout value (given in milliseconds, so seconds * 1000)
        /// <summary>
        /// Non-null only while a timeout is armed; StartTimer won't replace an existing timer, and
        /// StopTimer disposes it and clears the field.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Holds the timeout in seconds as text and is used only in the timeout log message;
        /// AddOrEditServer updates it together with _timeoutMillis.
        /// </summary>
        private string _infoTimeoutValue = "3600";
        #endregion
        #region constructors
        /// <summary>
        /// Default constructor that takes no arguments. For use in the manager where no or multiple parameters are needed
        /// </summary>
        public SapConnection(object log=null)
        {
            Log = log!= null?SapLog.GetInstance(log):SapLog.GetInstance(null);
            _timeoutMillis = 3600 * 1000; // 3600 seconds == 1 Hour
        }
        #endregion
        #region public methods/properties
        /// <summary>
        /// Initialised from SapBaseConnection.Destination when the type loads, so every
        /// SapConnection reads and edits that same destination object.
        /// </summary>
        internal static SapDestination Destination = SapBaseConnection.Destination;

        internal SapLog Log { get; set; }
        /// <summary>
        /// Call AddOrEditServer() First with the connection config parameters
        /// </summary>
        public void SetUp()
        {
            try
            {
                // Registers only when no configuration is registered at all, so repeated SetUp
                // calls are harmless, and if some other configuration is already registered this
                // one is not added.
                if (!global::SAP.Middleware.Connector.RfcDestinationManager.IsDestinationConfigurationRegistered())
                {
                    Log.Write("Setup Connection", SapLog.Category.Info);
                    global::SAP.Middleware.Connector.RfcDestinationManager.RegisterDestinationConfiguration(Destination);
                }
            }
            catch (global::SAP.Middleware.Connector.RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.Log.ErrorFormat("Error in SapConnection.SetUp(): {0}", error);
                // RFC errors are rethrown as a plain Exception whose message is the extracted ABAP
                // detail, with the original kept as the inner exception.
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Dismantles the connection to SAP server.
        /// </summary>
        public void TearDown()
        {
            Log.Write("Teardown Connection", SapLog.Category.Info);
            try
            {
                RfcDestinationManager.UnregisterDestinationConfiguration(Destination);
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.Log.ErrorFormat("Error in SapConnection.TearDown(): {0}", error);
                throw new Exception(error, ex);
            }
        }


        /// <summary>
        /// Security wrapper to destination
        /// </summary>
        /// <returns></returns>
        public RfcDestination GetDestination()
        {
            return Destination.GetDestination();
        }

        /// <summary>
        /// Populates or edits Destination class with connection string parameters from SapBaseConnection (GetConnectionString)
        /// </summary>
        public void AddOrEditServer(string connectionString)
        {
            var connectionParameters = new RfcConfigParameters();

            // This check runs before the try block, so a null string fails here with a
            // NullReferenceException that the catch below does not wrap or log.
            if (connectionString.Length == 0)
            {
                throw new Exception("Connection string cannot be empty");
            }

            try
            {
                // Entries are split on ';' and then on the first '='. Empty segments
                // drop out, keys are upper-cased invariantly, and a duplicate key makes
                // ToDictionary throw. A value holding '=' is kept whole, and a key with
                // no value makes strings[1] throw.
                Dictionary<string, string> connectParams =
                    connectionString.Split(';')
                        .Select(keyValue => keyValue.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries))
                        .Where(strings => strings.Length != 0)
                        .ToDictionary(strings => strings[0].ToUpper(CultureInfo.InvariantCulture), strings => strings[1]);

                string connectionstr = "Connection string: ";

                foreach (KeyValuePair<string, string> kp in connectParams)
                {
                    // Runs only until some instance has logged, so after the first logged call the
                    // text is no longer assembled.
                    if (!_hasLoggedConnStr)
                    // check for valid connectionString keys (removing password and user to hide it in log):
                    {
                        // Keys are already upper-cased, so these exact-case comparisons match
                        // whatever case the caller used; the credentials and SERVERTYPE are left
                        // out of the log line.
                        if (kp.Key != "PASSWORD" &&
                            kp.Key != "USERID" &&
                            kp.Key != "SERVERTYPE"
                            )
                        {
                            connectionstr += $"{kp.Key}=[{kp.Value}] ";
                        }
                    }
                    // Maps the caller's names onto connector parameter names, so USERID is stored
                    // as USER and PASSWORD as PASSWD; other keys keep their upper-cased name.
                    switch (kp.Key)
                    {
                        case "USERID":
                            connectionParameters["USER"] = kp.Value;
                            break;
                        case "PASSWORD":
                            connectionParameters["PASSWD"] = kp.Value;
                            break;
                        case "TIMEOUT":
                            // For example, TIMEOUT=120 gives 120000 ms. A non-numeric value makes
                            // int.Parse throw, and the catch below wraps that exception.
                            _timeoutMillis = int.Parse(kp.Value) * 1000; // in milliseconds
                            _infoTimeoutValue = kp.Value;
                            break;
                        case "MSHOST":
                            connectionParameters["MSHOST"] = kp.Value;
                            // MSHOST removes an ASHOST stored earlier in the loop, but an ASHOST
                            // key reached after MSHOST still goes through the default case and
                            // stays.
                            if (connectionParameters.ContainsKey("ASHOST"))
                            {
                                connectionParameters.Remove("ASHOST");
                            }
                            break;
                        case "SNC_PARTNERNAME":
                            // "%2" stands for '=' in the value.
                            connectionParameters["SNC_PARTNERNAME"] = kp.Value.Replace("%2", "=");
                            break;
                        default:
                            // Any other key is stored under its upper-cased name, with its value
                            // first passed through SapUtils.BooleanStringToBitString.
                            connectionParameters[kp.Key] = SapUtils.BooleanStringToBitString(kp.Value);
                            break;
                    }
                }
                // Log the connection string:
                if (!_hasLoggedConnStr)
                {
                    Log.Write(connectionstr, SapLog.Category.Info);
                    _hasLoggedConnStr = true;
                }
                 
                // Update destination:
                Destination.AddOrEditDestination(connectionParameters);
                // Set RFC_TRACE on connector to directory for log folder:
                global::SAP.Middleware.Connector.RfcTrace.TraceDirectory = (Log.GetDirectory() != string.Empty) ? Log.GetDirectory() : RfcTrace.TraceDirectory;
            }
            catch (Exception ex)
            {
                Log.Log.ErrorFormat("Error in SapConnection.AddOrEditServer: {0}", ex.Message);
                // The new message starts with the original exception type name, so a bad TIMEOUT
                // reads "FormatException:..." followed by the parse error.
                throw new Exception(ex.GetType().Name + ":" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Get the SAP connection back to the consumer
        /// </summary>
        /// <returns>RfcConfigParameters</returns>
        public RfcConfigParameters GetConnection()
        {
            try
            {
                return Destination.GetParameters();
            }
            catch (global::SAP.Middleware.Connector.RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.Log.ErrorFormat("Error in SapConnection.GetConnection(): {0}", error);
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Verifies the SAP connection
        /// </summary>
        /// <returns>Bool indicating connection success or failure</returns>
        public bool TestConnection()
        {
            try
            {
                // Records the calling thread so that KillJob, run from the timer, can abort it
                // while the ping or the transport check is blocking.
                _jobThread = System.Threading.Thread.CurrentThread;
                // StartTimer does nothing when a timer already exists, so a timer left running is
                // reused with its old interval.
                StartTimer(_timeoutMillis);
                _isRunning = true;
                var dest = Destination.GetDestination();
                dest.Ping();
                Log.Write(
                    $"Connection to SAP verified, using SocketBufferSize:{GeneralConfiguration.SocketBufferSize}",
                    SapLog.Category.Info);
                // The result depends on the transport check, which either returns true or throws a
                // plain Exception. That exception is not an RfcBaseException, so it passes the
                // catch below unchanged.
                return TransportsHaveCorrectVersion();
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.Log.ErrorFormat("Error in SapConnection.TestConnection(): {0}", error);
                throw new Exception(error, ex);
            }
            finally
            {
                // Runs whether the check succeeded, threw, or was aborted, so the timer is always
                // disarmed and KillJob becomes a no-op afterwards.
                StopTimer();
                _isRunning = false;
            }
        }

        public bool TransportsHaveCorrectVersion()
        {
            try
            {
                var dest = Destination.GetDestination();
                // Calls a function module on the SAP server whose export fields describe the
                // installed transport; it fails if that module is absent.
                IRfcFunction func = dest.Repository.CreateFunction("/QTQVC/CHECK_RELEASE");
                func.Invoke(dest);
                string transportNumber = func.GetString("TRANSPORT_CURRENT");
                string transportDate = func.GetString("TRANSPORT_DATE");
                string transportTime = func.GetString("TRANSPORT_TIME");
                int sapBasis = func.GetInt("SAP_BASIS");
                // Stays 0 when the export field is missing, and that 0 is passed into the approval
                // and feature checks below.
                int transportRelease = 0;
                try
                {
                    transportRelease = func.GetInt("TRANSPORT_RELEASE");
                }
                catch (RfcInvalidParameterException)
                {
                    Log.Log.WarnFormat(
                        $"Output parameter 'TRANSPORT_RELEASE' is not available, this indicates that an older transport is in use. Some features will be disabled and performance might not be optimal. Consider upgrading SAP transports!");
                }

                Log.Log.InfoFormat(
                    $"SAP Transport information: version: {transportNumber}; date: {transportDate}; time: {transportTime}; release: {transportRelease} SAP basis: {sapBasis};");
                // An empty number stops the check here; the exception is caught below and rethrown
                // with the "Mismatch Error" prefix.
                if (transportNumber.Length == 0)
                {
                    Log.Write("Missing transport number. Cannot verify version.", SapLog.Category.Error);
                    throw new Exception("Missing transport number. Cannot verify version.");
                }

                // Set SapConstants.Log if not previously done: (is also set in SapManager)
                if (SapConstants.Log == null) SapConstants.Log = Log.Log;
                // Both values are computed before the prefix test, but they affect the result only
                // for transports with the two recognised prefixes.
                var isOriginal = SapConstants.IsTransportApprovedERP(transportNumber, sapBasis, transportRelease);
                string current = SapConstants.GetLatestTransportForERP(transportNumber, sapBasis);
                
                // Feature flags are only ever set to true here, never reset, so a feature found on
                // one connection stays enabled in the shared table.
                if (SapConstants.IsFeatureAvailable("SAP-543", transportRelease))
                    SapConstants.SapFeaturesSupported["SAP-543"] = true; // supports F5109

                if (SapConstants.IsFeatureAvailable("SAP-721", transportRelease))
                    SapConstants.SapFeaturesSupported["SAP-721"] = true; // supports RFC_FILTER_INPUT

                // A number shorter than five characters makes Substring throw, and the catch below
                // wraps it. For example, "E6DK900123" gives "E6DK9" and goes on to the version
                // checks; any other prefix logs a message and returns true without checking
                // approval.
                string firstFive = transportNumber.Substring(0, 5);
                if (firstFive != "E6DK9" && firstFive != "E66K9")
                {
                    Log.Log.InfoFormat(
                        $"SAP transport used is: '{transportNumber}'. This is not the original Garvovex SAP Connector transport. " +
                        $"The current transport for this release is '{current}'.");
                    return true;
                }
                // This only warns: a transport that differs from the recommended one still passes
                // if IsTransportApprovedERP approved it.
                if (transportNumber != current)
                {
                    Log.Log.WarnFormat(
                        $"This transport: '{transportNumber}' is not the recommended one for the SAP basis version and connector client version being used, you should consider using an appropriate transport for your SAP basis version and connector client version: '{current}'."); 
                }

                if (!isOriginal)
                {
                    string errMsg = 
                        $"Mismatch between SAP transport and connector versions. Please import the correct SAP transport. " +
                        $"Transport: '{transportNumber}' installed on date {transportDate} was found on system with SAP basis {sapBasis}. " +
                        $"This connector requires SAP transport '{current}'.";
                    Log.Log.Error(errMsg);
                    throw new Exception(errMsg);
                }

                Log.Log.Info("Transport check completed successfully.");
                return true;
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                // ABAP details replace the message only for RFC errors; exceptions thrown above by
                // this method keep their text and gain the prefix.
                if (ex is RfcBaseException) errMsg = SapUtils.ExtractAbapExceptionDetails(ex as RfcBaseException);
                Log.Log.ErrorFormat("Mismatch Error in TransportsHaveCorrectVersion: {0}", errMsg);
                throw new Exception($"Mismatch Error in TransportsHaveCorrectVersion: {errMsg}", ex);
            }
        }

        /// <summary>
        /// Initiates a timeout timer
        /// </summary>
        /// <param name="millis">milliseconds for the timeout</param>
        public void StartTimer(int millis)
        {
            // Returns early without changing the interval, so a second call cannot shorten or
            // extend a running timeout.
            if (_timer != null) return;
            _timer = new Timer(millis);
            // Elapsed is raised on a thread-pool thread, not on the thread being timed, which is
            // why KillJob works through the saved thread reference.
            _timer.Elapsed += OnTimedEvent;
            _timer.Enabled = true;
            _timer.Start();
        }


        /// <summary>
        /// Stops the timeout timer
        /// </summary>
        public void StopTimer()
        {
            if (_timer == null) return;
            _timer.Stop();
            _timer.Close();
            // Clearing the field lets the next StartTimer create a new timer instead of returning
            // early.
            _timer = null;
        }

        /// <summary>
        /// Ends processing upon next data request or continues processing
        /// </summary>
        public void KillJob()
        {
            // Returns at once unless TestConnection is running.
            if (!_isRunning) return;
            StopTimer();
            if (_jobThread != null)
            {
                // Raises ThreadAbortException on the TestConnection thread, whose finally block
                // then stops the timer and clears _isRunning.
                _jobThread.Abort();
                _jobThread = null;
            }

            _isRunning = false;
        }
        #endregion
        #region private methods

        /// <summary>
        /// Called upon _timer trigger which will call killjob
        /// </summary>
        /// <param name="source">Object</param>
        /// <param name="e">ElapsedArgs</param>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Runs on the timer's thread and reports the configured seconds, not the time actually
            // measured.
            Log.Write($"Timeout was triggered after: {_infoTimeoutValue} seconds.", SapLog.Category.Info);
            KillJob();
        }

        #endregion
    }

}
