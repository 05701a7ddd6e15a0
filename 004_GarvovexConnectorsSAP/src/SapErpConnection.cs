/*
 * Checks over an RFC call that the transport installed on the SAP system is one this connector
 * accepts, and records which optional features its release enables. TransportsHaveCorrectVersion
 * invokes the remote check function and reads its export parameters. It passes them to
 * SapConstants, which decides approval, names the recommended transport and holds the shared
 * SapFeaturesSupported map. Transports whose number lacks both fixed prefixes are accepted with an
 * info message; others must pass approval or an exception is thrown. Every failure, RFC errors
 * included, is logged and rethrown wrapped in one Exception whose message starts with "Mismatch
 * Error".
 */
using System;
using log4net;
using SAP.Middleware.Connector;

namespace Garvovex.Connectors.SAP
{
    public class SapErpConnection : SapBaseConnection
    {
        public SapErpConnection(ILog log = null)
            : base(log)
        {
        }

        /// <summary>
        /// Returns true or throws; no path returns false, so callers learn of a rejected transport
        /// only through the exception.
        /// </summary>
        public override bool TransportsHaveCorrectVersion()
        {
            try
            {
                var destination = Destination.GetDestination();
                var checkTransport = destination.Repository.CreateFunction("/QTQVC/CHECK_RELEASE");
                Log.Info("SapErpConnection.TransportsHaveCorrectVersion() - About to invoke '/QTQVC/CHECK_RELEASE'");
                checkTransport.Invoke(destination);

                var _transportCurrent = checkTransport.GetString("TRANSPORT_CURRENT");
                var _transportDate = checkTransport.GetString("TRANSPORT_DATE");
                var _transportTime = checkTransport.GetString("TRANSPORT_TIME");
                int _sapBasis = checkTransport.GetInt("SAP_BASIS");
                // Stays 0 when the remote function has no TRANSPORT_RELEASE parameter, and that 0
                // is then passed to the approval and feature checks below.
                var _transportRelease = 0;
                try
                {
                    _transportRelease = checkTransport.GetInt("TRANSPORT_RELEASE");
                }
                catch (RfcInvalidParameterException)
                {
                    // This just means that the transport didn't know to export that parameter at that time.
                    // Basic functionality isn't affected by this and therfore we allow the usage of the old transport
                    // but we leave a msg in the log to indicate older transport that could / should be upgraded.
                    Log.WarnFormat($"Output parameter 'TRANSPORT_RELEASE' is not available, this indicates that an older transport is in use. Some features will be disabled and performance might not be optimal. Consider upgrading SAP transports!");
                }

                // Log transport information.
                Log.InfoFormat("SAP Transport information: version: {0}; date: {1}; time: {2}; release: {3} SAP basis: {4};", _transportCurrent, _transportDate, _transportTime, _transportRelease, _sapBasis);
                // An empty transport number is rejected here, before the prefix check further down
                // reads its first five characters.
                if (_transportCurrent.Length == 0)
                {
                    Log.Error("Missing transport number. Cannot verify version.");
                    throw new Exception("Missing transport number. Cannot verify version.");
                }

                // SapConstants receives this connection's logger only when it has none yet, so the
                // first connection to reach this line keeps its logger there.
                if (SapConstants.Log == null)
                    SapConstants.Log = Log;
                // Both values are computed before the prefix branch; the recommended transport
                // appears in the messages of either branch, while approval only matters for
                // transports with one of the two prefixes.
                var bIsApproved = SapConstants.IsTransportApprovedERP(_transportCurrent, _sapBasis, _transportRelease);
                var descProperTransportTemp = SapConstants.GetLatestTransportForERP(_transportCurrent, _sapBasis);

                // Check Available features.
                if (SapConstants.IsFeatureAvailable("SAP-543", _transportRelease)) SapConstants.SapFeaturesSupported["SAP-543"] = true;
                // This method only ever sets flags to true, so a flag set by an earlier call is
                // not reset here when a later call sees a lower release.
                if (SapConstants.IsFeatureAvailable("SAP-721", _transportRelease)) SapConstants.SapFeaturesSupported["SAP-721"] = true;

                // A transport number with neither fixed prefix is accepted at once, skipping the
                // recommendation warning and the approval check.
                var firstFive = _transportCurrent.Substring(0, 5);
                if (firstFive != "E6DK9" && firstFive != "E66K9")
                {
                    Log.InfoFormat($"SAP transport used is: '{_transportCurrent}'. This is not the original Garvovex SAP Connector transport. " +
                        $"The current transport for this release is '{descProperTransportTemp}'.");
                    return true;
                }

                // Differing from the recommended transport only draws a warning; whether the
                // method throws is decided by the approval result alone.
                if (_transportCurrent != descProperTransportTemp)
                {
                    Log.WarnFormat($"This transport: '{_transportCurrent}' is not the recommended one for the SAP basis version and connector client version being used, you should consider using an appropriate transport for your SAP basis version and connector client version: '{descProperTransportTemp}'.");
                }

                // Check it the transport is within limits.
                if (!bIsApproved)
                {
                    var txt = "Mismatch between SAP transport and connector versions. Please import the correct SAP transport. " +
                        $"Transport: '{_transportCurrent}' installed on date {_transportDate} was found on system with SAP basis {_sapBasis}. " +
                        $"This connector requires SAP transport '{descProperTransportTemp}'.";
                    Log.Error(txt);
                    throw new Exception(txt);
                }
                Log.Info("Transport check completed successfully.");
                return true;
            }
            catch (Exception e)
            {
                // RFC exceptions are reduced to their ABAP exception details through SapUtils;
                // other exceptions, including the two thrown above, keep their message, so those
                // are logged and rethrown again with the "Mismatch Error" prefix and the original
                // as InnerException.
                var error = e.Message;
                if (e is RfcBaseException) error = SapUtils.ExtractAbapExceptionDetails(e as RfcBaseException);
                Log.ErrorFormat("Mismatch Error in TransportsHaveCorrectVersion: {0}", error);
                throw new Exception($"Mismatch Error in TransportsHaveCorrectVersion: {error}", e);
            }
        }
    }
}
