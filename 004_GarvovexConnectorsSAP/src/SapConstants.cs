/*
 * Holds the connector's SAP constants and the lookups built on them: minimum releases per feature,
 * tables of known ERP and BW transports keyed by transport id with a (basis, release) pair, and
 * advanced connection property names with their defaults. It also has helpers that read property
 * flags. The static constructor fills both transport tables before any member is used.
 * IsTransportApprovedERP/BW and GetLatestTransportForERP/BW then query those tables through the
 * private TransportExistsFor overloads or through LINQ ordering. Releases are plain integers and
 * the checks compare them numerically, and the static Log field is set from outside.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using log4net;

namespace Garvovex.Connectors.SAP
{
    public static class SapConstants
    {
        
        #region Transport Constants
        /// <summary>
        /// Feature identifiers used as keys in _transportFeatures and SapFeaturesSupported;
        /// IsFeatureAvailable knows only the six listed here.
        /// </summary>
        public static class SapFeatures
        {
            public const string SAP_543 = "SAP-543";
            public const string SAP_721 = "SAP-721";
            public const string SAP_735 = "SAP-735";
            public const string SAP_839 = "SAP-839";
            public const string SAP_365 = "SAP-365";
            public const string SAP_1083 = "SAP-1083";
        }

        public const string TranspStubA = "E6DK9"; //(basis 640) transport prefix e.g. E6DK900781 corresponds to /QTQVC/H46UPD_V2_TRANSFORM. Not used
        public const string TranspStubB = "E66K9"; //(basis 720) transport prefix e.g. E66K900072 corresponds to /QTQVC/H73UPD_V2_TRANSFORM
        /// <summary>
        /// Wrapped in ReadOnlyCollection so callers can read the extra prefixes, but any Add or
        /// Remove through the IList throws NotSupportedException.
        /// </summary>
        public static readonly IList<string> TranspStubBEx = new ReadOnlyCollection<string>(new List<string>{"B7DK9", "B7TK9", "H7TK9"});

        /// <summary>
        /// Release numbers are five-digit integers compared with plain integer operators, so 60302
        /// sorts after 60300 and before 60400; the constant names follow this pattern, e.g.
        /// SAP_Release_6_3_3 is 60303.
        /// </summary>
        private const int SAP_543_LowestRelease = 60102;
        private const int SAP_721_LowestRelease = 60300;

        private const int SAP_Release_6_3_0 = 60300;
        private const int SAP_Release_6_3_3 = 60303;
        private const int SAP_Release_6_4_0 = 60400;
        private const int SAP_Release_6_5_0 = 60500;
        private const int SAP_Release_6_6_0 = 60600;

        /// <summary>
        /// Minimum transport release for each feature; IsFeatureAvailable treats a feature as
        /// present when the transport release is at or above its entry. Keys here are matched
        /// case-sensitively, unlike in SapFeaturesSupported.
        /// </summary>
        private static readonly Dictionary<string, int> _transportFeatures = new Dictionary<string, int>
        {
            {SapFeatures.SAP_543, SAP_543_LowestRelease},
            {SapFeatures.SAP_721, SAP_Release_6_3_0},
            {SapFeatures.SAP_735, SAP_Release_6_3_0},
            {SapFeatures.SAP_839, SAP_Release_6_3_0},
            {SapFeatures.SAP_365, SAP_Release_6_3_0},
            {SapFeatures.SAP_1083, SAP_Release_6_3_3}
        };

        //Assume we will roll all transports up using the following rules:
        // a given transport file will transport ONLY to later sap releases
        // not in a single transport file. So as we roll out transports effort is needed to check 
        //an approved transport is used for a given sap release.

        //Key is the id ( E6DK90070) Item1 is the basis value, Item2 is the release value given in MODVERSION AND VERSION
        //E6DK900703	640	59000	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900745	640	60100	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900758	640	60101	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900781	640	60102	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900786	640	60102	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900799	640	60300	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900804	640	60302	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900853	640	60400	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900873	640	60500	/QTQVC/H46UPD_V2_TRANSFORM
        //E6DK900943	640	60600	/QTQVC/H46UPD_V2_TRANSFORM
                                    
        //E66K900050	720	59000	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900058	720	60100	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900063	720	60101	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900069	720	60102	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900070	720	60102	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900071	720	60300	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900072	720	60302	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900081	720	60400	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900092	720	60500	/QTQVC/H73UPD_V2_TRANSFORM
        //E66K900111	720	60600	/QTQVC/H73UPD_V2_TRANSFORM

        private static readonly Dictionary<string, Tuple<int,int>> TransportNamesERP = new Dictionary<string, Tuple<int,int>>();
        /// <summary>
        /// Both tables map a transport id to Item1 basis and Item2 release. Only the static
        /// constructor fills them, and they are private, so the methods below are their only
        /// readers.
        /// </summary>
        private static readonly Dictionary<string, Tuple<int,int>> TransportNamesBW = new Dictionary<string, Tuple<int,int>>();
        /*
        B7DK900056	700	59000	BW 7.0 	/QTQVC/H70UPD_V2_TRANSFORM
        B7DK900073	700	60101	BW 7.0 	/QTQVC/H70UPD_V2_TRANSFORM
        B7TK900042	700	60102	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        B7TK900045	700	60102	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        B7TK900061	700	60300	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        B7TK900064	700	60302	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        B7TK900086	700	60400	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        B7TK900095	700	60500	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        B7TK900100	700	60600	BW 7.0 	/QTQVC/H70UPD_F_TRANSFORM
        //SP01
        B7DK900106	730	60102	BW 7.30 /QTQVC/H73UPD_V2_TRANSFORM
        B7DK900115	730	60300	BW 7.30 /QTQVC/H73UPD_V2_TRANSFORM
        B7DK900120	730	60302	BW 7.30 /QTQVC/H73UPD_V2_TRANSFORM
        B7DK900147	730	60400	BW 7.30 /QTQVC/H73UPD_V2_TRANSFORM
        B7DK900154	730	60500	BW 7.30 /QTQVC/H73UPD_V2_TRANSFORM
        B7DK900163	730	60600	BW 7.30 /QTQVC/H73UPD_V2_TRANSFORM
        //H7TK9
        H7TK900029	740	60102  BW4HANA	/QTQVC/H73UPD_F_TRANSFORM
        H7TK900032	740	60102  BW4HANA	/QTQVC/H73UPD_F_TRANSFORM
        H7TK900039	740	60300  BW4HANA	/QTQVC/H73UPD_F_TRANSFORM
        H7TK900047	740	60302  BW4HANA	/QTQVC/H73UPD_F_TRANSFORM
        H7TK900082	740	60400  BW4HANA	/QTQVC/H73UPD_F_TRANSFORM	//note 2531379
        H7TK900091	740	60500  BW4HANA	/QTQVC/H73UPD_F_TRANSFORM	//note 2660510
        H7TK900130    740 60600  BW4HANA   /QTQVC/H73UPD_F_TRANSFORM //2988217
        */
        static SapConstants()
        {
            // Dictionary.Add throws on a repeated id. Inside a static constructor that would make
            // every use of SapConstants fail with TypeInitializationException, so each id added
            // here must be unique within its table.
            TransportNamesBW.Add("B7DK900056", new Tuple<int, int>(700, 59000));
            TransportNamesBW.Add("B7DK900073", new Tuple<int, int>(700, 60101));
            TransportNamesBW.Add("B7TK900042", new Tuple<int, int>(700, SAP_543_LowestRelease));
            TransportNamesBW.Add("B7TK900045", new Tuple<int, int>(700, SAP_543_LowestRelease));
            TransportNamesBW.Add("B7TK900061", new Tuple<int, int>(700, SAP_Release_6_3_0));
            TransportNamesBW.Add("B7TK900064", new Tuple<int, int>(700, 60302));
            TransportNamesBW.Add("B7TK900086", new Tuple<int, int>(700, SAP_Release_6_4_0));
            TransportNamesBW.Add("B7TK900095", new Tuple<int, int>(700, SAP_Release_6_5_0));
            TransportNamesBW.Add("B7TK900100", new Tuple<int, int>(700, SAP_Release_6_6_0));
            TransportNamesBW.Add("B7DK900106", new Tuple<int, int>(730, SAP_543_LowestRelease));
            TransportNamesBW.Add("B7DK900115", new Tuple<int, int>(730, SAP_Release_6_3_0));
            TransportNamesBW.Add("B7DK900120", new Tuple<int, int>(730, 60302));
            TransportNamesBW.Add("B7DK900147", new Tuple<int, int>(730, SAP_Release_6_4_0));
            TransportNamesBW.Add("B7DK900154", new Tuple<int, int>(730, SAP_Release_6_5_0));
            TransportNamesBW.Add("B7DK900163", new Tuple<int, int>(730, SAP_Release_6_6_0));
            TransportNamesBW.Add("H7TK900029", new Tuple<int, int>(740, SAP_543_LowestRelease));
            TransportNamesBW.Add("H7TK900032", new Tuple<int, int>(740, SAP_543_LowestRelease));
            TransportNamesBW.Add("H7TK900039", new Tuple<int, int>(740, SAP_Release_6_3_0));
            TransportNamesBW.Add("H7TK900047", new Tuple<int, int>(740, 60302));
            TransportNamesBW.Add("H7TK900082", new Tuple<int, int>(740, SAP_Release_6_4_0));
            TransportNamesBW.Add("H7TK900091", new Tuple<int, int>(740, SAP_Release_6_5_0));
            TransportNamesBW.Add("H7TK900130", new Tuple<int, int>(740, SAP_Release_6_6_0));
            TransportNamesERP.Add("E6DK900703", new Tuple<int, int>(640, 59000));
            TransportNamesERP.Add("E6DK900745", new Tuple<int, int>(640, 60100));
            TransportNamesERP.Add("E6DK900758", new Tuple<int, int>(640, 60101));
            TransportNamesERP.Add("E6DK900781", new Tuple<int, int>(640, SAP_543_LowestRelease));
            TransportNamesERP.Add("E6DK900786", new Tuple<int, int>(640, SAP_543_LowestRelease));
            TransportNamesERP.Add("E6DK900799", new Tuple<int, int>(640, SAP_Release_6_3_0));
            TransportNamesERP.Add("E6DK900804", new Tuple<int, int>(640, 60302));
            TransportNamesERP.Add("E6DK900853", new Tuple<int, int>(640, SAP_Release_6_4_0));
            TransportNamesERP.Add("E6DK900873", new Tuple<int, int>(640, SAP_Release_6_5_0));
            TransportNamesERP.Add("E6DK900943", new Tuple<int, int>(640, SAP_Release_6_6_0));
            TransportNamesERP.Add("E66K900050", new Tuple<int, int>(720, 59000));
            TransportNamesERP.Add("E66K900058", new Tuple<int, int>(720, 60100));
            TransportNamesERP.Add("E66K900063", new Tuple<int, int>(720, 60101));
            TransportNamesERP.Add("E66K900069", new Tuple<int, int>(720, SAP_543_LowestRelease));
            TransportNamesERP.Add("E66K900070", new Tuple<int, int>(720, SAP_543_LowestRelease));
            TransportNamesERP.Add("E66K900071", new Tuple<int, int>(720, SAP_Release_6_3_0));
            TransportNamesERP.Add("E66K900072", new Tuple<int, int>(720, 60302));
            TransportNamesERP.Add("E66K900081", new Tuple<int, int>(720, SAP_Release_6_4_0));
            TransportNamesERP.Add("E66K900092", new Tuple<int, int>(720, SAP_Release_6_5_0));
            TransportNamesERP.Add("E66K900111", new Tuple<int, int>(720, SAP_Release_6_6_0));
        }

        /// <summary>
        /// Returns false for a blank feature, a release of zero or below, or a feature not in
        /// _transportFeatures. Example: SAP-1083 needs 60303, so a transport release of 60302 gives
        /// false and 60400 gives true.
        /// </summary>
        public static bool IsFeatureAvailable(string sapFeature, int transportRelease)
        {
            var isAvailable = false;

            if (transportRelease <= 0 || string.IsNullOrEmpty(sapFeature))
            {
               isAvailable = false;
            }
            else if (_transportFeatures.ContainsKey(sapFeature))
            {
                //if transport is greater than or equal to the feature then we have it available
                if (transportRelease >= _transportFeatures[sapFeature])
                    isAvailable = true;
            }
            else
            {
               isAvailable = false;
            }

            // Every outcome is logged, so Log must be assigned before this method is called, since
            // this call has no null check.
            Log.InfoFormat("SapConstants.IsFeatureAvailable() - Feature:{0} for transportRelease:{1} isAvailable:{2}", sapFeature, transportRelease, isAvailable);


            return isAvailable;
        }

        /// <summary>
        /// A basis of 0 means any basis. Returns true when at least one entry has a release at or
        /// above neededVersion; e.g. for ERP with neededVersion 60400 and basis 720, E66K900081
        /// matches.
        /// </summary>
        private static bool TransportExistsFor(Dictionary<string, Tuple<int, int>> transportCollection,
            int neededVersion, int basis = 0)
        {
            if (transportCollection == null) return false;

            if (basis == 0)
                return transportCollection.Any(pair => pair.Value.Item2 >= neededVersion);
            return transportCollection.Any(pair => pair.Value.Item1 == basis && pair.Value.Item2 >= neededVersion);
        }

        /// <summary>
        /// Requires the exact transport id as key, and a basis of 0 again skips the basis test.
        /// Example: E6DK900804 (640, 60302) with neededVersion 60300 passes for basis 640 or 0 but
        /// fails for basis 720.
        /// </summary>
        private static bool TransportExistsFor(Dictionary<string, Tuple<int, int>> transportCollection, int basis,
            string transport, int neededVersion)
        {
            if (transportCollection == null || string.IsNullOrEmpty(transport))
                return false;

            if (basis == 0)
                return transportCollection.Any(pair => pair.Key == transport && pair.Value.Item2 >= neededVersion);

            return transportCollection.Any(pair =>
                pair.Key == transport && pair.Value.Item1 == basis && pair.Value.Item2 >= neededVersion);
        }


        #region ERP Transport
        /// <summary>
        /// A neededVersion of 0 is read as 60101. At or above 60102, the answer is whether any ERP
        /// entry of any basis reaches that release, so with the current table any value up to 60600
        /// is approved and anything higher is not. Below 60102, the named transport itself must be
        /// in the table for the bucketed basis, or else for the other basis.
        /// </summary>
        public static bool IsTransportApprovedERP(string installedTransport, int basis, int neededVersion)
        {
            var scenarioVersion = neededVersion == 0 ? 60101 : neededVersion;

            if (scenarioVersion >= SAP_543_LowestRelease)
            {
                return TransportExistsFor(TransportNamesERP, scenarioVersion);
            }
            else
            {
                //limited set of transports for SAP R3 pre 543
                //The basis of the system
                //720 39 H73UPD_
                //640 39 H46UPD_ 
                basis = basis >= 720 ? 720 : 640;

                // Basis was bucketed just above to 720 for anything 720 or higher and to 640
                // otherwise, the only two bases in the ERP table.
                if (basis == 720)
                {
                    // Example: basis 730, installed E6DK900758 (640, 60101), neededVersion 0.
                    // Basis becomes 720, this lookup fails on the basis test, and the 640 fallback
                    // matches because 60101 >= 60101, so the result is true with a warning.
                    var exists = TransportExistsFor(TransportNamesERP, basis, installedTransport, scenarioVersion);
                    if (!exists)
                    {
                        //older transport perhaps but still valid if in 640 
                        exists = TransportExistsFor(TransportNamesERP, 640, installedTransport, scenarioVersion);
                        if(exists)
                            Log?.WarnFormat("This transport is for an older SAP basis version, you should consider using an appropriate transport for your SAP basis version.");
                    }
                    
                    return exists;
                }
                else
                {
                    // Mirror of the 720 branch: a 640 system also accepts a 720 transport, logging
                    // that it targets a newer basis.
                    var exists = TransportExistsFor(TransportNamesERP, basis, installedTransport, scenarioVersion);
                    if(!exists)
                    {
                        exists = TransportExistsFor(TransportNamesERP, 720, installedTransport, scenarioVersion);
                        if (exists)
                            Log?.WarnFormat("This transport is for a newer SAP basis version, you should consider using an appropriate transport for your SAP basis version.");
                    }
                    
                    return exists;
                }
            }
        }

        /// <summary>
        /// Returns the id with the highest release for the bucketed basis, with equal releases
        /// ordered by id. Example: basis 700 buckets to 640 and yields E6DK900943 (60600), and
        /// basis 750 buckets to 720 and yields E66K900111.
        /// </summary>
        public static string GetLatestTransportForERP(string installedTransport, int basis)
        {
            //limited set of transports for SAP R3 pre 543
            //The basis of the system
            //720 39 H73UPD_
            //640 39 H46UPD_ 
            basis = basis >= 720 ? 720 : 640;
            
            // LastOrDefault on an empty sequence gives the default KeyValuePair, whose Key is
            // null; both buckets do have entries in the table filled by the static constructor.
            return  TransportNamesERP
                .Where(t => t.Value.Item1 == basis)
                .OrderBy(t => t.Value.Item2)
                .ThenBy(t => t.Key)
                .LastOrDefault().Key;
        }

        #endregion

        #region BW Transport

        /// <summary>
        /// Same defaulting of 0 to 60101 as the ERP check, but below 60102 there is no
        /// per-transport fallback and the result is always false. From 60102 up, it asks whether
        /// any BW entry of any basis reaches that release.
        /// </summary>
        public static bool IsTransportApprovedBW(string installedTransport, int basis, int neededVersion)
        {
            var scenarioVersion = neededVersion == 0 ? 60101 : neededVersion;
            if (scenarioVersion >= SAP_543_LowestRelease)
            {
                return TransportExistsFor(TransportNamesBW, scenarioVersion);
            }
            else
            {
                return false; 
            }
        }

        /// <summary>
        /// Buckets basis into 700 (below 730), 730 (730 to 739) or 740 (740 and above), then picks
        /// the entry with the highest release. Example: basis 750 gives 740 and returns H7TK900130
        /// (60600); basis 700 returns B7TK900100.
        /// </summary>
        public static string GetLatestTransportForBW(string installedTransport, int basis)
        {
            //The basis of the system
            //700 70 B7TK9
            //730 SP01 B7DK9
            //740 BW4HANA H7TK9
            if (basis < 730) basis = 700;
            else if (basis < 740) basis = 730;
            else basis = 740;
            
            // ThenBy on the id settles equal releases, such as H7TK900029 and H7TK900032 at 60102,
            // so the pick does not depend on dictionary order.
            return  TransportNamesBW
                .Where(t => t.Value.Item1 == basis)
                .OrderBy(t => t.Value.Item2)
                .ThenBy(t => t.Key)
                .LastOrDefault().Key;
        }

        #endregion

        #endregion

        #region Advanced Property Constants

        /// <summary>
        /// Maps the member names of SapAdvancedPropertyNames to their upper-case values, with keys
        /// compared ignoring case. The TimeoutCheckJob key is a literal that differs only in case
        /// from the member TimeOutCheckJob, so a lookup with either spelling still finds it.
        /// </summary>
        public static Dictionary<string, string> SapAdvancedProperties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                {nameof(SapAdvancedPropertyNames.ConvRoutine) , "CONVROUTINE"},
                {nameof(SapAdvancedPropertyNames.CheckSeparator), "CHECK_SEPARATOR"},
                {nameof(SapAdvancedPropertyNames.TargetServer), "TARGETSERVER"},
                {nameof(SapAdvancedPropertyNames.JobClass), "JOBCLASS"},
                {nameof(SapAdvancedPropertyNames.FetchBuffers), "FETCH_BUFFERS"},
                {nameof(SapAdvancedPropertyNames.BufferPercentage), "BUFFER_PERCENTAGE"},
                {nameof(SapAdvancedPropertyNames.TimeOutBatch), "TIMEOUT_BATCH"},
                {nameof(SapAdvancedPropertyNames.TimeOutFetch), "TIMEOUT_FETCH"},
                {nameof(SapAdvancedPropertyNames.TimeOutStartBatch), "TIMEOUT_START_BATCH"},
                {nameof(SapAdvancedPropertyNames.PacketSize), "PACKETSIZE"},
                {nameof(SapAdvancedPropertyNames.Trace), "TRACE"},
                {nameof(SapAdvancedPropertyNames.DataTypeLegacyMode), "DATATYPE_LEGACYMODE"},
                {nameof(SapAdvancedPropertyNames.BatchJobName), "BATCHJOBNAME"},
                {nameof(SapAdvancedPropertyNames.RemoveThousandSeparator), "REM_THOUSAND_SEP"},
                {nameof(SapAdvancedPropertyNames.ReplaceNullvalue), "REPL_NULLVALUE"},
                {nameof(SapAdvancedPropertyNames.Nulldate), "NULL_DATE"},
                {nameof(SapAdvancedPropertyNames.RemoveAllBlanks), "REMOVE_ALL_BLANKS"},
                {"TimeoutCheckJob", "TIMEOUT_CHECK_JOB"},
                {nameof(SapAdvancedPropertyNames.MixedMode), "MIXED_MODE"},
                {nameof(SapAdvancedPropertyNames.NulldateLegacy), "NULL_DATE_LEGACY" },
                {nameof(SapAdvancedPropertyNames.FLTPLegacy), "FLTP_LEGACY" },
                {nameof(SapAdvancedPropertyNames.TIMSLegacy), "TIMS_LEGACY" },
                {nameof(SapAdvancedPropertyNames.MaxRows), "MAXROWS" },
                {nameof(SapAdvancedPropertyNames.DBAggregation), "DB_AGGREGATION" },
                {nameof(SapAdvancedPropertyNames.UseAggregates), "USE_AGGREGATES" },
                {nameof(SapAdvancedPropertyNames.CurrencyConv), "CURRENCY_CONV" }
            };

        /// <summary>
        /// Holds the upper-case values, not the member-name keys of SapAdvancedProperties.
        /// Contains ignores case, as the NameValueCollection whose keys it filters does.
        /// </summary>
        public static HashSet<string> SapAdvancedPropertiesLocalOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase){
            SapAdvancedPropertyNames.TimeOutStartBatch,
            SapAdvancedPropertyNames.TimeOutFetch,
            SapAdvancedPropertyNames.Nulldate,
            SapAdvancedPropertyNames.RemoveAllBlanks,
            SapAdvancedPropertyNames.DataTypeLegacyMode,
            SapAdvancedPropertyNames.TimeOutCheckJob,
            SapAdvancedPropertyNames.MixedMode,
            SapAdvancedPropertyNames.NulldateLegacy,
            SapAdvancedPropertyNames.FLTPLegacy,
            SapAdvancedPropertyNames.TIMSLegacy
        };

        /// <summary>
        /// Upper-case property names. These values are the keys of
        /// SapAdvancedPropertiesDefaultValues, where TARGETSERVER and JOBCLASS have no entry, and
        /// the entries of SapAdvancedPropertiesLocalOnly.
        /// </summary>
        public static class SapAdvancedPropertyNames
        {
            public const string ConvRoutine = "CONVROUTINE";
            public const string CheckSeparator = "CHECK_SEPARATOR";
            public const string TargetServer = "TARGETSERVER";
            public const string JobClass = "JOBCLASS";
            public const string FetchBuffers = "FETCH_BUFFERS";
            public const string BufferPercentage = "BUFFER_PERCENTAGE";
            public const string TimeOutBatch = "TIMEOUT_BATCH";
            public const string PacketSize = "PACKETSIZE";
            public const string BatchJobName = "BATCHJOBNAME";
            public const string RemoveThousandSeparator = "REM_THOUSAND_SEP";
            public const string ReplaceNullvalue = "REPL_NULLVALUE";
            public const string Trace = "TRACE";
            public const string DataTypeLegacyMode = "DATATYPE_LEGACYMODE";
            public const string TimeOutCheckJob = "TIMEOUT_CHECK_JOB";
            public const string MixedMode = "MIXED_MODE";
            public const string NulldateLegacy = "NULL_DATE_LEGACY";
            public const string FLTPLegacy = "FLTP_LEGACY";
            public const string TIMSLegacy = "TIMS_LEGACY";
            public const string Nulldate = "NULL_DATE";
            public const string RemoveAllBlanks = "REMOVE_ALL_BLANKS";
            public const string TimeOutFetch = "TIMEOUT_FETCH";
            public const string TimeOutStartBatch = "TIMEOUT_START_BATCH";
            public const string MaxRows = "MAXROWS";
            public const string DBAggregation = "DB_AGGREGATION";
            public const string UseAggregates = "USE_AGGREGATES";
            public const string CurrencyConv = "CURRENCY_CONV";
        }

        /// <summary>
        /// Default string values keyed by the upper-case property name and compared
        /// case-sensitively; IsConnectionStringPropertyEnabled falls back to this table when a
        /// property is absent. Flag entries use 0 and 1, and the rest hold numbers or a job name.
        /// </summary>
        public static Dictionary<string, string> SapAdvancedPropertiesDefaultValues = new Dictionary<string, string>
        {
            { "TIMEOUT_START_BATCH", "2400" },
            { "TIMEOUT_FETCH", "1200" },
            { "NULL_DATE", "1" },
            { "REMOVE_ALL_BLANKS", "0" },
            { "DATATYPE_LEGACYMODE", "0" },
            { "TIMEOUT_CHECK_JOB", "60" },
            { "MIXED_MODE", "0" },
            { "NULL_DATE_LEGACY", "0" },
            { "CHECK_SEPARATOR", "0" },
            { "TIMEOUT_BATCH", "600" },
            { "TRACE", "0" },
            { "CONVROUTINE", "0" },
            { "BUFFER_PERCENTAGE", "10" },
            { "REPL_NULLVALUE", "1" },
            { "BATCHJOBNAME", "/QTQVC/READ_DATA" },
            { "PACKETSIZE", "20000" },
            { "FETCH_BUFFERS", "99999999" },
            { "FLTP_LEGACY", "0" },
            { "TIMS_LEGACY", "0" },
            { "MAXROWS", "0" },
            { "DB_AGGREGATION", "0" },
            { "USE_AGGREGATES", "1" },
            { "CURRENCY_CONV", "1" }
        };

        #endregion

        /// <summary>
        /// Shared logger set from outside. IsFeatureAvailable calls it directly, while the ERP
        /// check uses ?. and skips its warnings when it is null.
        /// </summary>
        public static ILog Log;

        /// <summary>
        /// Returns null for null, empty or whitespace. Otherwise returns true only for 1 or TRUE in
        /// any case after trimming, and false for anything else, including ON and YES, which
        /// IsConnectionStringPropertyEnabled accepts.
        /// </summary>
        public static bool? PropertyIsEnabled(this string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return null;
            val = val.Trim().ToUpper(); 
            if (val == "1" || val == "TRUE")
                return true;
            return false;
        }

        /// <summary>
        /// A value present in the collection decides the answer, even when it is not a recognised
        /// flag; only an absent key falls back to the defaults table. After trimming and
        /// upper-casing, the true values are 1, TRUE, ON and YES, and anything else is false.
        /// </summary>
        public static bool IsConnectionStringPropertyEnabled(this NameValueCollection parameterCollection, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return false;
            var val = parameterCollection[propertyName];
            if (val != null)
            {
                val = val.Trim().ToUpper();
                return val == "1" || val == "TRUE" || val == "ON" || val == "YES";
            }

            // This lookup is case-sensitive, so propertyName must match an upper-case key;
            // TryGetValue leaves val null on a miss. Example: with USE_AGGREGATES missing from the
            // collection, its default 1 gives true, while a missing MAXROWS defaults to 0 and
            // gives false.
            SapAdvancedPropertiesDefaultValues.TryGetValue(propertyName, out val);
            if (val != null)
            {
                val = val.Trim().ToUpper();
                return val == "1" || val == "TRUE" || val == "ON" || val == "YES";
            }

            return false;
        }

        /// <summary>
        /// Keys are compared ignoring case. Every listed feature starts as false, and nothing in
        /// this class changes them.
        /// </summary>
        public static Dictionary<string, bool> SapFeaturesSupported = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase)
        {
            {SapFeatures.SAP_543, false},
            {SapFeatures.SAP_721, false},
            {SapFeatures.SAP_735, false},
            {SapFeatures.SAP_839, false},
            {SapFeatures.SAP_365, false},
            {SapFeatures.SAP_1083, false}
        };
    }
}
