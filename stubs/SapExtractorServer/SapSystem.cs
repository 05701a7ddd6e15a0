// STAND-IN: this file stands in for the SAP system behind the SAP-side network server, which can't be had here.
// It holds a few extractors, one hierarchy extractor, languages and logical systems in memory, and computes
// each answer from the request: the named extractor's own fields and rows, filtered by the request's
// conditions (SAP select-options: sign I/E, options EQ NE GT LT GE LE BT NB CP NP).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SapExtractorServer
{
    /// <summary>An error that the server reports to the client as a FAILED text message.</summary>
    public class SapException : Exception
    {
        public SapException(string message) : base(message) { }
    }

    /// <summary>A field: DDIC type (CHAR, NUMC, DATS, TIMS, CURR, QUAN), length in characters, selection flag (X = selectable).</summary>
    public class SapField
    {
        public string Name, Type, Selection, Text;
        public int Length;

        public SapField(string name, string type, int length, string selection, string text)
        {
            Name = name; Type = type; Length = length; Selection = selection; Text = text;
        }

        public bool IsNumeric => Type == "NUMC" || Type == "CURR" || Type == "QUAN";

        /// <summary>The type sent in the metadata: amounts go out as CHAR with SAP's trailing minus, which the client turns around.</summary>
        public string WireType => Type == "CURR" || Type == "QUAN" ? "CHAR" : Type;

        /// <summary>The value in its fixed-width slot: NUMC zero-padded, amounts right-aligned with a trailing minus, the rest left-aligned.</summary>
        public string Format(string value)
        {
            if (Type == "NUMC")
                value = value.PadLeft(Length, '0');
            else if (IsNumeric)
                value = (value.StartsWith("-") ? value.Substring(1) + "-" : value).PadLeft(Length);
            return value.PadRight(Length).Substring(0, Length);
        }
    }

    /// <summary>A hierarchy of a hierarchy extractor; each node is { id, parent id (0 = root), info object, node name, text }.</summary>
    public class SapHierarchy
    {
        public string Name, Version, Text, DateTo = "99991231", DateFrom = "19000101";
        public List<string[]> Nodes = new List<string[]>();
    }

    /// <summary>An extractor (DataSource). Hierarchies is null for a transaction or master data extractor.</summary>
    public class SapExtractor
    {
        public string Name, TransferMethod = "T", Delta = "", DeltaText = "";
        public Dictionary<string, string> Texts = new Dictionary<string, string>();
        public List<SapField> Fields = new List<SapField>();
        public List<string[]> Rows = new List<string[]>();
        public List<SapHierarchy> Hierarchies;

        public string TextIn(string language) => Texts.TryGetValue(language, out var t) ? t : Texts["E"];
    }

    /// <summary>One condition of an extraction request.</summary>
    public class SapCondition
    {
        public string Field, Sign, Option, Low, High;
    }

    /// <summary>The in-memory SAP system and the function modules the network server calls.</summary>
    public class SapSystem
    {
        public readonly Dictionary<string, string> Languages = new Dictionary<string, string> { { "E", "English" }, { "D", "German" }, { "F", "French" } };
        public readonly List<string> LogicalSystems = new List<string> { "LS_DEV", "LS_PRD" };
        public readonly List<SapExtractor> Extractors = new List<SapExtractor>();
        /// <summary>Extractor and logical system pairs whose delta was initialised (UPDMODE C).</summary>
        private readonly HashSet<string> _deltaInits = new HashSet<string>();

        /// <summary>Fields of the hierarchy segments E1RSHND (nodes) and E1RSHFT (node texts).</summary>
        public static readonly List<SapField> NodeFields = new List<SapField> {
            new SapField("NODEID", "NUMC", 8, "", "Node ID"), new SapField("INFOOBJECT", "CHAR", 30, "", "InfoObject"),
            new SapField("NODENAME", "CHAR", 32, "", "Node name"), new SapField("TLEVEL", "NUMC", 2, "", "Level"),
            new SapField("LINK", "CHAR", 1, "", "Link"), new SapField("PARENTID", "NUMC", 8, "", "Parent ID"),
            new SapField("CHILDID", "NUMC", 8, "", "First child ID"), new SapField("NEXTID", "NUMC", 8, "", "Next sibling ID"),
            new SapField("DATEFROM", "DATS", 8, "", "Valid from"), new SapField("DATETO", "DATS", 8, "", "Valid to"),
            new SapField("INTERVL", "CHAR", 1, "", "Interval") };
        public static readonly List<SapField> NodeTextFields = new List<SapField> {
            new SapField("INFOOBJECT", "CHAR", 30, "", "InfoObject"), new SapField("NODENAME", "CHAR", 32, "", "Node name"),
            new SapField("TXTSH", "CHAR", 20, "", "Short text") };

        public SapSystem()
        {
            var gl = new SapExtractor { Name = "0FI_GL_4", Delta = "AIE", DeltaText = "After images via extractor" };
            gl.Texts.Add("E", "General Ledger: Line Items");
            gl.Texts.Add("D", "Hauptbuch: Einzelposten");
            gl.Fields.AddRange(new[] {
                new SapField("BUKRS", "CHAR", 4, "X", "Company code"), new SapField("GJAHR", "NUMC", 4, "X", "Fiscal year"),
                new SapField("BELNR", "CHAR", 10, "X", "Accounting document number"), new SapField("BUDAT", "DATS", 8, "X", "Posting date"),
                new SapField("CPUTM", "TIMS", 6, "", "Time of entry"), new SapField("DMBTR", "CURR", 13, "X", "Amount in local currency"),
                new SapField("WAERS", "CHAR", 5, "", "Currency key") });
            AddRows(gl, "1000 2020 0100000001 20200115 093000 1250.00 EUR", "1000 2020 0100000002 20200320 141512 -80.50 EUR",
                "1000 2021 0100000003 20210105 080001 99.00 EUR", "2000 2020 0200000001 20200701 120000 5000.00 USD",
                "2000 2021 0200000002 20210228 170045 -12.50 USD", "3000 2021 0300000001 20211231 235959 0.00 GBP");

            var mat = new SapExtractor { Name = "0MATERIAL_ATTR", TransferMethod = "I" };
            mat.Texts.Add("E", "Material");
            mat.Texts.Add("D", "Material");
            mat.Fields.AddRange(new[] {
                new SapField("MATNR", "CHAR", 18, "X", "Material number"), new SapField("MTART", "CHAR", 4, "X", "Material type"),
                new SapField("MATKL", "CHAR", 9, "X", "Material group"), new SapField("ERSDA", "DATS", 8, "X", "Created on"),
                new SapField("BRGEW", "QUAN", 13, "", "Gross weight"), new SapField("GEWEI", "CHAR", 3, "", "Weight unit") });
            AddRows(mat, "MAT-100 FERT 001 20190312 12.500 KG", "MAT-200 HALB 002 20200101 0.750 KG",
                "MAT-300 ROH 002 20200615 1000.000 G", "PUMP-01 FERT 010 20210402 35.000 KG");

            var std = new SapHierarchy { Name = "CC_STD", Version = "", Text = "Standard hierarchy" };
            AddNodes(std, "1 0 0HIER_NODE H1 Company", "2 1 0HIER_NODE H1_ADMIN Administration", "3 1 0HIER_NODE H1_PROD Production",
                "4 2 0COSTCENTER 0000001000 Management", "5 2 0COSTCENTER 0000001010 Finance", "6 3 0COSTCENTER 0000002000 Assembly");
            var plants = new SapHierarchy { Name = "MY HIER", Version = "A", Text = "Plants" };
            AddNodes(plants, "1 0 0HIER_NODE PLANTS Plants", "2 1 0COSTCENTER 0000003000 Plant Hamburg", "3 1 0COSTCENTER 0000003100 Plant Munich");
            var hier = new SapExtractor { Name = "0COSTCENTER_0101_HIER", Hierarchies = new List<SapHierarchy> { std, plants } };
            hier.Texts.Add("E", "Cost center hierarchy");
            hier.Texts.Add("D", "Kostenstellenhierarchie");

            Extractors.AddRange(new[] { gl, mat, hier });
        }

        private static void AddRows(SapExtractor x, params string[] rows) => x.Rows.AddRange(rows.Select(r => r.Split(' ')));

        private static void AddNodes(SapHierarchy h, params string[] nodes) => h.Nodes.AddRange(nodes.Select(n => n.Split(new[] { ' ' }, 5)));

        private static Dictionary<string, string> Row(params string[] pairs)
        {
            var row = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                row[pairs[i]] = pairs[i + 1];
            return row;
        }

        private void CheckLogicalSystem(string logicalSystem)
        {
            if (logicalSystem.Trim().Length > 0 && !LogicalSystems.Contains(logicalSystem.Trim()))
                throw new SapException($"Logical system {logicalSystem} is not known");
        }

        private SapExtractor Find(string name)
        {
            return Extractors.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? throw new SapException($"Extractor {name} is not activated");
        }

        /// <summary>Calls a function module: the result holds, per table, its rows as column/value pairs.</summary>
        public Dictionary<string, List<Dictionary<string, string>>> Call(string function, IDictionary<string, string> imports)
        {
            string Imp(string name) => imports.TryGetValue(name, out var v) ? v : "";
            var tables = new Dictionary<string, List<Dictionary<string, string>>>();
            switch (function)
            {
                case "/QTQVC/GET_EXTRACTOR_OBJECTS":
                    CheckLogicalSystem(Imp("RLOGSYS"));
                    tables["EXTRACTORTABLE"] = Extractors.Where(x => x.Hierarchies == null).Select(x => Row("TFMETHODE", x.TransferMethod,
                        "OLTPSOURCE", x.Name, "TXTMD", x.TextIn(Imp("LANGU")), "DELTA", x.Delta, "DELTA_DESCR", x.DeltaText)).ToList();
                    tables["HIERARCHYTABLE"] = Extractors.Where(x => x.Hierarchies != null)
                        .Select(x => Row("OLTPSOURCE", x.Name, "TXTMD", x.TextIn(Imp("LANGU")))).ToList();
                    tables["CONNECTORTABLE"] = LogicalSystems.Select(ls => Row("CONNECTOR", ls)).ToList();
                    tables["LANGUAGETABLE"] = Languages.Select(l => Row("SPRAS", l.Key, "SPTXT", l.Value)).ToList();
                    break;
                case "/QTQVC/GET_ACTIVATED_EXTRACTOR":
                    CheckLogicalSystem(Imp("RLOGSYS"));
                    var x1 = Find(Imp("OBJECT"));
                    if (x1.Hierarchies != null)
                        throw new SapException($"{x1.Name} is a hierarchy extractor");
                    tables["FIELDS"] = x1.Fields.Select(f => Row("SELECTION", f.Selection, "FIELDNAME", f.Name, "DESCRP", f.Text)).ToList();
                    break;
                case "RSAP_REMOTE_HIERARCHY_CATALOG":
                    var x2 = Find(Imp("I_CHABASNM"));
                    if (x2.Hierarchies == null)
                        throw new SapException($"{x2.Name} has no hierarchies");
                    // In this stub HCLASS is always 0101 for every hierarchy, whereas SAP's
                    // hierarchy catalog reports each hierarchy's own class.
                    tables["E_T_HIERS"] = x2.Hierarchies.Select(h => Row("HIENM", h.Name, "HCLASS", "0101", "VERSION", h.Version,
                        "TXTSH", h.Text, "DATETO", h.DateTo, "DATEFROM", h.DateFrom)).ToList();
                    break;
                default:
                    throw new SapException($"Function module {function} not found");
            }
            return tables;
        }

        /// <summary>
        /// Runs an extraction: keys are the request's KEY VALUE pairs (EXTRACTOR, UPDMODE, LOGSYS, HIERARCHY, ...).
        /// Returns the fields and the rows (one value per field) that pass the conditions.
        /// </summary>
        public List<string[]> Extract(IDictionary<string, string> keys, IList<SapCondition> conditions, out List<SapField> fields)
        {
            string Key(string name) => keys.TryGetValue(name, out var v) ? v.Trim() : "";
            var x = Find(Key("EXTRACTOR"));
            var mode = Key("UPDMODE").Length > 0 ? Key("UPDMODE") : "F";
            var logicalSystem = Key("LOGSYS");
            CheckLogicalSystem(logicalSystem);
            IEnumerable<string[]> rows = x.Rows;
            fields = x.Fields;
            if (x.Hierarchies != null || mode == "H")
            {
                if (x.Hierarchies == null || mode != "H")
                    throw new SapException($"UPDMODE H needs a hierarchy extractor; {x.Name} needs UPDMODE {(x.Hierarchies == null ? "F" : "H")}");
                // A name with a leading blank comes in brackets: "[ MY HIER]".
                var name = Key("HIERARCHY");
                if (name.StartsWith("[") && name.EndsWith("]"))
                    name = name.Substring(1, name.Length - 2);
                var h = x.Hierarchies.FirstOrDefault(y => string.Equals(y.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)
                                                          && (Key("HIERVERSION").Length == 0 || y.Version == Key("HIERVERSION")))
                        ?? throw new SapException($"Hierarchy {name} {Key("HIERVERSION")} not found for {x.Name}");
                bool texts = Key("HIERTABLE") == "E1RSHFT";
                fields = texts ? NodeTextFields : NodeFields;
                rows = texts ? h.Nodes.Select(n => new[] { n[2], n[3], n[4] }) : h.Nodes.Select(n => NodeRow(h, n));
            }
            else if (mode != "F")
            {
                if (x.Delta.Length == 0 || !new[] { "C", "D", "R" }.Contains(mode))
                    throw new SapException($"Update mode {mode} is not supported by {x.Name}");
                var init = x.Name + "|" + logicalSystem;
                lock (_deltaInits)
                {
                    if (mode == "C")
                        _deltaInits.Add(init);
                    else if (!_deltaInits.Contains(init))
                        throw new SapException($"No delta initialization for {x.Name} and logical system '{logicalSystem}'");
                    else
                        rows = new List<string[]>(); // nothing has changed since the initialization
                }
            }
            var f = fields;
            foreach (var c in conditions)
                if (!f.Any(y => y.Name == c.Field))
                    throw new SapException($"Field {c.Field} is not a field of {x.Name}");
            return rows.Where(r => Passes(f, r, conditions)).ToList();
        }

        /// <summary>A node as an E1RSHND row: level, first child and next sibling come from the parent links.</summary>
        private static string[] NodeRow(SapHierarchy h, string[] n)
        {
            int level = 1;
            for (var p = n; p[1] != "0"; p = h.Nodes.First(y => y[0] == p[1]))
                level++;
            var child = h.Nodes.FirstOrDefault(y => y[1] == n[0]);
            var next = h.Nodes.Skip(h.Nodes.IndexOf(n) + 1).FirstOrDefault(y => y[1] == n[1]);
            return new[] { n[0], n[2], n[3], level.ToString(), "", n[1], child?[0] ?? "0", next?[0] ?? "0", h.DateFrom, h.DateTo, "" };
        }

        /// <summary>Per field: the value matches one I condition (when there are any) and no E condition; all fields must pass.</summary>
        private static bool Passes(List<SapField> fields, string[] row, IList<SapCondition> conditions)
        {
            foreach (var group in conditions.GroupBy(c => c.Field))
            {
                var i = fields.FindIndex(y => y.Name == group.Key);
                var include = group.Where(c => c.Sign == "I").ToList();
                if (group.Any(c => c.Sign != "I" && c.Sign != "E"))
                    throw new SapException($"Sign {group.First(c => c.Sign != "I" && c.Sign != "E").Sign} is not I or E");
                if ((include.Count > 0 && !include.Any(c => Matches(fields[i], row[i], c)))
                    || group.Any(c => c.Sign == "E" && Matches(fields[i], row[i], c)))
                    return false;
            }
            return true;
        }

        private static bool Matches(SapField field, string value, SapCondition c)
        {
            int Cmp(string bound)
            {
                var b = (bound ?? "").Trim();
                if (field.IsNumeric && TryNumber(value, out var v) && TryNumber(b, out var n))
                    return v.CompareTo(n);
                return string.CompareOrdinal(value.Trim(), b);
            }
            switch (c.Option)
            {
                case "EQ": return Cmp(c.Low) == 0;
                case "NE": return Cmp(c.Low) != 0;
                case "GT": return Cmp(c.Low) > 0;
                case "LT": return Cmp(c.Low) < 0;
                case "GE": return Cmp(c.Low) >= 0;
                case "LE": return Cmp(c.Low) <= 0;
                case "BT": return Cmp(c.Low) >= 0 && Cmp(c.High) <= 0;
                case "NB": return !(Cmp(c.Low) >= 0 && Cmp(c.High) <= 0);
                case "CP": return Pattern(c.Low).IsMatch(value.Trim());
                case "NP": return !Pattern(c.Low).IsMatch(value.Trim());
                default: throw new SapException($"Option {c.Option} is not supported");
            }
        }

        private static bool TryNumber(string s, out decimal d) =>
            decimal.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d);

        /// <summary>SAP's CP pattern: * any text, + one character, # takes the next character literally; case is ignored.</summary>
        private static Regex Pattern(string pattern)
        {
            var sb = new StringBuilder("^");
            pattern = (pattern ?? "").Trim();
            for (int i = 0; i < pattern.Length; i++)
            {
                var ch = pattern[i];
                if (ch == '#' && i + 1 < pattern.Length)
                    sb.Append(Regex.Escape(pattern[++i].ToString()));
                else
                    sb.Append(ch == '*' ? ".*" : ch == '+' ? "." : Regex.Escape(ch.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
