/*
 * Reads and writes semicolon-separated key=value connection strings. Parse trims the input and one
 * layer of surrounding quotes, then splits it on ';'. Each item is split at its first '=', and by
 * default both sides are decoded. Compose does the reverse: it encodes each key and value and
 * joins the pairs with ';'. Encoding swaps the four delimiter characters and the words UserId and
 * Password for %-codes, so text holding them survives a round trip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxroRa.Qvx.QvxLibrary
{
    public static class ConnectionStringParser
    {
        public const char SeparatorChar = ';';
        public const string SeparatorString = ";";
        private static readonly Dictionary<string, string> EncodingMap;
        private static readonly Dictionary<string, string> DecodingMap;

        static ConnectionStringParser()
        {
            // Each key maps to a distinct code, which DecodingMap relies on when it inverts this
            // table. A new entry needs a code not already used and a matching change to both regex
            // patterns.
            EncodingMap =
                new Dictionary<string, string>
                {
                    {ConnectionStringParser.SeparatorString, "%1"},
                    {"=", "%2"},
                    {"\"", "%3"},
                    {"%", "%%"},
                    {"UserId", "%userid"},
                    {"Password", "%password"}
                };

            DecodingMap = EncodingMap.ToDictionary(x => x.Value, x => x.Key);
        }

        public static string Encode(string val)
        {
            if (val == null) return val;
            // The match is case-sensitive, so 'userid' stays as it is. Example: 'a=b;100%' becomes
            // 'a%2b%1100%%'.
            return Regex.Replace(val, @"[;""=%]|UserId|Password", match => EncodingMap[match.Value]);
        }

        public static string Decode(string val)
        {
            // Matches are taken left to right, so '%%' decodes to one '%' before the next
            // characters are looked at. For example, '%%1' decodes to '%1', not '%;'.
            return Regex.Replace(val, @"%([1-3%]|userid|password)", match => DecodingMap[match.Value]);
        }

        public static IDictionary<string, string> Parse(string input)
        {
            return Parse(input, true);
        }

        /// <summary>
        /// With decode false, keys and values stay as they are written (QvxConnection.ParseConnectionString).
        /// </summary>
        internal static IDictionary<string, string> Parse(string input, bool decode)
        {
            var map = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(input))
                return map;

            // Only quotes at the very ends are stripped. Splitting happens before decoding, so a
            // ';' encoded as %1 inside a value does not split the item.
            input = input.Trim().Trim('"');
            string[] items = input.Split(SeparatorChar);
            foreach (var item in items)
            {
                string k, v;
                if (ConnectionStringParser.TryParseItem(item, out k, out v))
                {
                    // Dictionary.Add throws ArgumentException when a key repeats, so 'A=1;A=2'
                    // fails rather than keeping either value.
                    map.Add(decode ? ConnectionStringParser.Decode(k) : k, decode ? ConnectionStringParser.Decode(v) : v);
                }
            }

            return map;
        }

        private static bool TryParseItem(string item, out string name, out string value)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                name = null;
                value = null;
                return false;
            }

            item = item.Trim();
            // Only the first '=' splits, so 'Key=a=b' gives name 'Key' and value 'a=b'. An empty
            // value, as in 'Key=', is allowed.
            int separation = item.IndexOf('=');
            if (separation >= 0)
            {
                name = item.Substring(0, separation).TrimEnd();
                value = item.Substring(separation + 1).TrimStart();
                return true;
            }

            // A non-blank item with no '=' reaches here, for example the 'b' in 'a=1;b'.
            throw new System.FormatException(string.Format("Parameter \"{0}\" has no value, or a misplaced semicolon.", item));
        }

        public static string Compose(IEnumerable<KeyValuePair<string, string>> map)
        {
            return string.Join(SeparatorString, map.Select(ComposeProperty).ToArray());
        }

        public static string ComposeProperty(KeyValuePair<string, string> kvp)
        {
            return ComposeProperty(kvp, false);
        }

        public static string ComposeProperty(KeyValuePair<string, string> kvp, bool includeSeparator)
        {
            return ComposeProperty(kvp.Key, kvp.Value, includeSeparator);
        }

        public static string ComposeProperty(string key, string value, bool includeSeparator)
        {
            // A null value encodes to null and formats as empty text, so the pair ('K', null)
            // composes to 'K='.
            return string.Format("{0}={1}{2}", Encode(key), Encode(value), includeSeparator ? ConnectionStringParser.SeparatorString : string.Empty);
        }
    }
}
