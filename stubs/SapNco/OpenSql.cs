// Stand-in for the Open SQL of an SAP system, part of the in-memory SAP system behind the SAP .NET
// Connector stand-in: SELECT fields, *, SUM/MIN/MAX/COUNT FROM a table [AS a] [INNER JOIN b [AS b] ON ...]
// [WHERE =, <>, <, >, <=, >=, LIKE, IN, BETWEEN, NOT, AND, OR, brackets] [GROUP BY ...].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Parses one statement by recursive descent over regex tokens, upper-casing all but quoted
    /// literals, and runs it at once. The sources are crossed row by row, each join keeps only the
    /// combinations its ON condition accepts, and WHERE then filters them. Conditions become
    /// delegates over an array holding one row per source, in FROM order. Columns and Rows then
    /// hold plain values, or one row per group when grouping or aggregates are used.
    /// </summary>
    internal class OpenSql
    {
        private static readonly Regex TokenPattern = new Regex(@"'(?:[^']|'')*'|<>|<=|>=|[=<>(),*]|[^\s=<>(),*']+");
        /// <summary>
        /// Open SQL also has AVG; here AVG is not an aggregate but is taken as a column name, so
        /// AVG(f) fails unless a column is named AVG.
        /// </summary>
        private static readonly string[] Aggregates = { "SUM", "MIN", "MAX", "COUNT" };
        private readonly InMemorySystem _system;
        private readonly List<string> _tokens;
        private readonly List<(string Alias, RfcTable Table)> _sources = new List<(string, RfcTable)>();
        private int _pos;

        private OpenSql(InMemorySystem system, string sql)
        {
            _system = system;
            _tokens = TokenPattern.Matches(sql).Cast<Match>()
                .Select(m => m.Value.StartsWith("'") ? m.Value : m.Value.ToUpperInvariant()).ToList();
        }

        internal List<RfcParameterMetadata> Columns { get; private set; }
        internal List<object[]> Rows { get; private set; }

        /// <summary>Runs a SELECT; a statement it can't run raises the module exception SQL_ERROR.</summary>
        internal static OpenSql Run(InMemorySystem system, string sql)
        {
            var query = new OpenSql(system, sql);
            query.Execute();
            return query;
        }

        private static RfcAbapClassicException Error(string message) => new RfcAbapClassicException("SQL_ERROR", message);
        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : string.Empty;
        private string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw Error("Unexpected end of statement");

        private bool Accept(string token)
        {
            if (Peek != token) return false;
            _pos++;
            return true;
        }

        private void Expect(string token)
        {
            if (!Accept(token)) throw Error($"'{token}' expected instead of '{Peek}'");
        }

        private void Execute()
        {
            Expect("SELECT");
            var items = new List<(string Aggregate, string Field)>();
            while (Peek != "FROM")
            {
                var token = Next();
                if (token == ",") continue;
                if (Peek == "(" && Aggregates.Contains(token))
                {
                    Next();
                    items.Add((token, Next()));
                    Expect(")");
                }
                else items.Add((null, token));
            }
            Expect("FROM");
            AddSource();
            var joins = new List<Func<RfcStructure[], bool>>();
            while (Accept("INNER") || Peek == "JOIN")
            {
                Expect("JOIN");
                AddSource();
                Expect("ON");
                joins.Add(Condition());
            }
            Func<RfcStructure[], bool> where = Accept("WHERE") ? Condition() : r => true;
            var groupBy = new List<(int Source, int Field)>();
            if (Accept("GROUP"))
            {
                Expect("BY");
                do groupBy.Add(Resolve(Next())); while (Accept(",") || Peek.Length > 0);
            }
            if (Peek.Length > 0) throw Error($"Unexpected '{Peek}'");

            IEnumerable<RfcStructure[]> rows = _sources[0].Table.Rows.Select(r => new[] { r });
            for (var s = 1; s < _sources.Count; s++)
            {
                var (table, on) = (_sources[s].Table, joins[s - 1]);
                rows = rows.SelectMany(r => table.Rows.Select(x => r.Concat(new[] { x }).ToArray())).Where(on);
            }
            rows = rows.Where(where).ToList();

            var columns = new List<(string Aggregate, int Source, int Field, RfcParameterMetadata Meta)>();
            foreach (var (aggregate, field) in items)
            {
                if (field == "*" && aggregate == null)
                    columns.AddRange(_sources.SelectMany((src, s) => src.Table.LineType.Fields.Select((f, i) => ((string)null, s, i, f))));
                else if (field == "*" && aggregate == "COUNT")
                    columns.Add((aggregate, -1, -1, new RfcParameterMetadata("COUNT(*)", RfcDataType.INT4)));
                else
                {
                    var (s, i) = Resolve(field);
                    var meta = _sources[s].Table.LineType.Fields[i];
                    columns.Add((aggregate, s, i, aggregate == null ? meta : aggregate == "COUNT"
                        ? new RfcParameterMetadata($"COUNT({meta.Name})", RfcDataType.INT4)
                        : new RfcParameterMetadata($"{aggregate}({meta.Name})", meta.DataType, meta.Length, meta.Decimals)));
                }
            }
            Columns = columns.Select(c => c.Meta).ToList();

            if (groupBy.Count == 0 && columns.All(c => c.Aggregate == null))
            {
                Rows = rows.Select(r => columns.Select(c => r[c.Source].Values[c.Field]).ToArray()).ToList();
                return;
            }
            var groups = groupBy.Count == 0 ? new[] { rows.ToList() }.AsEnumerable()
                : rows.GroupBy(r => string.Join("\u0001", groupBy.Select(g => r[g.Source].Format(g.Field)))).Select(g => g.ToList());
            Rows = groups.Where(g => g.Count > 0 || groupBy.Count == 0).Select(g => columns.Select(c =>
            {
                var values = g.Select(r => c.Source < 0 ? null : r[c.Source].Values[c.Field]).ToList();
                switch (c.Aggregate)
                {
                    // Open SQL rejects a plain column that is missing from GROUP BY when
                    // aggregating; this stub instead gives such a column the value from the first
                    // row of its group.
                    case null: return values.FirstOrDefault() ?? c.Meta.Initial();
                    case "COUNT": return values.Count;
                    case "SUM": return c.Meta.Convert(values.Sum(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)));
                    case "MIN": return values.Count == 0 ? c.Meta.Initial() : values.OrderBy(v => v, Comparer<object>.Create(Compare)).First();
                    default: return values.Count == 0 ? c.Meta.Initial() : values.OrderBy(v => v, Comparer<object>.Create(Compare)).Last();
                }
            }).ToArray()).ToList();
        }

        private void AddSource()
        {
            var name = Next();
            var table = _system.Table(name) ?? throw Error($"Table {name} is not known");
            _sources.Add((Accept("AS") ? Next() : name, table));
        }

        private (int Source, int Field) Resolve(string name)
        {
            var parts = name.Split('~');
            for (var s = 0; s < _sources.Count; s++)
            {
                if (parts.Length == 2 && _sources[s].Alias != parts[0]) continue;
                var i = _sources[s].Table.LineType.Fields.FindIndex(f => f.Name == parts.Last());
                if (i >= 0) return (s, i);
            }
            throw Error($"Column {name} is not known");
        }

        private Func<RfcStructure[], bool> Condition()
        {
            var left = Conjunction();
            while (Accept("OR"))
            {
                var (l, r) = (left, Conjunction());
                left = x => l(x) || r(x);
            }
            return left;
        }

        private Func<RfcStructure[], bool> Conjunction()
        {
            var left = Negation();
            while (Accept("AND"))
            {
                var (l, r) = (left, Negation());
                left = x => l(x) && r(x);
            }
            return left;
        }

        private Func<RfcStructure[], bool> Negation()
        {
            if (Accept("NOT"))
            {
                var inner = Negation();
                return x => !inner(x);
            }
            if (!Accept("(")) return Predicate();
            var condition = Condition();
            Expect(")");
            return condition;
        }

        private Func<RfcStructure[], bool> Predicate()
        {
            var left = Operand();
            var not = Accept("NOT");
            if (Accept("LIKE"))
            {
                var pattern = Next();
                var regex = new Regex("^" + Regex.Escape(pattern.Trim('\'')).Replace("%", ".*").Replace("_", ".") + "$");
                return x => not ^ regex.IsMatch(Convert.ToString(left(x), CultureInfo.InvariantCulture).TrimEnd());
            }
            if (Accept("IN"))
            {
                Expect("(");
                var list = new List<Func<RfcStructure[], object>>();
                do list.Add(Operand()); while (Accept(","));
                Expect(")");
                return x => not ^ list.Any(o => Compare(left(x), o(x)) == 0);
            }
            if (Accept("BETWEEN"))
            {
                // The token between the two bounds is skipped without checking that it is AND,
                // which Open SQL requires.
                var (low, _, high) = (Operand(), Next(), Operand());
                return x => not ^ (Compare(left(x), low(x)) >= 0 && Compare(left(x), high(x)) <= 0);
            }
            if (not) throw Error($"LIKE, IN or BETWEEN expected instead of '{Peek}'");
            var op = Next();
            var right = Operand();
            switch (op)
            {
                case "=": case "EQ": return x => Compare(left(x), right(x)) == 0;
                case "<>": case "NE": return x => Compare(left(x), right(x)) != 0;
                case "<": case "LT": return x => Compare(left(x), right(x)) < 0;
                case ">": case "GT": return x => Compare(left(x), right(x)) > 0;
                case "<=": case "LE": return x => Compare(left(x), right(x)) <= 0;
                case ">=": case "GE": return x => Compare(left(x), right(x)) >= 0;
                default: throw Error($"Unknown operator '{op}'");
            }
        }

        private Func<RfcStructure[], object> Operand()
        {
            var token = Next();
            if (token.StartsWith("'"))
            {
                var text = token.Substring(1, token.Length - 2).Replace("''", "'");
                return x => text;
            }
            if (decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                return x => number;
            var (s, i) = Resolve(token);
            return x => x[s].Values[i];
        }

        /// <summary>Text with text, trailing blanks ignored; otherwise as numbers.</summary>
        private static int Compare(object a, object b)
        {
            if (a is string sa && b is string sb) return string.CompareOrdinal(sa.TrimEnd(), sb.TrimEnd());
            try
            {
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                throw Error($"Cannot compare '{a}' with '{b}'");
            }
        }
    }
}
