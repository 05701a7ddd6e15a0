/*
 * Registers one destination configuration with the SAP .NET connector, fills in its parameters
 * from a semicolon-separated key=value string, and checks the result with a ping. The expected
 * order is SetUp to register, AddOrEditServer to set the parameters, then TestConnection, which
 * pings and, if TransportCheckEnabled is set, hands off to the subclass's
 * TransportsHaveCorrectVersion. The destination is static, so every instance and subclass edits
 * and tears down the same one. RFC failures are logged with their ABAP details and rethrown
 * wrapped in a plain Exception, with the original kept as the inner exception.
 */
using log4net;
using SAP.Middleware.Connector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Garvovex.Connectors.SAP
{
    public abstract class SapBaseConnection
    {
        /// <summary>
        /// Static, so SetUp, AddOrEditServer and TearDown called on any instance all act on this
        /// one object.
        /// </summary>
        internal static SapDestination Destination = new SapDestination();
        public log4net.ILog Log { get; set; }

        /// <summary>
        /// When false, TestConnection returns true after a successful ping and never calls
        /// TransportsHaveCorrectVersion.
        /// </summary>
        public bool TransportCheckEnabled = true;

        protected SapBaseConnection(log4net.ILog log = null)
        {
            // Falls back to a logger named "Log" when the caller passes none.
            Log = log ?? LogManager.GetLogger("Log");
        }

        public void SetUp()
        {
            try
            {
                // Registration only happens while no configuration is registered, so calling SetUp
                // again does not register a second time.
                if (!RfcDestinationManager.IsDestinationConfigurationRegistered())
                {
                    Log.Info("Setup Connection");
                    RfcDestinationManager.RegisterDestinationConfiguration(Destination);
                }
            }
            catch (RfcBaseException e)
            {
                var details = SapUtils.ExtractAbapExceptionDetails(e);
                Log.ErrorFormat("Error in SapBaseConnection.SetUp(): {0}", details);
                throw new Exception(details, e);
            }
        }

        public void TearDown()
        {
            Log.Info("Teardown Connection");
            try
            {
                // Unregisters the shared static configuration, so this affects every instance, not
                // only this one.
                RfcDestinationManager.UnregisterDestinationConfiguration(Destination);
            }
            catch (RfcBaseException e)
            {
                var details = SapUtils.ExtractAbapExceptionDetails(e);
                Log.ErrorFormat("Error in SapBaseConnection.TearDown(): {0}", details);
                throw new Exception(details, e);
            }
        }

        public RfcDestination GetDestination()
        {
            return Destination.GetDestination();
        }

        /// <summary>
        /// Static, so the connection string is logged once per process, by the first call that gets
        /// past the parameter loop; later calls don't build the log text at all.
        /// </summary>
        static bool _hasLoggedConnStr = false;

        public void AddOrEditServer(string connectionString)
        {
            var rfcParams = new RfcConfigParameters();
            // A null string throws NullReferenceException here and an empty one throws a plain
            // Exception; both happen outside the try, so neither is wrapped below.
            if (connectionString.Length == 0)
            {
                throw new Exception("Connection string cannot be empty");
            }
            try
            {
                // Each ';'-separated part is split on '='; a part with no value, as "KEY=", throws
                // on strings[1], and a repeated key throws in ToDictionary. Keys are upper-cased
                // invariantly so the switch matches whatever case the caller wrote. A value that
                // itself holds '=' is kept whole.
                var keyValuePair = connectionString.Split(';')
                                                    .Select(keyValue => keyValue.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries))
                                                    .Where(strings => strings.Length != 0)
                                                    .ToDictionary(strings => strings[0].ToUpper(CultureInfo.InvariantCulture), strings => strings[1]);

                // The environment variable wins over any SNC_LIB in the string; when it is unset,
                // a SNC_LIB from the string is dropped rather than passed through. Setting it
                // replaces any SNC_LIB the string already had.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GARVOVEX_SNC_LIB")))
                    keyValuePair["SNC_LIB"] = Environment.GetEnvironmentVariable("GARVOVEX_SNC_LIB"); // Allow snc lib to be configured in DSN
                else
                    keyValuePair.Remove("SNC_LIB"); // re-create connection remove snc lib

                string connStrLog = "Connection string: ";
                foreach (var pair in keyValuePair)
                {
                    // User ID, password and server type values are kept out of the logged text.
                    if (!_hasLoggedConnStr && ! new[]{ "PASSWORD", "USERID", "SERVERTYPE" }.Contains(pair.Key))
                    {
                        // Log connection string
                        connStrLog += $"{pair.Key}=[{pair.Value}] ";
                    }

                    switch (pair.Key)
                    {
                        case "USERID":
                            rfcParams[RfcConfigParameters.User] = pair.Value;
                            break;
                        case "PASSWORD":
                            rfcParams[RfcConfigParameters.Password] = pair.Value;
                            break;
                        case "TIMEOUT":
                            // The continue moves on to the next pair, so TIMEOUT is accepted but
                            // never passed to the connector.
                            continue;
                        case "MSHOST":
                            rfcParams[RfcConfigParameters.MessageServerHost] = pair.Value;
                            // Clears an app-server host that an ASHOST key set earlier in this
                            // loop, so a message-server host is not mixed with a direct host; an
                            // ASHOST reached after MSHOST is set again by the default branch.
                            if (rfcParams.ContainsKey(RfcConfigParameters.AppServerHost))
                            {
                                rfcParams.Remove(RfcConfigParameters.AppServerHost);
                            }
                            break;
                        case "SNC_PARTNERNAME":
                            // Turns "%2" back into "=", so "p:CN%2Host" becomes "p:CN=Host".
                            rfcParams["SNC_PARTNERNAME"] = pair.Value.Replace("%2", "=");
                            break;
                        case "SOCKETBUFFERSIZE":
                            // Changes a connector-wide setting rather than a destination
                            // parameter; a non-numeric or negative value throws, and the catch
                            // below wraps that exception.
                            GeneralConfiguration.SocketBufferSize = UInt32.Parse(pair.Value);
                            break;
                        default:
                            // Every other key is passed through under its upper-cased name, with
                            // the value converted by BooleanStringToBitString.
                            rfcParams[pair.Key] = SapUtils.BooleanStringToBitString(pair.Value);
                            break;
                    }
                }

                if (!_hasLoggedConnStr)
                {
                    Log.Info(connStrLog);
                    _hasLoggedConnStr = true;
                }

                GeneralConfiguration.AnyDateTimeValueAllowed = true; // Don't validate date/time from SAP
                    
                // Pushes the collected parameters into the shared destination that SetUp
                // registered.
                Destination.AddOrEditDestination(rfcParams);
                var logdir = SapUtils.GetLogDirectorty(Log);
                // The trace directory changes only when a log directory is found; otherwise it
                // keeps its previous value.
                if (!string.IsNullOrEmpty(logdir))
                    RfcTrace.TraceDirectory = logdir;

                Log.Debug($"SqlSapService.OpenConnection() - Using SocketBufferSize:{GeneralConfiguration.SocketBufferSize}");
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error in SapBaseConnection.AddOrEditServer: {0}", e.Message);
                // The message is prefixed with the original type name, e.g. "FormatException:..."
                // for a bad buffer size.
                throw new Exception(e.GetType().Name + ":" + e.Message, e);
            }
        }


        public bool TestConnection()
        {

            try
            {
                // Works only after AddOrEditServer has filled in the destination's parameters.
                Destination.GetDestination().Ping();
                Log.Info($"Connection to SAP verified, using sapnco version:{SAPConnectorInfo.Version} with SocketBufferSize:{GeneralConfiguration.SocketBufferSize}");
                return TransportCheckEnabled ? TransportsHaveCorrectVersion() : true;
            }
            catch (RfcBaseException e)
            {
                var details = SapUtils.ExtractAbapExceptionDetails(e);
                Log.ErrorFormat("Error in SapConnection.TestConnection(): {0}", details);
                throw new Exception(details, e);
            }
        }

        /// <summary>
        /// Called only from TestConnection, after a successful ping and only while
        /// TransportCheckEnabled is true.
        /// </summary>
        public abstract bool TransportsHaveCorrectVersion();
    }
}
