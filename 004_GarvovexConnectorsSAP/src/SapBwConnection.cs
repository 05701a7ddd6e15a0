/*
 * Checks the SAP transport installed on a BW system by invoking a remote function that reports its
 * number, date, time, SAP basis and release. The release number turns on feature flags in the
 * shared SapConstants.SapFeaturesSupported before the stub check decides whether approval matters.
 * A transport whose first five characters are not in TranspStubBEx passes straight away; otherwise
 * a non-recommended transport only logs a warning and an unapproved one throws. Any exception,
 * including that one, is logged and rethrown wrapped with a "Mismatch Error" prefix.
 */
using log4net;
using SAP.Middleware.Connector;
using System;
using System.Linq;

namespace Garvovex.Connectors.SAP
{
    public class SapBwConnection : SapBaseConnection
    {
        public SapBwConnection(log4net.ILog log = null) : base(log)
        {
        }

        public override bool TransportsHaveCorrectVersion()
        {
            try
            {
                RfcDestination dest = Destination.GetDestination();
                // The function is looked up through the destination's repository, so SetUp and
                // AddOrEditServer must have run first.
                IRfcFunction transportFunc = dest.Repository.CreateFunction("/QTQVC/CHECK_RELEASE_BW");

                Log.Info("SapBwConnection.TransportsHaveCorrectVersion() - About to invoke '/QTQVC/CHECK_RELEASE_BW'");
                transportFunc.Invoke(dest);

                var transportCurrent = transportFunc.GetString("TRANSPORT_CURRENT");
                var transportDate    = transportFunc.GetString("TRANSPORT_DATE");
                var transportTime    = transportFunc.GetString("TRANSPORT_TIME");
                var sapBasis         = transportFunc.GetInt("SAP_BASIS");
                var transRelease     = 0; // Check if connected SAP system supports dynamic features (0=old transport, >0 new transport)

                // Older transports lack TRANSPORT_RELEASE; reading it throws
                // RfcInvalidParameterException, which leaves transRelease at 0 instead of failing
                // the check.
                try
                {
                    transRelease = transportFunc.GetInt("TRANSPORT_RELEASE");
                }
                catch (RfcInvalidParameterException)
                {
                    Log.WarnFormat("Output parameter 'TRANSPORT_RELEASE' is not available, this indicates that an older transport is in use. Some features will be disabled and performance might not be optimal. Consider upgrading SAP transports!");
                }

                Log.InfoFormat("SAP Transport information: version: {0}; date: {1}; time: {2}; release: {3} SAP basis: {4};",
                    transportCurrent, transportDate, transportTime, transRelease, sapBasis);

                // Returns false instead of throwing, so TestConnection reports failure without an
                // exception.
                if (transportCurrent.Length == 0)
                {
                    Log.Error("Missing transport number. Cannot verify version.");
                    return false;
                }

                // Only the first connection's logger is handed to SapConstants; later ones leave
                // it unchanged.
                if (SapConstants.Log == null)
                    SapConstants.Log = Log;

                bool isTransportApproved  = SapConstants.IsTransportApprovedBW(transportCurrent, sapBasis, transRelease);
                string recTransport       = SapConstants.GetLatestTransportForBW(transportCurrent, sapBasis);

                // Dynamic feature configuration
                if (SapConstants.IsFeatureAvailable("SAP-735", transRelease))
                    SapConstants.SapFeaturesSupported["SAP-735"] = true;

                // These checks only ever set flags to true, so a flag set by an earlier connection
                // in the process stays set even when this system's transRelease is lower.
                if (SapConstants.IsFeatureAvailable("SAP-839", transRelease))
                    SapConstants.SapFeaturesSupported["SAP-839"] = true;

                if (SapConstants.IsFeatureAvailable("SAP-365", transRelease))
                    SapConstants.SapFeaturesSupported["SAP-365"] = true;

                if (SapConstants.IsFeatureAvailable("SAP-1083", transRelease))
                    SapConstants.SapFeaturesSupported["SAP-1083"] = true;

                // Connection covers BW Views as well
                // Load info from BEx datasource
                string transportRelease = transportCurrent.Substring(0, 5);
                // A transport number shorter than five characters makes the Substring above throw
                // ArgumentOutOfRangeException, which the catch below wraps as a mismatch error.
                if (! SapConstants.TranspStubBEx.Contains(transportRelease, StringComparer.InvariantCultureIgnoreCase))
                {
                    Log.InfoFormat($@"SAP transport used is: '{transportCurrent}'. This is not the original Garvovex SAP Connector transport. "
                        + $@"The current transport for this release is '{recTransport}'.");
                    // Returns before the approval check, so a non-stub transport passes even when
                    // isTransportApproved is false.
                    return true; // skip transport check
                }

                // A transport that differs from the recommended one only logs a warning; approval
                // alone decides failure.
                if (transportCurrent != recTransport)
                {
                    Log.WarnFormat($@"This transport: '{transportCurrent}' is not the recommended one for the "
                        + @"SAP basis version and connector client version being used, you should "
                        + $@"consider using an appropriate transport for your SAP basis version "
                        + $@"and connector client version: '{recTransport}'.");
                }

                if (!isTransportApproved)
                {
                    string errMessage = "Mismatch between SAP transport and connector versions. Please import the correct SAP transport. "
                        + $@"Transport: '{transportCurrent}' installed on date {transportDate} was found on system with SAP basis {sapBasis}. "
                        + $@"This connector requires SAP transport '{recTransport}'.";
                    Log.Error(errMessage);
                    // Thrown inside the try, so the catch below logs it again and wraps it as
                    // "Mismatch Error in SapBwConnection.TransportsHaveCorrectVersion(): Mismatch
                    // between...".
                    throw new Exception(errMessage);
                }

                Log.Info("Transport check completed successfully.");
                return true;
            }
            catch (Exception e)
            {
                string details = e.Message;
                // RFC errors report their ABAP details; any other exception uses its plain
                // message.
                if (e is RfcBaseException)
                    details = SapUtils.ExtractAbapExceptionDetails(e as RfcBaseException);

                Log.ErrorFormat("Mismatch Error in {0}.{1}(): {2}", nameof(SapBwConnection), nameof(TransportsHaveCorrectVersion), details);
                throw new Exception($@"Mismatch Error in {nameof(SapBwConnection)}.{nameof(TransportsHaveCorrectVersion)}(): {details}", e);
            }
        }
    }
}
