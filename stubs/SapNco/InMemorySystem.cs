// Stand-in for an SAP system reached through the SAP .NET Connector: a plain in-memory system with a
// few tables (typed fields and rows) and the /QTQVC/ function modules the SAP library (004) calls,
// computing their answers from those tables and the call's parameters and raising ABAP exceptions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Serves the remote-enabled function modules of one shared in-memory system: each
    /// FunctionModule pairs its parameter metadata with a delegate, and Run hands the system and
    /// the filled call to that delegate. LogOn returns the single instance, whose constructor fills
    /// the tables and registers every module, so all callers share its tables and running jobs.
    /// OPEN_STREAM runs its select through OpenSql and turns each row into a line of values, each
    /// value followed by "||". These lines go into the narrowest DATA table that fits them, else
    /// the widest. A stream is opened first; its job number is then fetched again and again, each
    /// call taking one packet queued by a thread-pool job, until EOF is set and the job is dropped.
    /// </summary>
    internal class FunctionModule
    {
        private readonly Action<InMemorySystem, IRfcFunction> _body;

        internal FunctionModule(RfcFunctionMetadata metadata, Action<InMemorySystem, IRfcFunction> body)
        {
            Metadata = metadata;
            _body = body;
        }

        internal RfcFunctionMetadata Metadata { get; }
        internal void Run(InMemorySystem system, IRfcFunction function) => _body(system, function);
    }

    internal class InMemorySystem
    {
        private static readonly int[] DataWidths = { 512, 1024, 2048, 4096, 8192 };
        private const string Delimiter = "||";
        private const int WideChunk = 64;
        private static readonly InMemorySystem Instance = new InMemorySystem();

        private readonly Dictionary<string, RfcTable> _tables = new Dictionary<string, RfcTable>();
        private readonly Dictionary<string, FunctionModule> _modules = new Dictionary<string, FunctionModule>();
        private readonly ConcurrentDictionary<string, StreamJob> _jobs = new ConcurrentDictionary<string, StreamJob>();
        private int _lastJob;

        /// <summary>Any host name reaches this one system; it wants a user name and a password.</summary>
        internal static InMemorySystem LogOn(string host, string user, string password)
        {
            if (string.IsNullOrEmpty(host)) throw new RfcCommunicationException("Partner not reached: no ASHOST or MSHOST given");
            // A real logon through the SAP .NET Connector checks the user and password against the
            // system; here any non-empty pair is accepted.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) throw new RfcLogonException("Name or password is incorrect");
            return Instance;
        }

        internal FunctionModule Module(string name) => _modules.TryGetValue(name, out var module) ? module
            : throw new RfcInvalidParameterException($"Function module {name} does not exist");

        internal RfcTable Table(string name) => _tables.TryGetValue(name ?? string.Empty, out var table) ? table : null;

        private static RfcParameterMetadata C(string name, int length) => new RfcParameterMetadata(name, RfcDataType.CHAR, length);
        private static RfcParameterMetadata N(string name, int length) => new RfcParameterMetadata(name, RfcDataType.NUM, length);
        private static RfcParameterMetadata D(string name) => new RfcParameterMetadata(name, RfcDataType.DATE, 8);
        private static RfcParameterMetadata P(string name, int length, int decimals) => new RfcParameterMetadata(name, RfcDataType.BCD, length, decimals);
        private static RfcParameterMetadata I(string name) => new RfcParameterMetadata(name, RfcDataType.INT4);
        private static RfcParameterMetadata S(string name) => new RfcParameterMetadata(name, RfcDataType.STRING);
        private static RfcParameterMetadata T(string name, params RfcParameterMetadata[] line) =>
            new RfcParameterMetadata(name, RfcDataType.TABLE, lineType: new RfcStructureMetadata(name, line));

        private static RfcParameterMetadata[] FieldList(string name) =>
            new[] { T(name, C("FIELDNAME", 30), N("OFFSET", 6), N("LENGTH", 6), C("TYPE", 1), N("DECIMALS", 6)) };
        private static IEnumerable<RfcParameterMetadata> DataTables(string field) => DataWidths.Select(w => T("DATA" + w, C(field, w)));
        private static RfcParameterMetadata[] Chars(params string[] names) => names.Select(n => C(n, 30)).ToArray();

        private void AddTable(string name, RfcParameterMetadata[] fields, params object[][] rows)
        {
            var table = _tables[name] = new RfcTable(new RfcStructureMetadata(name, fields));
            foreach (var row in rows)
            {
                table.Append();
                for (var i = 0; i < row.Length; i++) table.SetValue(i, row[i]);
            }
        }

        private void AddModule(string name, Action<InMemorySystem, IRfcFunction> body, params RfcParameterMetadata[] parameters) =>
            _modules[name] = new FunctionModule(new RfcFunctionMetadata(name, parameters), body);

        private InMemorySystem()
        {
            AddTable("CVERS", new[] { C("COMPONENT", 30), C("RELEASE", 10) },
                new object[] { "SAP_BASIS", "750" }, new object[] { "SAP_BW", "750" });
            AddTable("/QTQVC/RELEASE", new[] { C("COMPONENT", 10), C("TRANSPORT", 20), D("TRDATE"), N("TRTIME", 6), I("RELEASE") },
                new object[] { "ERP", "E66K900111", "20200101", "120000", 60600 },
                new object[] { "BW", "H7TK900130", "20200101", "120000", 60600 });
            AddTable("MARA", new[] { C("MATNR", 18), C("MTART", 4), C("MATKL", 9), P("BRGEW", 13, 3), C("MEINS", 3), D("ERSDA") },
                new object[] { "A-100", "FERT", "001", 10.5m, "KG", "20230115" },
                new object[] { "A-200", "FERT", "001", 12.25m, "KG", "20230120" },
                new object[] { "B-300", "ROH", "002", 3m, "KG", "20230201" },
                new object[] { "A-400", "HALB", "001", 7.75m, "KG", "20230210" },
                new object[] { "A-500", "FERT", "003", 20m, "KG", "20230301" },
                new object[] { "C-600", "FERT", "", 1.5m, "ST", "20230305" });
            AddTable("MAKT", new[] { C("MATNR", 18), C("SPRAS", 1), C("MAKTX", 40) },
                new object[] { "A-100", "E", "Pump housing" }, new object[] { "A-100", "D", "Pumpengehäuse" },
                new object[] { "A-200", "E", "Pump shaft" }, new object[] { "B-300", "E", "Steel sheet" });
            AddTable("STXL", new[] { C("TDOBJECT", 10), C("TDNAME", 70), C("TDID", 4), S("CLUSTD") },
                new object[] { "TEXT", "NOTE1", "ST", "Short note" },
                new object[] { "TEXT", "NOTE2", "ST", string.Join(" ", Enumerable.Repeat("A long text that spans several chunks.", 4)) },
                new object[] { "MATERIAL", "A-100", "GRUN", "Basic text of a pump housing" });
            AddTable("0SD_C03", new[] { N("0CALMONTH", 6), C("0MATERIAL", 18), C("0CURRENCY", 5), C("0UNIT", 3), P("0NETVAL", 15, 2), P("0QUANTITY", 13, 3) },
                new object[] { "202301", "A-100", "EUR", "ST", 1000m, 10m },
                new object[] { "202301", "A-100", "EUR", "ST", 500m, 5m },
                new object[] { "202301", "A-200", "EUR", "ST", 250m, 2m },
                new object[] { "202302", "A-100", "EUR", "ST", 300m, 3m },
                new object[] { "202302", "A-200", "USD", "ST", 400m, 4m });
            AddTable("/QTQVC/QUERIES", new[] { C("QUERY_NAME", 30), C("INFOPROVIDER", 30), C("KIND", 1), C("IOBJNM", 30), C("VNAM", 30), C("DESCRIPTION", 60) },
                new object[] { "ZSD_C03_Q001", "0SD_C03", "D", "0CALMONTH", "", "Calendar month" },
                new object[] { "ZSD_C03_Q001", "0SD_C03", "D", "0MATERIAL", "", "Material" },
                new object[] { "ZSD_C03_Q001", "0SD_C03", "M", "0NETVAL", "", "Net value" },
                new object[] { "ZSD_C03_Q001", "0SD_C03", "M", "0QUANTITY", "", "Quantity" },
                new object[] { "ZSD_C03_Q001", "0SD_C03", "V", "0CALMONTH", "ZVAR_MONTH", "Month" });

            var release = new[] { C("TRANSPORT_CURRENT", 20), D("TRANSPORT_DATE"), N("TRANSPORT_TIME", 6), I("SAP_BASIS"), I("TRANSPORT_RELEASE") };
            AddModule("/QTQVC/CHECK_RELEASE", (s, f) => s.CheckRelease(f, "ERP"), release);
            AddModule("/QTQVC/CHECK_RELEASE_BW", (s, f) => s.CheckRelease(f, "BW"), release);
            AddModule("/QTQVC/OPEN_STREAM", (s, f) => s.OpenStream(f),
                new[] { T("SQL", I("POS"), C("LINE", 72)), C("TABLENAME", 30), C("JOBNUMBER", 20) }.Concat(FieldList("FIELDS"))
                    .Concat(Chars("CONVROUTINE", "CHECK_SEPARATOR", "TARGETSERVER", "JOBCLASS", "FETCH_BUFFERS", "BUFFER_PERCENTAGE",
                        "TIMEOUT_BATCH", "PACKETSIZE", "BATCHJOBNAME", "REM_THOUSAND_SEP", "REPL_NULLVALUE", "TRACE", "MAXROWS",
                        "DB_AGGREGATION", "USE_AGGREGATES", "CURRENCY_CONV", "WINUSER", "WINIPNR")).ToArray());
            AddModule("/QTQVC/FETCH_STREAM", (s, f) => s.FetchStream(f),
                new[] { C("JOBNUMBER", 20), C("CHECK_JOB", 1), C("CANCEL", 1), C("EOF", 1), I("ROWS") }.Concat(DataTables("DATA")).ToArray());
            AddModule("/QTQVC/SELECT_WIDE_FIELD", (s, f) => s.SelectWideField(f),
                new[] { T("SQL", I("POS"), C("LINE", 72)), T("FIELDS", C("FIELDNAME", 30)), C("MODE", 1), C("CONVROUTINE", 1), T("ROWDATA", I("ROW_ID"), S("LINE")), I("ROWS") }
                    .Concat(Chars("TABNAME", "FIELDNAME", "WINUSER", "WINIPNR", "TABLENAME")).Concat(FieldList("KEYFIELDS")).Concat(DataTables("LINE")).ToArray());
            AddModule("/QTQVC/CALL_BEXQUERY", (s, f) => s.CallBexQuery(f),
                new[] { C("MODE", 1), T("QUERY_DIMENSIONS", C("FIELDNAME", 30), C("DESCRIPTION", 60)),
                        T("QUERY_MEASURES", C("FIELDNAME", 30), C("DESCRIPTION", 60), C("CFIELDNAME", 30), C("QFIELDNAME", 30)),
                        T("QUERY_VARIABLES", C("VNAM", 30), C("LOW", 60), C("HIGH", 60)) }
                    .Concat(Chars("WINUSER", "WINIPNR", "QUERY_NAME", "INFOPROVIDER")).Concat(DataTables("DATA")).ToArray());
        }

        private IEnumerable<RfcStructure> Rows(string table, Func<RfcStructure, bool> where) => _tables[table].Rows.Where(where);

        private void CheckRelease(IRfcFunction f, string component)
        {
            var installed = Rows("/QTQVC/RELEASE", r => r.GetString("COMPONENT") == component).FirstOrDefault()
                            ?? throw new RfcAbapClassicException("NOT_INSTALLED", $"No {component} transport is installed");
            f.SetValue("TRANSPORT_CURRENT", installed.GetString("TRANSPORT"));
            f.SetValue("TRANSPORT_DATE", installed.GetString("TRDATE"));
            f.SetValue("TRANSPORT_TIME", installed.GetString("TRTIME"));
            f.SetValue("TRANSPORT_RELEASE", installed.GetInt("RELEASE"));
            f.SetValue("SAP_BASIS", Rows("CVERS", r => r.GetString("COMPONENT") == "SAP_BASIS").First().GetString("RELEASE"));
        }

        private static string SqlText(IRfcTable sql) => string.Join(" ", sql.OrderBy(r => r.GetInt("POS")).Select(r => r.GetString("LINE")));

        private static int Number(IRfcFunction f, string name, int initial) => int.TryParse(f.GetString(name), out var n) && n > 0 ? n : initial;

        private static void FillFieldList(IRfcTable table, IEnumerable<RfcParameterMetadata> columns)
        {
            ((RfcTable)table).Clear();
            var offset = 0;
            foreach (var column in columns)
            {
                table.Append();
                table.SetValue("FIELDNAME", column.Name);
                table.SetValue("OFFSET", offset);
                table.SetValue("LENGTH", column.OutputLength);
                table.SetValue("TYPE", column.AbapType);
                table.SetValue("DECIMALS", column.Decimals);
                offset += column.OutputLength;
            }
        }

        /// <summary>Names the narrowest DATA table that holds lines of this width.</summary>
        private static string DataTable(int width) => "DATA" + DataWidths.Where(w => w >= width).DefaultIfEmpty(DataWidths.Last()).First();

        private static void ClearDataTables(IRfcFunction f)
        {
            foreach (var w in DataWidths) ((RfcTable)f.GetTable("DATA" + w)).Clear();
        }

        private static void AppendLines(IRfcTable table, string field, IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                table.Append();
                table.SetValue(field, line);
            }
        }

        private void OpenStream(IRfcFunction f)
        {
            var query = OpenSql.Run(this, SqlText(f.GetTable("SQL")));
            var lines = query.Rows.Take(Number(f, "MAXROWS", int.MaxValue))
                .Select(row => string.Concat(row.Select((v, i) => query.Columns[i].Format(v) + Delimiter))).ToList();
            FillFieldList(f.GetTable("FIELDS"), query.Columns);
            var job = new StreamJob(DataTable(query.Columns.Sum(c => c.OutputLength + Delimiter.Length)), lines, Number(f, "PACKETSIZE", 20000));
            var number = Interlocked.Increment(ref _lastJob).ToString("D10");
            _jobs[number] = job;
            job.Start();
            f.SetValue("JOBNUMBER", number);
            f.SetValue("TABLENAME", job.TableName);
            if (f.GetString("BATCHJOBNAME").Length == 0) f.SetValue("BATCHJOBNAME", "/QTQVC/READ_DATA");
        }

        private void FetchStream(IRfcFunction f)
        {
            var number = f.GetString("JOBNUMBER");
            if (!_jobs.TryGetValue(number, out var job)) throw new RfcAbapClassicException("JOB_NOT_FOUND", $"Job {number} does not exist");
            f.SetValue("EOF", "");
            ClearDataTables(f);
            if (f.GetString("CANCEL") == "1")
            {
                job.Cancelled = true;
                return;
            }
            if (job.Cancelled) throw new RfcAbapClassicException("JOB_CANCELLED", $"Job {number} was cancelled");
            if (!job.Started) throw new RfcAbapClassicException("TIMEOUT_READ_DATA", $"Batch job {number} has not started yet");
            var done = job.Done;
            if (job.Packets.TryDequeue(out var packet))
            {
                AppendLines(f.GetTable(job.TableName), "DATA", packet);
                job.Sent += packet.Count;
                return;
            }
            if (!done) throw new RfcAbapClassicException("TIMEOUT_READ_MEMORY", $"No data of job {number} in memory yet");
            f.SetValue("EOF", "X");
            f.SetValue("ROWS", job.Sent);
            _jobs.TryRemove(number, out _);
        }

        private void SelectWideField(IRfcFunction f)
        {
            ((RfcTable)f.GetTable("ROWDATA")).Clear();
            var table = Table(f.GetString("TABNAME")) ?? throw new RfcAbapClassicException("TABLE_NOT_FOUND", $"Table {f.GetString("TABNAME")} is not known");
            var wide = f.GetString("FIELDNAME");
            var keys = f.GetTable("FIELDS").Select(r => r.GetString("FIELDNAME")).Where(n => n != wide).ToList();
            if (f.GetString("MODE") == "M")
            {
                FillFieldList(f.GetTable("KEYFIELDS"), keys.Select(k => table.LineType.Fields.FirstOrDefault(c => c.Name == k)
                    ?? throw new RfcAbapClassicException("FIELD_NOT_FOUND", $"Field {k} is not in table {table.LineType.Name}")));
                return;
            }
            var query = OpenSql.Run(this, SqlText(f.GetTable("SQL")));
            int Column(string name) => query.Columns.FindIndex(c => c.Name == name) is var i && i >= 0 ? i
                : throw new RfcAbapClassicException("FIELD_NOT_FOUND", $"Field {name} is not selected");
            var keyColumns = keys.Select(Column).ToList();
            var wideColumn = Column(wide);
            FillFieldList(f.GetTable("KEYFIELDS"), keyColumns.Select(i => query.Columns[i]));
            ClearDataTables(f);
            var tableName = DataTable(keyColumns.Sum(i => query.Columns[i].OutputLength));
            AppendLines(f.GetTable(tableName), "LINE", query.Rows.Select(row =>
                string.Concat(keyColumns.Select(i => query.Columns[i].Format(row[i]).PadRight(query.Columns[i].OutputLength)))));
            var rowData = f.GetTable("ROWDATA");
            for (var r = 0; r < query.Rows.Count; r++)
            {
                var text = query.Columns[wideColumn].Format(query.Rows[r][wideColumn]);
                for (var at = 0; at == 0 || at < text.Length; at += WideChunk)
                {
                    rowData.Append();
                    rowData.SetValue("ROW_ID", r + 1);
                    rowData.SetValue("LINE", text.Substring(at, Math.Min(WideChunk, text.Length - at)));
                }
            }
            f.SetValue("TABLENAME", tableName);
            f.SetValue("ROWS", query.Rows.Count);
        }

        private void CallBexQuery(IRfcFunction f)
        {
            var name = f.GetString("QUERY_NAME");
            var provider = f.GetString("INFOPROVIDER");
            var definition = Rows("/QTQVC/QUERIES", r => r.GetString("QUERY_NAME") == name
                                                         && (provider.Length == 0 || r.GetString("INFOPROVIDER") == provider)).ToList();
            if (definition.Count == 0) throw new RfcAbapClassicException("QUERY_NOT_FOUND", $"Query {name} on {provider} does not exist");
            if (f.GetString("MODE") == "M")
            {
                foreach (var (kind, tableName) in new[] { ("D", "QUERY_DIMENSIONS"), ("M", "QUERY_MEASURES") })
                {
                    var table = f.GetTable(tableName);
                    ((RfcTable)table).Clear();
                    foreach (var row in definition.Where(r => r.GetString("KIND") == kind))
                    {
                        table.Append();
                        table.SetValue("FIELDNAME", row.GetString("IOBJNM"));
                        table.SetValue("DESCRIPTION", row.GetString("DESCRIPTION"));
                    }
                }
                return;
            }
            var cube = _tables[definition[0].GetString("INFOPROVIDER")];
            var filters = f.GetTable("QUERY_VARIABLES").Select(v =>
            {
                var variable = definition.FirstOrDefault(r => r.GetString("KIND") == "V" && r.GetString("VNAM") == v.GetString("VNAM"))
                               ?? throw new RfcAbapClassicException("VARIABLE_NOT_FOUND", $"Variable {v.GetString("VNAM")} is not in query {name}");
                var (field, low) = (cube.LineType.IndexOf(variable.GetString("IOBJNM")), v.GetString("LOW"));
                var high = v.GetString("HIGH").Length > 0 ? v.GetString("HIGH") : low;
                return (Func<RfcStructure, bool>)(r => string.CompareOrdinal(r.Format(field), low) >= 0 && string.CompareOrdinal(r.Format(field), high) <= 0);
            }).ToList();
            var dimensions = f.GetTable("QUERY_DIMENSIONS").Select(d => d.GetString("FIELDNAME")).ToList();
            var measures = f.GetTable("QUERY_MEASURES").Select(m => (Field: cube.LineType.IndexOf(m.GetString("FIELDNAME")),
                Units: new[] { m.GetString("CFIELDNAME"), m.GetString("QFIELDNAME") }.Where(u => u.Length > 0).ToList())).ToList();
            if (dimensions.Count + measures.Count == 0) throw new RfcAbapClassicException("NO_FIELDS", "Neither dimensions nor measures requested");
            var keys = dimensions.Concat(measures.SelectMany(m => m.Units)).Distinct().Select(cube.LineType.IndexOf).ToList();
            string Value(IEnumerable<RfcStructure> rows, string field) => rows.First().Format(cube.LineType.IndexOf(field)) + Delimiter;
            var lines = cube.Rows.Where(r => filters.All(filter => filter(r)))
                .GroupBy(r => string.Join(Delimiter, keys.Select(r.Format)))
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => string.Concat(dimensions.Select(d => Value(g, d))) + string.Concat(measures.Select(m =>
                    cube.LineType.Fields[m.Field].Format(g.Sum(r => (decimal)r.Values[m.Field])) + Delimiter
                    + string.Concat(m.Units.Select(u => Value(g, u)))))).ToList();
            var width = lines.Select(l => l.Length).DefaultIfEmpty(0).Max();
            ClearDataTables(f);
            AppendLines(f.GetTable(DataTable(width)), "DATA", lines);
        }

        /// <summary>The background job of a stream: it packs the selected rows into packets of PACKETSIZE.</summary>
        private class StreamJob
        {
            private readonly List<string> _lines;
            private readonly int _packetSize;

            public StreamJob(string tableName, List<string> lines, int packetSize)
            {
                TableName = tableName;
                _lines = lines;
                _packetSize = packetSize;
            }

            public string TableName { get; }
            public ConcurrentQueue<List<string>> Packets { get; } = new ConcurrentQueue<List<string>>();
            public volatile bool Started, Done, Cancelled;
            public int Sent;

            public void Start() => ThreadPool.QueueUserWorkItem(_ =>
            {
                Started = true;
                for (var at = 0; at < _lines.Count && !Cancelled; at += _packetSize)
                    Packets.Enqueue(_lines.Skip(at).Take(_packetSize).ToList());
                Done = true;
            });
        }
    }
}
