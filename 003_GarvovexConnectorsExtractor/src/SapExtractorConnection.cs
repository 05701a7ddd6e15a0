/*
 * Talks to a remote SAP network server over one TCP connection using a framed UTF-16 text
 * protocol. Each request is command text wrapped between the StartPacket and StopPacket bytes,
 * with fields separated by "!#|". SapTestConnection opens the socket and logs in. GetExtractors,
 * GetExtractorFields and GetLanguagesAndExtractors throw unless it has succeeded; each sends one
 * query, collects newline-separated reply packages until a DATACOMPLETE text message arrives, and
 * turns the column-wise tables into TableInfo, FieldInfo or NameValuePair lists. GetMetaData sends
 * an extraction query, stores the field layout and hands the same stream to a SapDataHandler, so
 * GetExtrData and SplitRow depend on it having run. Disconnect sends a disconnect command and
 * always clears the connected flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.Extractor
{
    public class SapExtractorConnection
    {
        /// <summary>
        /// Set to true only after SapTestConnection gets a reply containing SUCCESS. It is cleared
        /// at the start of every SapTestConnection and at the end of every Disconnect. The query
        /// methods check it before using _tcpClient.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Built by GetMetaData from the metadata reply. SplitRow reads field offsets, lengths and
        /// types from it, so SplitRow needs an earlier successful GetMetaData.
        /// </summary>
        private MetaDataHandler _metaDataHandler;
        /// <summary>
        /// Created by GetMetaData around the open network stream; GetExtrData only forwards to it.
        /// </summary>
        private SapDataHandler _dataHandler;
        /// <summary>
        /// Static, so all instances and the static helpers such as ReceiveData share one logger,
        /// and each constructor call replaces it.
        /// </summary>
        private static ILog _log;
        /// <summary>
        /// Opened by SapTestConnection and reused by every later request; commands and replies pass
        /// through its single stream one after another.
        /// </summary>
        private TcpClient _tcpClient;
        public bool IsConnected => _connected;
        /// <summary>
        /// Sent as the third field of the login request built in SapTestConnection.
        /// </summary>
        private const string Version = "COMMS_VER_6.6";

        /// <summary>
        /// Filled by GetLanguagesAndExtractors when type is 1, mapping each language text to its
        /// language code.
        /// </summary>
        private Dictionary<string, string> _langDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Falls back to the logger named "Log" when no logger is passed in.
        /// </summary>
        public SapExtractorConnection(ILog log = null)
        {
            _log = log ?? LogManager.GetLogger("Log");
        }

        public ILog GetLog()
        {
            return _log;
        }

        /// <summary>
        /// Get a list of Extractors from a specified source system and language
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="language"></param>
        /// <param name="logicalSystem"></param>
        /// <param name="getHierarchies"></param>
        /// <returns></returns>
        public IEnumerable<TableInfo> GetExtractors(IConnectionProperties properties, string language, string logicalSystem, bool getHierarchies = false)
        {
            if (!_connected)
                throw new Exception("Not connected");

            var networkStream = _tcpClient.GetStream();

            const string command = "/QTQVC/GET_EXTRACTOR_OBJECTS";
            const string paramDelimiter = "!#|";
            // After the command type and name, the request lists the two import parameters RLOGSYS
            // and LANGU with their values. It then lists two tables, EXTRACTORTABLE with five
            // column names and HIERARCHYTABLE with two, and closes with ENDOFSTRING. The digit
            // before each group matches the number of names that follow it, and every field,
            // including the last, ends with the delimiter.
            string querytext = String.Format("{0}{1}{2}{3}2{4}RLOGSYS{5}{6}",
                                             (int) Const.CmdType.TypeRdiParameter, paramDelimiter, command, paramDelimiter, paramDelimiter, paramDelimiter, logicalSystem) +
                               String.Format("{0}LANGU{1}{2}{3}2{4}EXTRACTORTABLE{5}5",
                                             paramDelimiter, paramDelimiter, language, paramDelimiter, paramDelimiter, paramDelimiter) +
                               String.Format("{0}TFMETHODE{1}OLTPSOURCE{2}TXTMD{3}DELTA{4}DELTA_DESCR",
                                             paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter) +
                               String.Format("{0}HIERARCHYTABLE{1}2{2}OLTPSOURCE{3}TXTMD{4}ENDOFSTRING{5}",
                                             paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter);
                               

            _log.InfoFormat("string to send={0}", querytext);

            var toSend = PrepareStringToSend(querytext);
            
            networkStream.Write(toSend, 0, toSend.Length);

            var packages = new List<string>();
            // TimeoutInit is taken as seconds, since ReceiveData multiplies it by 1000; a value
            // that is not an integer leaves timeoutValue at 0.
            var timeoutProperty = properties.GetConnectionProperty("TimeoutInit");
            var timeoutValue = 0;
            Int32.TryParse(timeoutProperty.Value, out timeoutValue);

            // Each ReceiveData call returns one framed reply whose packages are separated by
            // newlines, and empty lines are dropped. Reading repeats until the last package
            // collected is a DATACOMPLETE text message. HasCompleted throws if that last package
            // is any other text message.
            do
            {
                var repl = ReceiveData(networkStream, timeoutValue);
                int count = repl.Length;
                _log.InfoFormat("Received cnt={0}", count);

                string[] splitPackages = repl.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sp in splitPackages)
                {
                    packages.Add(sp);
                    _log.Debug("Added 1 package");
                }
            }
            while (!HasCompleted(packages[packages.Count - 1]));

            // Each reply package carries one table column. After the split, part 1 is the table
            // name, part 2 the column name and the values start at part 4, one per row. The same
            // index therefore belongs to the same extractor or hierarchy in every column array.
            List<TableInfo> tab = new List<TableInfo>();
            string[] tfrMethod = null;
            string[] oltpSource = null;
            string[] txtMd = null;
            string[] delta = null;
            string[] deltaDescr = null;
            string[] htOltpSource = null;
            string[] htTxtMd = null;

            

            // Only packages with more than four parts are examined. A later package for the same
            // table and column replaces an earlier one, and columns not named here are ignored.
            for (int i = 0; i < packages.Count; i++)
            {
                var parts = packages[i].Split(new[] { paramDelimiter }, StringSplitOptions.None);
                if (parts.Length > 4 && parts[1] == "EXTRACTORTABLE")
                {
                    switch (parts[2])
                    {
                        case "TFMETHODE":
                            tfrMethod = parts;
                            break;
                        case "OLTPSOURCE":
                            oltpSource = parts;
                            break;
                        case "TXTMD":
                            txtMd = parts;
                            break;
                        case "DELTA":
                            delta = parts;
                            break;
                        case "DELTA_DESCR":
                            deltaDescr = parts;
                            break;
                    }
                }
                else if(parts.Length > 4 && parts[1] == "HIERARCHYTABLE")
                {
                    switch (parts[2])
                    {
                        case "OLTPSOURCE":
                            htOltpSource = parts;
                            break;
                        case "TXTMD":
                            htTxtMd = parts;
                            break;
                    }
                }
            }

            // If any of the seven columns is missing, the method returns null instead of an empty
            // list, even when only the kind that getHierarchies did not ask for is incomplete.
            if (tfrMethod == null || oltpSource == null || txtMd == null || delta == null || deltaDescr == null ||
                htOltpSource == null || htTxtMd == null)
            {
                return null;
            }
            // Extractors
            if (!getHierarchies)
            {
            // Rows run from part 4 up to, but not including, the last two parts of the OLTPSOURCE
            // column. The other four columns are read with the same index, so they must be at
            // least that long.
            for (int i = 4; i < oltpSource.Length - 2; i++)
            {
                var method = tfrMethod[i];
                var oltp   = oltpSource[i];
                var hasDelta = delta[i].Length > 0;
                // Any transfer method other than "T" is labelled Idoc. Example: text "Sales",
                // method "T" and delta "D" give "Sales\ntRFC  D"; with an empty delta the result
                // is "Sales\ntRFC".
                string tfrDescr = method == "T" ? "tRFC" : "Idoc";
                string description = String.Format("{0}\n{1}", txtMd[i], tfrDescr);
                if (hasDelta)
                    description = String.Format("{0}\n{1}  {2}", txtMd[i], tfrDescr, delta[i]);
                TableInfo tableInfo = new TableInfo(oltp);

                // Every extractor gets a hidden, disabled Conditions property whose sub-property
                // list starts empty.
                var extendedProperties = new Property("Conditions", "Conditions") { IsEnabled = false, IsVisible = false, SubPropertyList = new List<Property>() };
                tableInfo.PropertiesList.Add(extendedProperties);
                

                tableInfo.Description = description;

                // The script properties and CustomProperties carry the same five values: the first
                // as strings such as "false" and hasDelta.ToString(), the second as typed values.
                // GetExtractorFields reads custom parameters named isExtractorHierarchy,
                // logicalsystem and language.
                Property scriptProperties = new Property("ScriptProperties", "na") { IsEnabled = true, IsVisible = false, SubPropertyList = new List<Property>() };
                scriptProperties.SubPropertyList.Add(new Property("isExtractorHierarchy", "false"));
                scriptProperties.SubPropertyList.Add(new Property("logicalsystem", logicalSystem));
                scriptProperties.SubPropertyList.Add(new Property("language", language));
                scriptProperties.SubPropertyList.Add(new Property("tfrmethod", method));
                scriptProperties.SubPropertyList.Add(new Property("isDelta", hasDelta.ToString()));
                tableInfo.PropertiesList.Add(scriptProperties);

               
                tableInfo.CustomProperties.Add("isExtractorHierarchy", false);
                tableInfo.CustomProperties.Add("logicalsystem", logicalSystem);
                tableInfo.CustomProperties.Add("language", language);
                tableInfo.CustomProperties.Add("tfrmethod", method);
                tableInfo.CustomProperties.Add("isDelta", hasDelta);
                
                
                tab.Add(tableInfo);
            }
            }
            // Hierarchies
            else
            {
                // Hierarchy rows use the same index range over the HIERARCHYTABLE OLTPSOURCE
                // column, paired by index with that table's TXTMD text.
                for (int i = 4; i < htOltpSource.Length - 2; i++)
                {
                    var oltp = htOltpSource[i];
                    var txtMdDesc = htTxtMd[i];
                    TableInfo tableInfo = new TableInfo(oltp) { SingleFieldSelectionMode = true};
                    tableInfo.Description = txtMdDesc;
                    // The transfer method is offered as a select input with tRFC mapped to "T" and
                    // Idoc to "I", and it starts at "T".
                    Property tfrMethodProp = new Property("TFRMETHOD","Transfer method"){InputType = "select"};
                    tfrMethodProp.InputOptions = new OptionsList();
                    tfrMethodProp.InputOptions.Items.Add(new NameValuePair("tRFC","T"));
                    tfrMethodProp.InputOptions.Items.Add(new NameValuePair("Idoc", "I"));
                    tfrMethodProp.Value = "T";

                    // The hierarchy script properties use their own property name and leave the
                    // hierarchy value empty, while the custom properties store the flag as a
                    // boolean.
                    Property scriptProperties = new Property("HierScriptProperties", "na") { IsEnabled = true, IsVisible = false, SubPropertyList = new List<Property>() };
                    scriptProperties.SubPropertyList.Add(new Property("isExtractorHierarchy", "true"));
                    scriptProperties.SubPropertyList.Add(new Property("hierarchyText", txtMdDesc));
                    scriptProperties.SubPropertyList.Add(new Property("logicalsystem", logicalSystem));
                    scriptProperties.SubPropertyList.Add(new Property("language", language));
                    scriptProperties.SubPropertyList.Add(new Property("hierarchy", ""));
                    tableInfo.PropertiesList.Add(scriptProperties);
                    tableInfo.PropertiesList.Add(tfrMethodProp);

                    tableInfo.CustomProperties.Add("isExtractorHierarchy", true);
                    tableInfo.CustomProperties.Add("hierarchyText", txtMdDesc);
                    tableInfo.CustomProperties.Add("logicalsystem", logicalSystem);
                    tableInfo.CustomProperties.Add("language", language);

                    tab.Add(tableInfo);
                }
            }
            return tab;
        }


        /// <summary>
        /// Sends either a GET_ACTIVATED_EXTRACTOR request for an extractor's fields or, when the
        /// custom parameter isExtractorHierarchy is true, a hierarchy catalog request for the named
        /// characteristic. It turns the column-wise reply into FieldInfo entries and throws when
        /// not connected.
        /// </summary>
        internal IEnumerable<FieldInfo> GetExtractorFields(IConnectionProperties connectionProperties, GetFieldMetadataParameters parameters)
        {
            if (!_connected)
                throw new Exception("Not connected");

            var networkStream = _tcpClient.GetStream();
            const string paramDelimiter = "!#|";
            var extractorName = parameters.TableName;
            var isExtractorHierarchy = parameters.CustomParameters.GetBooleanValue("isExtractorHierarchy", false);
            // The as-casts turn a non-string value into null, which String.Format then sends as an
            // empty field.
            var logicalSystem = parameters.CustomParameters["logicalsystem"] as string;
            var language = parameters.CustomParameters["language"] as string;
            // The first table qualifier, when present, is used as the transfer method; otherwise
            // "T" is sent.
            var tfrMethod = (parameters.TableQualifiers.Count > 0) ? parameters.TableQualifiers[0] : "T";


            // The extractor request sends four import parameters, OBJECT, RLOGSYS, TRANSFER_METHOD
            // and LANGU, followed by one table, FIELDS, with the three columns SELECTION,
            // FIELDNAME and DESCRP.
            string querytext = String.Format("{0}{1}{2}{3}4{4}", (int)Const.CmdType.TypeRdiParameter, paramDelimiter, "/QTQVC/GET_ACTIVATED_EXTRACTOR", paramDelimiter, paramDelimiter) +
                               String.Format("OBJECT{0}{1}{2}", paramDelimiter , extractorName, paramDelimiter) +
                               String.Format("RLOGSYS{0}{1}{2}TRANSFER_METHOD{3}{4}{5}", paramDelimiter, logicalSystem, paramDelimiter, paramDelimiter, tfrMethod, paramDelimiter) +
                               String.Format("LANGU{0}{1}{2}1{3}FIELDS{4}3{5}", paramDelimiter, language, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter) +
                               String.Format("SELECTION{0}FIELDNAME{1}DESCRP{2}ENDOFSTRING{3}", paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter);
            // For hierarchies the whole query is replaced: I_CHABASNM carries the extractor name
            // and I_LANGU the language, then table E_T_HIERS asks for HIENM, HCLASS, VERSION,
            // TXTSH, DATETO and DATEFROM. That column order fixes the row indexes read below, and
            // the transfer method is not sent.
            if (isExtractorHierarchy)
            {
                querytext = String.Format("{0}{1}{2}{3}2{4}", (int)Const.CmdType.TypeRdiParameter, paramDelimiter, "RSAP_REMOTE_HIERARCHY_CATALOG", paramDelimiter, paramDelimiter) +
                                  String.Format("I_CHABASNM{0}{1}{2}I_LANGU{3}{4}{5}1{6}", paramDelimiter, extractorName, paramDelimiter, paramDelimiter, language, paramDelimiter, paramDelimiter) +
                                  String.Format("E_T_HIERS{0}6{1}HIENM{2}HCLASS{3}VERSION{4}TXTSH{5}", paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter) +
                                  String.Format("DATETO{0}DATEFROM{1}ENDOFSTRING{2}", paramDelimiter, paramDelimiter, paramDelimiter);
            }
            var toSend = PrepareStringToSend(querytext);

            networkStream.Write(toSend, 0, toSend.Length);

            var packages = new List<string>();
            var timeoutProperty = connectionProperties.GetConnectionProperty("TimeoutInit");
            var timeoutValue = 0;
            Int32.TryParse(timeoutProperty.Value, out timeoutValue);

            do
            {
                var repl = ReceiveData(networkStream, timeoutValue);
                string[] splitPackages = repl.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sp in splitPackages)
                {
                    packages.Add(sp);
                    _log.Debug("Added 1 package");
                }
            }
            while (!HasCompleted(packages[packages.Count - 1]));

            //here we have all the packages and we parse them

            var res = new List<FieldInfo>();

            var tmpArray = new List<string[]>();

            // The last package is skipped because the receive loop only stops once it is the
            // DATACOMPLETE message, so tmpArray holds just the table columns.
            for (int i = 0; i < packages.Count - 1; i++)
                tmpArray.Add(packages[i].Split(new string[]{paramDelimiter}, StringSplitOptions.None));

            if (isExtractorHierarchy)
            {
                // Exactly six columns must come back, in request order; any other count yields an
                // empty list. Part 3 of the first column is parsed as the value count, and
                // int.Parse throws if it is not numeric.
                if (tmpArray.Count == 6 && tmpArray[0].Length>4)
                {
                    var columnCnt = int.Parse(tmpArray[0][3]);
                    // FitsColumns checks that every column holds at least columnCnt values after
                    // its four header parts, so the loop below cannot index past any row.
                    if (!FitsColumns(columnCnt, tmpArray))
                        throw new Exception("Could not parse reply from server");
                    for (int i = 4; i < 4 + columnCnt; i++)
                    {
                        // Entries with an empty HIENM are skipped and the HCLASS column is not
                        // read. The name comes from HIENM, the alias and description from TXTSH,
                        // and the version, both dates and the transfer method are stored as custom
                        // properties.
                        if (tmpArray[0][i].Length > 0)
                        {
                            FieldInfo fields = new FieldInfo(tmpArray[0][i]) { Alias = tmpArray[3][i] };
                            fields.CustomProperties.Add("hierarchyVersion", tmpArray[2][i]);

                            fields.Description = tmpArray[3][i];
                            fields.CustomProperties.Add("DATETO", tmpArray[4][i]);
                            fields.CustomProperties.Add("DATEFROM", tmpArray[5][i]);
                            fields.CustomProperties.Add("TFRMETHOD", tfrMethod);

                           
                            res.Add(fields);
                        }
                    }
                }

            }
            else
            {
                // The extractor reply must have exactly three columns, SELECTION, FIELDNAME and
                // DESCRP, in that order; any other count yields an empty list.
                if (tmpArray.Count == 3 && tmpArray[0].Length > 4)
                {
                    var columnCnt = int.Parse(tmpArray[0][3]);
                    if (!FitsColumns(columnCnt, tmpArray))
                        throw new Exception("Could not parse reply from server");
                    
                    for (int i = 4; i < 4 + columnCnt; i++)
                    {
                        FieldInfo fields = new FieldInfo(tmpArray[1][i]) { Alias = tmpArray[2][i] };
                        // A SELECTION flag of X, P or M marks a field that can take conditions.
                        // Only such fields get a "Condition" custom property, and its value is a
                        // single space.
                        bool isFilter = (tmpArray[0][i] == "X" || tmpArray[0][i] == "P" || tmpArray[0][i] == "M");

                        if(isFilter)
                            fields.CustomProperties.Add("Condition", " ");

                        fields.Description = tmpArray[2][i];
                        res.Add(fields);
                    }
                }
            }                      

            return res;
        }

  
        /// <summary>
        /// One GET_EXTRACTOR_OBJECTS request returns both the connector list and the language
        /// table. type 0 returns connector names, type 1 returns languages, and any other value
        /// returns null after the request has still been sent and its reply read.
        /// </summary>
        public IEnumerable<NameValuePair> GetLanguagesAndExtractors(IConnectionProperties properties, int type)
        {
            if (!_connected)
                throw new Exception("Not connected");

            var networkStream = _tcpClient.GetStream();
            const string command = "/QTQVC/GET_EXTRACTOR_OBJECTS";
            const string paramDelimiter = "!#|";
            // A single space is sent as the logical system value.
            const string logicalSystem = " ";

            //request a list of extractors from SAP
            string querytext = String.Format("{0}{1}{2}{3}1{4}RLOGSYS{5}{6}", 
                (int)Const.CmdType.TypeRdiParameter, paramDelimiter, command, paramDelimiter, paramDelimiter, paramDelimiter, logicalSystem) +
                               String.Format("{0}2{1}CONNECTORTABLE{2}1{3}CONNECTOR{4}LANGUAGETABLE{5}",
                                             paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter) +
                               String.Format("2{0}SPRAS{1}SPTXT{2}ENDOFSTRING{3}", 
                                             paramDelimiter, paramDelimiter, paramDelimiter, paramDelimiter);

            // The request has one import parameter, RLOGSYS, and two tables: CONNECTORTABLE with
            // the column CONNECTOR and LANGUAGETABLE with SPRAS and SPTXT.
            var toSend = PrepareStringToSend(querytext);
            networkStream.Write(toSend, 0, toSend.Length);

            var packages = new List<string>();
            var timeoutProperty = properties.GetConnectionProperty("TimeoutInit");
            var timeoutValue = 0;
            Int32.TryParse(timeoutProperty.Value, out timeoutValue);

            do
            {
                var repl = ReceiveData(networkStream, timeoutValue);
                string[] splitPackages = repl.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sp in splitPackages)
                {
                    packages.Add(sp);
                    _log.Debug("Added 1 package");
                }
            }
            while (!HasCompleted(packages[packages.Count - 1]));


            if (type == 0)
            {

                // RemoveEmptyEntries drops empty fields here, so an empty name moves the later
                // names forward. Example: "5!#|CONNECTORTABLE!#|CONNECTOR!#|2!#|A!#|B!#|" splits
                // into six parts, passes the header check, and gives the names A and B.
                var extr = packages[0].Split(new[] {paramDelimiter}, StringSplitOptions.RemoveEmptyEntries);
                if (extr.Length < 4 || extr[0] != "5" || extr[1] != "CONNECTORTABLE" || extr[2] != "CONNECTOR")
                    throw new Exception("Could not parse reply from server");
                var len = int.Parse(extr[3]);
                // The count must be non-negative and no larger than the number of values present;
                // int.Parse throws on a non-numeric count.
                if (len < 0 || len > extr.Length - 4)
                    throw new Exception("Could not parse reply from server");
                var extrNames = new string[len];
                Array.Copy(extr, 4, extrNames, 0, len);
                return extrNames.Select(x => new NameValuePair(x, x));
            }
            else if (type == 1)
            {

                // The code codes and texts are expected at fixed positions: package 1 must be the
                // SPRAS column and package 2 the SPTXT column.
                var lang1 = packages[1].Split(new[] { paramDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                var lang2 = packages[2].Split(new[] { paramDelimiter }, StringSplitOptions.RemoveEmptyEntries);

                if (lang1.Length < 4 || lang1[0] != "5" || lang1[1] != "LANGUAGETABLE" || lang1[2] != "SPRAS")
                    throw new Exception("Could not parse reply from server");

                if (lang2.Length < 4 || lang2[0] != "5" || lang2[1] != "LANGUAGETABLE" || lang2[2] != "SPTXT")
                    throw new Exception("Could not parse reply from server");

                // The count comes from the text column and is checked against the values in both
                // columns, so the index i + 4 stays in range for each.
                var len = int.Parse(lang2[3]);
                if (len < 0 || len > lang1.Length - 4 || len > lang2.Length - 4)
                    throw new Exception("Could not parse reply from server");

                // Keys are language texts. Add throws on a text already present in this reply;
                // entries from an earlier call on this instance are cleared first.
                _langDictionary.Clear();
                for (int i = 0; i < len; i++)
                    _langDictionary.Add(lang2[i + 4], lang1[i + 4]);

                // Each result pair gets the language code as its first argument and the language
                // text as its second.
                return _langDictionary.Select(pair => new NameValuePair(pair.Value, pair.Key));
            
            }
            return null;

        }

        /// <summary>
        /// Tokenizes the source query and builds an RFC command, switched to the IDoc command type
        /// when TFRMETHOD is I. It sends the command and reads exactly one reply, with no
        /// DATACOMPLETE loop, then creates the metadata and data handlers that GetExtrData and
        /// SplitRow rely on. timeoutValue is in seconds.
        /// </summary>
        public FieldInfo[] GetMetaData(string sourceQueryText, int timeoutValue)
        {
            const string delimiter = "!#|";

            _log.DebugFormat("Timeout value when retrieving Meta Data: TimeoutInit=[{0}].", timeoutValue);

            Tokenizer t = new Tokenizer(null);
            t.SetQuery(sourceQueryText);
            t.Start();
            int tCnt = t.GetTokenCount();
      

            List<Conditions> conds = new List<Conditions>();

            int index = 0;
            string command = $"{(int) Const.CmdType.TypeSapRfc}{delimiter}";
            
            string tmpQuery = "";

            // GET arguments
            for (index = 0; index < tCnt; index += 2)
            {
                var token = t.GetToken(index).Val();
                var val = t.GetToken(index + 1).Val();

                if (token == "WHERE")
                {
                    tmpQuery += "WHERE#";
                    // On WHERE the index moves one past it, so the condition loop starts at the
                    // first field name; the token read as val for WHERE is not used.
                    index++;
                    break;
                }

                // The HIERARCHY value is taken from the raw query text by HierarchyLookAhead. It
                // moves index so that the loop's += 2 resumes at the next keyword.
                if (token == "TFRMETHOD" && val == "I")
                    command = $"{(int) Const.CmdType.TypeSapRfcIdoc}{delimiter}";
                else if (token == "HIERARCHY")
                {
                    // Workaround for Hierarchy with spaces
                    val = HierarchyLookAhead(ref index, t, sourceQueryText);
                }

                
                tmpQuery += $"{token} {val}#";
            }
           

            // Each condition consumes four tokens (field, sign, option, low), or five when the
            // option is BT and a high value follows. Example: "QTY I BT 1 9" appends "QTY I BT 1
            // 9#" and advances index by 5.
            while (true)
            {
                Conditions c = new Conditions();

                c.FieldName = t.GetToken(index).Val();
                // A comma between conditions is skipped by moving to the following token.
                if (c.FieldName == ",")
                    c.FieldName = t.GetToken(index = index + 1).Val();

                // The loop ends when the token read as a field name is empty.
                if (c.FieldName == "")
                {
                    break;
                }

                tmpQuery = tmpQuery + c.FieldName + " ";

                c.Sign = t.GetToken(index + 1).Val();
                tmpQuery = tmpQuery + c.Sign + " ";

                c.Option = t.GetToken(index + 2).Val();
                tmpQuery = tmpQuery + c.Option + " ";

                c.Low = t.GetToken(index + 3).Val();
                tmpQuery += c.Low;

                if (c.Option == "BT")
                {
                    c.High = t.GetToken(index + 4).Val();
                    tmpQuery = tmpQuery + " " + c.High;
                    index += 5;
                }
                else
                {
                    index += 4;
                }

                tmpQuery += "#";
                conds.Add(c);
            }


            // After the readable text come the condition count and five delimiter-terminated
            // fields per condition. High is whatever the Conditions object holds, and this method
            // only sets it for BT.
            tmpQuery += $"{delimiter}{conds.Count}{delimiter}";

            for (int i = 0; i < conds.Count; i++)
            {
                Conditions c = conds[i];
                tmpQuery += $"{c.FieldName}{delimiter}";
                tmpQuery += $"{c.Sign}{delimiter}";
                tmpQuery += $"{c.Option}{delimiter}";
                tmpQuery += $"{c.Low}{delimiter}";
                tmpQuery += $"{c.High}{delimiter}";
            }


            var stream = _tcpClient.GetStream();

            // The final command is the numeric command type and a delimiter, followed by the query
            // text.
            command += tmpQuery;

            _log.Debug(command);

            var toSend = PrepareStringToSend(command);

            stream.Write(toSend, 0, toSend.Length);


            // The whole metadata reply has to arrive in this single ReceiveData call.
            var repl = ReceiveData(stream, timeoutValue);
          
            _metaDataHandler = new MetaDataHandler(repl);
            
            var exceptionMessage = "Unknown error when retrieving Meta Data from SAP";
            // InitIndexList reports failure through its return value and can replace the message
            // through the ref argument; otherwise the generic message is thrown.
            if (!_metaDataHandler.InitIndexList(ref exceptionMessage))
                throw new Exception(exceptionMessage);

            // The data handler reads from the same stream, so GetExtrData must only be called
            // after this method succeeds.
            _dataHandler = new SapDataHandler(stream, _log); // this will pass the NetworkStream object to the data handler

            int len = _metaDataHandler.Size();
            FieldInfo[] fields = new FieldInfo[len];
            StringBuilder sb = new StringBuilder($"Meta data - fieldCnt={len}: ");

            // Each metadata field yields one FieldInfo, and its name, type, start index and length
            // are logged in one line.
            for (int i = 0; i < len; i++)
            {
                var metaField = _metaDataHandler.GetMetaField(i);

                sb.Append($"Name=[{metaField._fieldName}] type=[{metaField._type}] index=[{metaField._startIndex}] length=[{metaField._length}] -- ");
                fields[i] = _metaDataHandler.GetFieldInfo(i);
            }

            _log.Debug(sb.ToString());

            return fields;
        }


        /// <summary>
        /// Hierarchy names can contain spaces, which the tokenizer splits into several tokens. This
        /// method recovers the value from the raw query text that lies between the HIERARCHY
        /// keyword and the next known keyword.
        /// </summary>
        private string HierarchyLookAhead(ref int index, Tokenizer tok, string sourceQueryText)
        {
            List<string> keywords = new List<string> {"HIERLANGUAGE", "HIERVERSION", "HIERTABLE", "UPDMODE", "INITRNR", "IDOC", "LOGSYS",  "TFRMETHOD","EXTRLANGUAGE", "HIERARCHY", "DATETO", "DATEFROM" };

            // index points at the HIERARCHY token itself, so val is the keyword, and its first
            // occurrence in the raw text marks where the value starts.
            var val = tok.GetToken(index).Val();
            string searchWord = "";
            int keywordCount = keywords.Count;
            int tokCnt = tok.GetTokenCount();
            bool found = false;

            // After the scan, i is one past the first keyword token found, because the loop
            // increments before testing found again; if no keyword is found, i equals the token
            // count.
            int i = index + 1;
            for (; i < tokCnt && !found; i++)
            {
                var tokenValue = tok.GetToken(i).Val();

                for (int j = 0; j < keywordCount && !found; j++)
                {
                    if (tokenValue == keywords[j])
                    {
                        found = true;
                        searchWord = tokenValue;
                    }
                }
            }

            var valIndex = sourceQueryText.IndexOf(val, StringComparison.Ordinal);
            valIndex += val.Length;

            string tmp;

            // With no later keyword, everything after HIERARCHY is taken, and index is set to the
            // token count so the caller's pair loop ends.
            if (!found) // we did not find any more keywords, we assume the leftovers are the value
            {
                tmp = sourceQueryText.Substring(valIndex,sourceQueryText.Length - valIndex);
                index = i; // skip ahead in loop
            }
            else
            {
                // we found a keyword after HIERARCHY
                var keyIndex = sourceQueryText.IndexOf(searchWord,valIndex,StringComparison.Ordinal);

                if (keyIndex == -1)
                    return ""; // hierarchy value was blank, no more keywords

                tmp = sourceQueryText.Substring(valIndex, keyIndex - valIndex);
                // Example: the tokens HIERARCHY, SALES, TREE, LOGSYS and ABC at 0 to 4. LOGSYS is
                // found at 3, so i is 4 and index becomes 1; the caller adds 2 and resumes at
                // LOGSYS, and the value is "SALES TREE".
                index = i - 3; // skip ahead in loop
            }

            
            return tmp.Trim();
        }

        /// <summary>
        /// Forwards to the data handler set up by GetMetaData, which sets dataComplete by
        /// reference.
        /// </summary>
        public IList<string> GetExtrData(ref bool dataComplete, int timeoutValue)
        {
            return _dataHandler.GetNextBatch(ref dataComplete, timeoutValue);
        }

        /// <summary>
        /// Opens a new TcpClient to SRVHOST and SRVPORT, sends the login request and returns true
        /// once the reply contains SUCCESS. Every failure surfaces as an exception, so it never
        /// returns false.
        /// </summary>
        public bool SapTestConnection(IConnectionProperties properties)
        {
            const string delimiter = "!#|";

            // The flag is cleared first, so a failed attempt leaves the connection marked as not
            // connected.
            _connected = false;
            try
            {
                var hostConfig = properties.GetConnectionProperty("SRVHOST");
                var portConfig = properties.GetConnectionProperty("SRVPORT");

                var port = int.Parse(portConfig.Value);
                this._tcpClient = new TcpClient(hostConfig.Value, port);
                this._tcpClient.ReceiveBufferSize = Const.ReceiveTcpSize; // 4MB

                var netWorkStream = this._tcpClient.GetStream();
                var opCode = ((int) Const.CmdType.TypeTestConnection).ToString();
                var uid = properties.GetConnectionProperty("userid").Value;
                var pwd = properties.GetConnectionProperty("password").Value;

                var clientWorkStation = System.Environment.UserName;
                var clientIpAddress =
                    Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(
                        ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "0.0.0.0";

                // The login fields, in order: command type, an empty field, Version, the source
                // connection string, user id, password, the local user name and the local IPv4
                // address.
                string query = $"{opCode}{delimiter}" + // command
                               $"{delimiter}" +
                               $"{Version}{delimiter}" +
                               $"{properties.ToSourceConnectionString()}{delimiter}" +
                               $"{uid}{delimiter}" +
                               $"{pwd}{delimiter}" + // password
                               $"{clientWorkStation}{delimiter}" +
                               $"{clientIpAddress}{delimiter}";


                var sendBuf = PrepareStringToSend(query);
                netWorkStream.Write(sendBuf, 0, sendBuf.Length);
                var startBuf = new byte[4];
                var reply = "";

                // The reply framing is read by hand: a four-byte start packet, then two bytes at a
                // time, with CmdTimeout converted from seconds to milliseconds.
                netWorkStream.ReadTimeout = Const.CmdTimeout*1000; // 10 minutes
                netWorkStream.Read(startBuf, 0, startBuf.Length);


                if (!CompareBuf(startBuf, Const.StartPacket))
                    throw new Exception("Did not receive startPacket");

                bool stopReceived = false;

                do
                {
                    var rcvBuf = new byte[2]; // read 2 byte
                    netWorkStream.Read(rcvBuf, 0, rcvBuf.Length);

                    // Two zero bytes mark the terminator: the next four bytes must equal
                    // StopPacket or an exception is thrown. Any other byte pair is decoded as one
                    // UTF-16 character and appended.
                    if (rcvBuf[0] == 0 && rcvBuf[1] == 0) // this handles the escaped byte 0x0d0a
                    {
                        System.Console.WriteLine("rcvd 0!");
                        rcvBuf = new byte[4];
                        netWorkStream.Read(rcvBuf, 0, rcvBuf.Length);


                        if (CompareBuf(rcvBuf, Const.StopPacket))
                            stopReceived = true;
                        else
                            throw new Exception("Did not receive stopPacket");
                    }
                    else
                        reply += Encoding.Unicode.GetString(rcvBuf); // original
                } while (!stopReceived);

                _log.Info($"Retrieved reply from service:'{reply}'");

                // Without SUCCESS in the reply, the first field that starts with FAILED, in any
                // letter case, becomes the exception message; otherwise a generic message is used.
                if (!reply.Contains ("SUCCESS"))
                {
                    var parts = reply.Split(new string[] { "!#|" }, StringSplitOptions.RemoveEmptyEntries);
                    var failedString = parts.FirstOrDefault(f => f.StartsWith("FAILED", StringComparison.InvariantCultureIgnoreCase));
                    if(string.IsNullOrEmpty(failedString))
                        failedString = "Unknown error when trying to connect to SAP";

                    throw new Exception(failedString);
                }
                _connected = true;
                return true;
            }
            catch (System.IO.IOException ioe)
            {
                // A socket abort or reset during the exchange is replaced by an exception naming
                // the configured server host and this machine's IPv4 address; other I/O errors are
                // rethrown unchanged.
                if (ioe.InnerException != null &&
                    ioe.InnerException is System.Net.Sockets.SocketException)
                {
                    var eSock = (System.Net.Sockets.SocketException)ioe.InnerException;
                    if (eSock != null && (eSock.ErrorCode == Const.WSAECONNABORTED || eSock.ErrorCode == Const.WSAECONNRESET))
                    {
                        var clientIpAddress =
                            Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(
                                ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "0.0.0.0";
                        var serverAdress = properties.GetConnectionProperty("SRVHOST").Value;
                        var msg =
                            $"The connection was refused. Please check the settings.config on Garvovex SAP Network Server at:[{serverAdress}]. Your IP:[{
                                clientIpAddress}].";

                        throw new Exception(msg);
                    }

                }
                throw;
            }
            catch (Exception)
            {
                throw;
            }

        }


        /// <summary>
        /// Does nothing when not connected. Otherwise it sends the disconnect command with the text
        /// DISCONNECT and reads the reply with the same start, two-byte and stop framing as
        /// SapTestConnection.
        /// </summary>
        public void Disconnect(IConnectionProperties properties)
        {
            const string delimiter = "!#|";
         
            if (!_connected)
            {
                return;
            }
            try
            {
                var netWorkStream = this._tcpClient.GetStream();
                var opCode = ((int)Const.CmdType.TypeDisconnect).ToString();

                string query = opCode + delimiter + "DISCONNECT" + delimiter;

                var sendBuf = PrepareStringToSend(query);
                netWorkStream.Write(sendBuf, 0, sendBuf.Length);
                var startBuf = new byte[4];
                var reply = "";

                netWorkStream.ReadTimeout = Const.CmdTimeout * 1000; // 10 minutes
                netWorkStream.Read(startBuf, 0, startBuf.Length);


                if (!CompareBuf(startBuf, Const.StartPacket))
                    throw new Exception("Did not receive startPacket");

                bool stopReceived = false;

                do
                {
                    var rcvBuf = new byte[2]; // read 2 byte
                    netWorkStream.Read(rcvBuf, 0, rcvBuf.Length);

                    if (rcvBuf[0] == 0 && rcvBuf[1] == 0) // this handles the escaped byte 0x0d0a
                    {
                        System.Console.WriteLine("rcvd 0!");
                        rcvBuf = new byte[4];
                        netWorkStream.Read(rcvBuf, 0, rcvBuf.Length);


                        if (CompareBuf(rcvBuf, Const.StopPacket))
                            stopReceived = true;
                        else
                            throw new Exception("Did not receive stopPacket");
                    }
                    else
                        reply += Encoding.Unicode.GetString(rcvBuf); // original
                } while (!stopReceived);

                _log.Info($"Retrieved reply from service:'{reply}'");

                // A reply without SUCCESS is thrown with the whole reply text as its message.
                if (!reply.Contains("SUCCESS"))
                    throw new Exception(reply);
            }
            catch (Exception e)
            {
                // Every failure, including the SUCCESS check above, is rethrown as an Exception
                // whose message is only the original exception's type name, with the original kept
                // as the inner exception.
                throw new Exception(e.GetType().Name, e);
            }
            finally
            {
                // The flag is cleared whether or not the server acknowledged, so later queries
                // throw until SapTestConnection succeeds again.
                _connected = false;
            }
        }


        /// <summary>
        /// Renders each byte as two lowercase hex digits, for example {0x0a, 0xff} becomes "0aff".
        /// </summary>
        private static string arrayToString(byte[] arr)
        {
            StringBuilder sb = new StringBuilder(arr.Length * 2);
            foreach (byte b in arr) { sb.AppendFormat("{0:x2}", b); }
            return sb.ToString();
        }


        /// <summary>
        /// Formats raw bytes for the log: bytes 32 to 127 as characters, 0 as '.', and any other
        /// byte as two lowercase hex digits, each followed by a space. Example: {0x41, 0x00, 0xc8}
        /// gives "A . c8 ".
        /// </summary>
        [SuppressMessage("ReSharper", "PossiblyMistakenUseOfParamsMethod")]
        private static string BytesAsString(byte[] input, int bufLength)
        {
            StringBuilder ret = new StringBuilder();

            for (int i = 0; i < bufLength; i++)
            {
                char b = (char)input[i];
                if (b >= 32 && b <= 127)
                    ret.Append(b);
                else if (b == 0)
                    ret.Append('.');
                else
                { // show 2-byte hex as well
                    char hex = (char)((b & 0xf0) >> 4);
                    char hex2 = (char)(hex < 10 ? hex + '0' : hex + 'a' - 10); // convert base 16
                    ret.Append(hex2);

                    hex = (char)(b & 0x0f);
                    hex2 = (char)(hex < 10 ? hex + '0' : hex + 'a' - 10);
                    ret.Append(hex2);
                }
                ret.Append(' ');
            }
            return ret.ToString();
        }


        /// <summary>
        /// Reads one framed reply and returns it as text, with the package separators turned into
        /// Environment.NewLine. timeoutValue is in seconds and is applied to every Read on the
        /// stream.
        /// </summary>
        private static string ReceiveData(NetworkStream stream, int timeoutValue)
        {
            stream.ReadTimeout = timeoutValue*1000;
           

            StringBuilder strBuf = new StringBuilder();

            byte[] startBuf = new byte[4]; // always start with a four byte message
            // First things first - we must receive the START PACKET 
            int numBytesRead = stream.Read(startBuf, 0, startBuf.Length); // 4 bytes

            _log.InfoFormat("********* start of pkt count=[{0}]", numBytesRead);


            string str = BytesAsString(startBuf, numBytesRead);
            _log.Info(str);

            // When the first four bytes are not the start packet, everything available is read and
            // logged before throwing, so the stray bytes are logged and taken off the stream.
            if (!CompareBuf(startBuf, Const.StartPacket))
            {
                _log.Info("*************************************  CompareBuf returned false *******");

                var buf1 = new byte[Const.ReceiveBufferSize];

                // read all
                do
                {
                    int cnt = stream.Read(buf1, 0, buf1.Length);
                    _log.InfoFormat("******* Received {0} bytes from server ********", cnt);
                    string str1 = BytesAsString(buf1, cnt);
                    _log.Info(str1);

                } while (stream.DataAvailable);

                throw new Exception("Did not receive startPacket");
            }


            // The buffer starts at 1 MB and grows as needed to hold the whole reply.
            MemoryStream ms = new MemoryStream(1024 * 1024);

            var stopReceived = true;

            // start of rcv loop
            var rcvBuf = new byte[Const.ReceiveBufferSize]; // use a big buffer
            // Chunks are read until no more data is available and the last StopPacket.Length bytes
            // of the latest chunk match StopPacket. A chunk shorter than the stop packet skips the
            // check and leaves the flag false.
            do
            {
                int numBytes = stream.Read(rcvBuf, 0, rcvBuf.Length);
                _log.InfoFormat("Retrieved {0} bytes from server.", numBytes);

                string strVal = BytesAsString(rcvBuf, numBytes);
                _log.Info(strVal);

                ms.Write(rcvBuf, 0, numBytes); // save all bytes to buffer

                stopReceived = false;

                // look for the stop packet in the first four bytes of the last bytes
                if (numBytes >= Const.StopPacket.Length) // not sure if both checks are needed, we don't want an indexOutOfRange exception
                {
                    // stopReceived is set to true when any of the tail bytes differs from
                    // StopPacket, and that keeps the loop reading.
                    var check = numBytes - Const.StopPacket.Length;

                    for (int i = check; i < numBytes; i++) // check last four bytes - "...", offset 2
                    {
                        if (rcvBuf[i] != Const.StopPacket[i-check])
                        {
                            stopReceived = true;
                            _log.InfoFormat("Waiting for Stop packet at index {0}, numBytesRead {1}", i, numBytes);
                            break;
                         }
                    }
                }
               
            }
            while (stream.DataAvailable | stopReceived); // with a buffer this big, most likely one burst only, but we need to make sure we are done

            // start copy back to string
            strBuf.Append(Encoding.Unicode.GetString(ms.GetBuffer(), 0, (int) ms.Length)); // Original
            // The whole buffer is decoded as UTF-16, including the trailing stop-packet bytes,
            // with ms.Length bounding the read because GetBuffer can return a longer array. The
            // two character sequences replaced here act as package separators, because callers
            // split the result on Environment.NewLine.
            strBuf.Replace("\0ጉⴶ", Environment.NewLine);
            strBuf.Replace($"{Convert.ToChar(13595)}{Convert.ToChar(2066)}", Environment.NewLine);


            return strBuf.ToString();
        }

        /// <summary>
        /// Builds the outgoing frame: StartPacket, the string as UTF-16 little-endian bytes, then
        /// StopPacket. Example: "AB" gives 4 text bytes, so the frame is StartPacket.Length + 4 +
        /// StopPacket.Length bytes long.
        /// </summary>
        private static byte[] PrepareStringToSend(string strToSend)
        {
            var strForSend = Encoding.Unicode.GetBytes(strToSend);
            var sendCnt = Const.StartPacket.Length + strForSend.Length + Const.StopPacket.Length;
            var sendBuf = new byte[sendCnt];
            Const.StartPacket.CopyTo(sendBuf, 0);
            strForSend.CopyTo(sendBuf, Const.StartPacket.Length);
            Const.StopPacket.CopyTo(sendBuf, Const.StartPacket.Length + strForSend.Length);

            return sendBuf;
        }


        /// <summary>
        /// Returns true only when both arrays have the same length and equal bytes at every
        /// position; two empty arrays compare equal.
        /// </summary>
        private static bool CompareBuf(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
                return false;

            for (var i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Example: with columnCnt 3, a row of 7 parts passes because 7 - 4 = 3, while a row of 6
        /// parts fails; a negative count always fails.
        /// </summary>
        private static bool FitsColumns(int columnCnt, IEnumerable<string[]> rows)
        {
            return columnCnt >= 0 && rows.All(r => r.Length - 4 >= columnCnt);
        }

        /// <summary>
        /// Splits one fixed-width data row into field values, using the layout stored by
        /// GetMetaData. A row whose length differs from the layout's row length returns null.
        /// </summary>
        public object[] SplitRow(string row)
        {
            if ((row.Length != _metaDataHandler.RowLength()))
                return null;
            
            int fCount = _metaDataHandler.Size();
            object[] res = new object[fCount];
            for (int i = 0; i < fCount; i++)
            {

                int startIndex = _metaDataHandler.GetMetaField(i)._startIndex;
                int len = _metaDataHandler.GetMetaField(i)._length;
                string type = _metaDataHandler.GetMetaField(i)._type;
                string substring = row.Substring(startIndex, len);


                // The all-zero date becomes the string "0000-00-00", a valid yyyyMMdd value
                // becomes a DateTime, and anything else becomes "--".
                if (type == "DATS")
                {
                    if (substring == "00000000")
                        res[i] = "0000-00-00";
                    else
                    {
                        DateTime dt = DateTime.MinValue;
                        if (DateTime.TryParseExact(substring, "yyyyMMdd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            res[i] = dt;
                        }
                        else
                            res[i] = "--";

                    }
                }
                else if (type == "TIMS")
                {
                    // A blank time or one shorter than six characters becomes an empty string;
                    // otherwise HHmmss becomes a TimeSpan, and int.Parse throws on non-digits.
                    if (string.IsNullOrWhiteSpace(substring) || substring.Length < 6)
                        res[i] = string.Empty;
                    else
                    {
                        var hour = substring.Substring(0, 2);
                        var minutes = substring.Substring(2, 2);
                        var seconds = substring.Substring(4, 2);

                        res[i] = new TimeSpan(int.Parse(hour), int.Parse(minutes), int.Parse(seconds));
                    }
                }
                else if (type == "CHAR")
                {
                    double d = 0;

                    // A trailing minus is moved to the front when the rest parses as a number.
                    // Example: "  12.50-" becomes "-12.50". The value stays a string, and the
                    // parsed double is not used.
                    if (substring.EndsWith("-")) // fix for negative numbers being behind sign
                    {
                        var withoutSign = substring.Substring(0, substring.Length-1);

                        if (double.TryParse(withoutSign, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out d))
                            substring = "-" + withoutSign.Trim();
                        else
                            _log.Debug($"Could not parse into double: [{substring}]");
                    }
                    
                    res[i] = substring;


                }
                else
                    res[i] = substring;
                
            }
            return res;
        }

        /// <summary>
        /// Parses the text before the first delimiter as the command type. With no delimiter it
        /// returns TypeError, and a non-numeric prefix makes int.Parse throw.
        /// </summary>
        private Const.CmdType GetPackageType(string str)
        {
            int index = str.IndexOf("!#|", StringComparison.CurrentCultureIgnoreCase);

            if (index == -1)
            {
                return Const.CmdType.TypeError;
            }
            var pkgType = str.Substring(0, index);
            return (Const.CmdType) int.Parse(pkgType);
        }


        /// <summary>
        /// Returns part 2 of a text-message package, or a fixed error text when there are fewer
        /// than four parts; HasCompleted then throws that error text.
        /// </summary>
        private string GetPkgTextMessage(string str)
        {
            var parts = str.Split(new string[]{"!#|"}, StringSplitOptions.None);
            
            if(parts.Length < 4)
                return "Error when parsing text message";

            return parts[2];
        }

        /// <summary>
        /// Only text-message packages can end a receive loop. One starting with DATACOMPLETE
        /// returns true, any other text throws with that text as the message, and every other
        /// package type returns false so reading continues.
        /// </summary>
        private bool HasCompleted(string lastPart)
        {
            bool dataCompleteFound = false;
            Const.CmdType pkgType = GetPackageType(lastPart);

            switch (pkgType)
            {
                case Const.CmdType.TypeTextMessage:
                    {
                        var text = GetPkgTextMessage(lastPart);

                        _log.DebugFormat("text message: {0}", text);

                        if (text.StartsWith("DATACOMPLETE"))
                        {
                            dataCompleteFound = true;
                            _log.Info("***************  dataCompleteFound = true ************");
                        }
                        else
                            throw new Exception($"{text}"); // its hard coded on the other end, must match

                    }
                    break;

                default:
                    break;
            }
            return dataCompleteFound;
        }


    }
}
