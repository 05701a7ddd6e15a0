/*
 * Protocol constants shared by the connector: command type codes that DataPacketList parses from
 * each frame header, text and byte delimiters, frame start and stop markers, keyword strings such
 * as DATACOMPLETE and FAILED that DataPacketList matches in messages, buffer sizes and timeouts.
 */
namespace Garvovex.Connectors.Extractor
{
    public static class Const
    {
        public const string CommsVersionStr = "6.6";

        /// <summary>
        /// Codes run from 0 upward in declaration order, so TypeTextMessage is 4, TypeGeneric 6 and
        /// TypeSAPData 8. DataPacketList casts the parsed header number straight to this enum, so
        /// an unlisted number gives an unnamed value rather than an error. The three aliases at the
        /// end share the numbers of the members they name.
        /// </summary>
        public enum CmdType { TypeError = 0, TypeTrfcRequest, TypeIdocRequest, TypeTestConnection, TypeTextMessage, TypeTableData,
            TypeGeneric, TypeRFCInvokeReq, TypeSAPData, TypeInitReconnect, TypeUpdStatusTbl, TypeDisconnect, TypeMax = 100,
            TypeSapRfc = TypeTrfcRequest, TypeSapRfcIdoc = TypeIdocRequest, TypeRdiParameter = TypeRFCInvokeReq };

        /// <summary>
        /// Read timeout of a command's reply, in seconds (10 minutes).
        /// </summary>
        public const int CmdTimeout = 600;

        
        /// <summary>
        /// Text field separator; GetPkgTextMessage splits text messages on it.
        /// </summary>
        public const string Delim = "!#|";

        public const string ExtrTfmethode = "TFMETHODE";
        public const string ExtrSource = "OLTPSOURCE";
        public const string ExtrTxtmd = "TXTMD";
        public const string ExtrDelta = "DELTA";
        public const string ExtrDeltaDescr = "DELTA_DESCR";
        public const string ExtrTable = "EXTRACTORTABLE";

        public const string HierarchyTable = "HIERARCHYTABLE";
        public const string HierarchyTxtmd = "TXTMD";
        public const string HierarchySource = "OLTPSOURCE";

        public const string MetaData = "METADATA";
        public const string HierMetaData = "HIERMETADATA";
        public const string Datacomplete = "DATACOMPLETE";
        public const string Failed = "FAILED";
        public const string disconnect = "DISCONNECT";
        public const string HIERLANGUAGE = "HIERLANGUAGE";
        public const string HIERVERSION = "HIERVERSION";
        public const string HIERTABLE = "HIERTABLE";
        public const string UPDMODE = "UPDMODE";
        public const string INITRNR = "INITRNR";
        public const string IDOC = "IDOC";
        public const string LOGSYS = "LOGSYS";

        public const string TFRMETHOD = "TFRMETHOD";
        public const string EXTRLANGUAGE = "EXTRLANGUAGE";
        public const string HIERARCHY = "HIERARCHY";
        public const string DATETO = "DATETO";
        public const string DATEFROM = "DATEFROM"; 

        public const string EndOfStreamMarker = "DATACOMPLETE!#|6.6.0!#|";
        public const string ENDOFSTRING = "ENDOFSTRING";

        public const int ReceiveBufferSize = 1024 * 1024;
        public const int ReceiveTcpSize = 4 * 1024 * 1024;

        /// <summary>
        /// Ten minutes in milliseconds, the wait the data reader gives BlockingCollection.TryAdd to
        /// find room for each row.
        /// </summary>
        public const int TimeoutTemp = 600000;
        /// <summary>
        /// Winsock error codes for a connection aborted locally and one reset by the peer.
        /// </summary>
        public const int WSAECONNABORTED = 10053;
        public const int WSAECONNRESET = 10054;

        /// <summary>
        /// Only its first byte is searched for when DataPacketList splits a header; its full length
        /// is then skipped past each match.
        /// </summary>
        public static byte[] ByteDelim = new byte[] { 33, 0, 35, 0, 124, 0 };
        /// <summary>
        /// Four-byte frame markers: DataPacketList finds StartPacket, then StopPacket, to bound
        /// each message in the received chunks.
        /// </summary>
        public static byte[] StartPacket = new byte[] { 27, 53, 18, 8 };
        public static byte[] StopPacket = new byte[] { 9, 19, 54, 45 };
    }
}
