/*
 * Splits an SQL-like query into typed tokens, rebuilds it as width-limited lines, and extracts
 * table names, aliases, column names and a WIDE column. SetQuery prepares the text: it empties
 * lines starting with //, STORE or DROP, trims trailing semicolons and line breaks, and rewrites
 * WIDESELECT and WIDE(col) into plain SELECT and col while remembering the column. Start scans the
 * text with the Find methods in fixed priority and removes commas between SELECT and FROM.
 * SqlGetLines, GetTableName and GetColumnNames read the token list, so they need Start first;
 * GetTableNamesWithAliases reads the prepared text instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvovex.Connectors.SAP
{
    /// <summary>
    /// One lexical unit; String tokens keep their text without quotes, and SqlAddSpaceAndGetVal
    /// adds them back when rendering.
    /// </summary>
    internal class AToken
    {
        public bool SpaceAfter;
        public bool SpaceBefore;
        public string TokenValue;

        /// <summary>
        /// The default token has type Unknown, which GetToken returns for an index at or past the
        /// end and which OpenSQLRule_CheckLineEnd treats as a place where a line may not break.
        /// </summary>
        public AToken()
        {
            TokenValue = String.Empty;
            TokenType = TokenTypes.Unknown;
            SpaceBefore = false;
            SpaceAfter = false;
        }

        public AToken(string s, TokenTypes t)
        {
            TokenValue = s;
            TokenType = t;
            SpaceBefore = false;
            SpaceAfter = false;
        }

        internal enum TokenTypes
        {
            String,
            Digit,
            Equal,
            Special,
            Alphanum,
            Comma,
            Comparison,
            Leftbracket,
            Rightbracket,
            Unknown
        }

        public TokenTypes TokenType { get; set; }

        public string Val()
        {
            return TokenValue;
        }

        public TokenTypes Type()
        {
            return TokenType;
        }

        /// <summary>
        /// Renders the token with a leading space chosen from the previous token's type. Example:
        /// tokens WHERE, F, =, 'X' after an Unknown start render as " WHERE", " F", " = ", "'X'",
        /// giving " WHERE F = 'X'"; commas and other default types get no space.
        /// </summary>
        public string SqlAddSpaceAndGetVal(AToken prevToken)
        {
            var str = String.Empty;
            switch (TokenType)
            {
                case TokenTypes.String:
                    str = "'" + TokenValue + "'";
                    if (prevToken.Type() == TokenTypes.Alphanum) str = " " + str;
                    break;
                case TokenTypes.Equal:
                case TokenTypes.Comparison:
                    str = " " + TokenValue + " ";
                    break;
                case TokenTypes.Digit:
                    if (prevToken.TokenType == TokenTypes.Alphanum)
                        str = " " + TokenValue;
                    else
                        str = TokenValue;
                    break;
                // No space after = or a comparison, since those render with a trailing space
                // already.
                case TokenTypes.Alphanum:
                    if (prevToken.Type() == TokenTypes.Equal || prevToken.Type() == TokenTypes.Comparison)
                    {
                        str = TokenValue;
                        break;
                    }
                    str = " " + TokenValue;
                    break;
                case TokenTypes.Special:
                case TokenTypes.Leftbracket:
                case TokenTypes.Rightbracket:
                    str = " " + TokenValue;
                    break;
                default:
                    str = TokenValue;
                    break;
            }
            return str;
        }
    }

    public class SapTokenize
    {
        /// <summary>
        /// Characters besides letters and digits that may appear inside an identifier.
        /// </summary>
        private readonly string _alphNumStr;
        private readonly string _comparisonStr;
        private readonly string _whiteSpace;
        private bool _done;
        /// <summary>
        /// Scan position in _rawStr; each Find method that consumes text advances it.
        /// </summary>
        private int _rawIndex;
        private string _rawStr;
        private int _textLen;
        internal SapLog Log { get; set; }
        public bool IsWideSelect { get; private set; }
        /// <summary>
        /// Previous token seen by GetTokenVal; it carries the spacing decision from one rendered
        /// token to the next, and SetQuery resets it.
        /// </summary>
        private AToken _prevToken = new AToken();
        private List<AToken> _tokens = new List<AToken>();
        private string _wideSelectColumnName = String.Empty;

        /// <summary>
        /// SetQuery runs before the character-set fields are assigned, which works because it reads
        /// only the query text; a null query becomes an empty one.
        /// </summary>
        public SapTokenize(string str, string alphNumStr = null, string comparisonStr = null, string whiteSpace = null,
            object log = null)
        {
            // SapLog is a single shared instance, so the log argument only takes effect if no
            // instance exists yet.
            Log = log != null ? SapLog.GetInstance(log) : SapLog.GetInstance();
            SetQuery(str);
            _rawIndex = 0;
            _done = false;
            _alphNumStr = alphNumStr ?? "/_~$-";
            _comparisonStr = comparisonStr ?? "<>=";
            _whiteSpace = whiteSpace ?? " \n\t\r";
        }

        public SapTokenize(string alphNumStr = null, string comparisonStr = null, string whiteSpace = null,
            object log = null) :
            this(null, alphNumStr, comparisonStr, whiteSpace, log)
        {
        }

        /// <summary>
        /// Resets all per-query state so one tokenizer can be reused; Start must be called again
        /// afterwards to fill the token list.
        /// </summary>
        public void SetQuery(string str, bool supressException = false)
        {
            _tokens = new List<AToken>();
            _prevToken = new AToken();
            _rawIndex = 0;
            _done = false;
            _wideSelectColumnName = String.Empty;
            if (!String.IsNullOrWhiteSpace(str))
            {
                // Empties each line that begins with //, STORE or DROP in any case, keeping its
                // line break. Example: "SELECT A FROM T;\r\n" becomes "SELECT A FROM T" after the
                // trim.
                str = Regex.Replace(str, @"^(//|STORE|DROP).*$", string.Empty, RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase);
                str = str.TrimEnd(';', '\r', '\n');
            }
            _rawStr = str ?? String.Empty;

            try
            {
                // WIDESELECT anywhere in the text, in any case, marks the query as wide.
                IsWideSelect = !(_rawStr.IndexOf("WIDESELECT", StringComparison.InvariantCultureIgnoreCase) == -1);
                if (IsWideSelect)
                {
                    // The column is read before the rewrite strips the WIDE(...) wrapper. Example:
                    // "WIDESELECT A, WIDE( b ) FROM T" gives column "B" and text "SELECT A, b FROM
                    // T".
                    _wideSelectColumnName = GetWideSelectColumnName();
                    _rawStr = Regex.Replace(_rawStr, @"(?<wide>WIDE)\s*\(\s*(?<field>.+?)\s*\)", "${field}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    _rawStr = Regex.Replace(_rawStr, "WIDESELECT", "SELECT", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                }
            }
            catch (Exception e)
            {
                // With supressException set, a failure such as a second WIDE field is swallowed;
                // the text then keeps its WIDE parts while IsWideSelect stays true.
                if (!supressException)
                {
                    Log.Log.Error("Exception during SapTokenize.SetQuery()!", e);
                    throw;
                }
            }

            _textLen = _rawStr.Length;
        }

        /// <summary>
        /// FindNum is tried first so "-5" becomes a number, then identifiers, whitespace, and
        /// finally single special characters. The loop body is empty because each Find call
        /// advances _rawIndex itself; the loop ends at the end of the text, when _done is set, or
        /// when every Find returns false. Exceptions are rethrown as a plain Exception carrying
        /// only the message.
        /// </summary>
        public void Start()
        {
            try
            {
                while (!_done && _rawIndex < _textLen && (FindNum() || FindAlphaNum() ||
                    FindWhiteSpace() || FindSpecialChars()))
                {
                }
                OpenSQLRule_RemoveCommasIn_SelectFrom();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public int GetTokenCount()
        {
            return (_tokens.Count);
        }

        /// <summary>
        /// Packs rendered tokens into lines of at most maxLineSize characters, breaking only where
        /// OpenSQLRule_CheckLineEnd allows. When a token would overflow at a disallowed break, the
        /// working limit mxsz shrinks by one and packing restarts from the first token of the
        /// current line (bail_cntr), so that line ends earlier; below 2 it gives up. Example with
        /// limit 10: " WHERE" (6) plus " F" (2) fits, " = " would make 11, the break before = is
        /// allowed, so " WHERE F" is emitted and " = " starts the next line.
        /// </summary>
        public List<string> SqlGetLines(int maxLineSize)
        {
            var sql_lines = new List<string>();
            string linestr = string.Empty;
            var tokcnt = GetTokenCount();
            var i = 0;
            var bail_cntr = 0;
            int mxsz = maxLineSize;
            while (i < tokcnt)
            {
                var tokstr = GetTokenVal(i);
                var tokstr_len = tokstr.Length;

                // Checked against the caller's limit, not the shrunken mxsz, so a token that fits
                // maxLineSize never throws here.
                if (tokstr_len > maxLineSize)
                {
                    var ex = "Token too big: [" + tokstr;
                    ex = ex + "], with length: " + tokstr_len.ToString();
                    ex = ex + ", MAX length: " + maxLineSize.ToString();
                    throw new Exception(ex);
                }

                if (linestr.Length + tokstr_len > mxsz)
                {
                    if (OpenSQLRule_CheckLineEnd(i))
                    {
                        sql_lines.Add(linestr);
                        linestr = tokstr;
                        bail_cntr = i++;
                        mxsz = maxLineSize;
                    }
                    else
                    {
                        if ((mxsz = mxsz - 1) < 2)
                            throw new Exception("Cannot add token to line.");

                        i = bail_cntr;
                        linestr = string.Empty;
                    }
                }
                else
                {
                    linestr = linestr + tokstr;
                    i++;
                }
            }
            // The last line is always added, so an empty token list yields one empty string.
            sql_lines.Add(linestr);
            return sql_lines;
        }

        internal AToken GetToken(int index)
        {
            var token = new AToken();
            return index >= _tokens.Count ? token : _tokens[index];
        }

        private void AddToken(AToken.TokenTypes type, string str)
        {
            var tk = new AToken(str, type);
            _tokens.Add(tk);
        }

        private void AddToken(AToken.TokenTypes type, char c)
        {
            string tokenText = null;
            tokenText = tokenText + c.ToString();
            var token = new AToken(tokenText, type);
            _tokens.Add(token);
        }

        /// <summary>
        /// Reads an optional leading minus, digits and at most one '.' or ',' that is directly
        /// followed by a digit. It consumes nothing and returns false when the digits run into a
        /// letter or underscore, leaving "1ABC" to FindAlphaNum. Examples: "-12.5," gives "-12.5"
        /// and stops at the comma; "3,4" gives one token "3,4"; "12." gives "12".
        /// </summary>
        private bool FindNum()
        {
            int index = _rawIndex;
            string tokenText = null;
            var hasDigit = false;
            var decimalCount = 0;
            var numStartIndex = 0;

            if (CheckMatch('-', index))
            {
                index++;
                numStartIndex = 1;
                tokenText += "-";
            }

            while (index < _textLen)
            {
                char ch = _rawStr[index];
                if (char.IsDigit(ch))
                {
                    tokenText += ch.ToString();
                    hasDigit = true;
                    index++;
                }
                else if (hasDigit && (ch == '.' || ch == ','))
                {
                    if (index + 1 < _textLen && decimalCount == 0)
                    {
                        char peekChar = _rawStr[index + 1];
                        if (char.IsDigit(peekChar))
                        {
                            tokenText += ch.ToString();
                            index++;
                            decimalCount++;
                            continue;
                        }
                    }
                    break;
                }
                else if (char.IsLetter(ch) || ch == '_')
                    return false;
                else break;
            }

            // Covers both nothing read and a lone "-"; with the default identifier set that minus
            // is then taken by FindAlphaNum.
            if (tokenText == null || tokenText.Length <= numStartIndex)
                return false;

            AddToken(AToken.TokenTypes.Digit, tokenText);
            // Every consumed character was appended to tokenText, so its length equals the
            // distance scanned.
            _rawIndex += tokenText.Length;
            return true;
        }

        /// <summary>
        /// Reads letters, digits and _alphNumStr characters and upper-cases the result. A '('
        /// directly after a word other than IN is glued onto the token, so "count(" becomes
        /// "COUNT(" while "in(" stays "IN" followed by a bracket token.
        /// </summary>
        private bool FindAlphaNum()
        {
            int index = _rawIndex;
            string tokenText = string.Empty;

            while (index < _textLen)
            {
                char ch = _rawStr[index];
                if (char.IsLetterOrDigit(ch) || !(_alphNumStr.IndexOf(ch) == -1))
                {
                    tokenText += ch.ToString();
                    index++;
                }
                else
                {
                    if (tokenText.Length > 0 && tokenText.ToUpperInvariant() != "IN" && ch == '(')
                    {
                        tokenText += ch.ToString();
                        break;
                    }
                    break;
                }
            }

            if (!(tokenText.Length > 0))
                return false;

            AddToken(AToken.TokenTypes.Alphanum, tokenText.ToUpper(CultureInfo.InvariantCulture));
            // Advances by the length before upper-casing, which is the number of characters read.
            _rawIndex += tokenText.Length;
            return true;
        }

        private bool FindWhiteSpace()
        {
            bool ret = false;
            while (_rawIndex < _textLen)
            {
                if (_whiteSpace.IndexOf(_rawStr[_rawIndex]) == -1)
                {
                    break;
                }

                _rawIndex++;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Last resort in the scan: it consumes at least one character or ends the scan. Quotes of
        /// either kind make a String token up to the next quote of the same kind, with no escape
        /// handling.
        /// </summary>
        private bool FindSpecialChars()
        {
            var curChar = _rawStr[_rawIndex];
            switch (curChar)
            {
                case '"':
                    GetContent('"', _rawIndex + 1);
                    break;
                case '\'':
                    GetContent('\'', _rawIndex + 1);
                    break;
                case '<':
                case '>':
                    GetComparison(curChar, _rawIndex + 1);
                    break;
                case '=':
                    AddToken(AToken.TokenTypes.Equal, curChar);
                    _rawIndex++;
                    break;
                case '(':
                case '[':
                    AddToken(AToken.TokenTypes.Leftbracket, curChar);
                    _rawIndex++;
                    break;
                case ')':
                case ']':
                    AddToken(AToken.TokenTypes.Rightbracket, curChar);
                    _rawIndex++;
                    break;
                case ',':
                    AddToken(AToken.TokenTypes.Comma, curChar);
                    _rawIndex++;
                    break;
                // A NUL character ends the scan; returning false also stops the loop in Start.
                case '\0':
                    _done = true;
                    return false;
                default:
                    AddToken(AToken.TokenTypes.Special, curChar);
                    _rawIndex++;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Rendering depends on _prevToken, so tokens must be requested in order; an index past the
        /// end returns empty and leaves _prevToken unchanged.
        /// </summary>
        private string GetTokenVal(int index)
        {
            if (!(index < _tokens.Count)) return string.Empty;

            var token = _tokens[index];
            var ret = token.SqlAddSpaceAndGetVal(_prevToken);
            _prevToken = token;
            return ret;
        }

        /// <summary>
        /// An unterminated quote, or a quote as the last character, sets _done so the rest of the
        /// text yields no tokens. Example: "'AB'" at position 0 has fromIndex 1, closing quote at
        /// 3, content "AB", and scanning resumes at 4.
        /// </summary>
        private void GetContent(char findCh, int fromIndex)
        {
            if (!(fromIndex < _textLen))
            {
                _done = true;
                return;
            }

            int ix = _rawStr.IndexOf(findCh, fromIndex);
            if (ix == -1)
            {
                _done = true;
                return;
            }

            int count = ix - fromIndex;
            var content = _rawStr.Substring(fromIndex, count);
            AddToken(AToken.TokenTypes.String, content);
            _rawIndex = ix + 1;
        }

        /// <summary>
        /// Joins '&lt;' or '&gt;' with one following character from _comparisonStr, so "&lt;=",
        /// "&lt;&gt;" and "&gt;=" become single tokens; a lone '&lt;' or '&gt;' as the last
        /// character sets _done and adds no token.
        /// </summary>
        private void GetComparison(char curChar, int fromIndex)
        {
            if (!(fromIndex < _textLen))
            {
                _done = true;
                return;
            }

            string tokenText = string.Empty;
            tokenText += curChar.ToString();

            char nextch = _rawStr[fromIndex];
            _rawIndex = fromIndex;
            if (!(_comparisonStr.IndexOf(nextch) == -1))
            {
                tokenText += nextch.ToString();
                _rawIndex++;
            }
            AddToken(AToken.TokenTypes.Comparison, tokenText);
        }

        private bool CheckMatch(char chk, int index)
        {
            if (!(index < _textLen)) return false;

            char curChr = _rawStr[index];
            return (curChr == chk);
        }

        /// <summary>
        /// Drops Comma tokens between each SELECT or SUBSELECT and the next FROM, so column lists
        /// end up separated by spaces only; commas elsewhere, as in IN lists, remain. It enumerates
        /// the old list and removes from a copy, and Remove matches by reference because AToken
        /// does not override Equals.
        /// </summary>
        private void OpenSQLRule_RemoveCommasIn_SelectFrom()
        {
            bool hasHitSelect = false;
            var newTokenList = new List<AToken>(_tokens);
            foreach (var tok in _tokens)
            {
                if (tok.Val() == "SELECT" || tok.Val() == "SUBSELECT")
                    hasHitSelect = true;
                else if (hasHitSelect && tok.Val() == "FROM")
                    hasHitSelect = false;
                else if (hasHitSelect && tok.TokenType == AToken.TokenTypes.Comma)
                    newTokenList.Remove(tok);
            }
            _tokens = newTokenList;
        }

        /// <summary>
        /// A line may not end before a comma or closing bracket, nor right after an opening
        /// bracket, so those stay attached to their neighbours; Unknown tokens past either end also
        /// forbid the break.
        /// </summary>
        private bool OpenSQLRule_CheckLineEnd(int index)
        {
            var previousToken = GetToken(index - 1);
            var curToken = GetToken(index);
            if (previousToken.TokenType == AToken.TokenTypes.Unknown) return false;
            if (curToken.TokenType == AToken.TokenTypes.Unknown) return false;
            if (previousToken.TokenType == AToken.TokenTypes.Leftbracket) return false;
            if (curToken.TokenType == AToken.TokenTypes.Comma) return false;
            if (curToken.TokenType == AToken.TokenTypes.Rightbracket) return false;
            return true;
        }

        /// <summary>
        /// Returns the first token following FROM in the current query.
        /// </summary>
        /// <returns></returns>
        public string GetTableName()
        {
            // Only the first FROM counts; with no FROM, or FROM as the last token, the result is
            // empty.
            bool hasHitFrom = false;
            foreach (var tok in _tokens)
            {
                if (hasHitFrom) return tok.Val();
                if (tok.Val() == "FROM") hasHitFrom = true;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the prepared raw text, so names keep their original case. Maps the first FROM
        /// table and each JOIN table to its alias, or to an empty string without AS; a table
        /// already present keeps its first alias. Example: "SELECT A FROM T1 AS X JOIN T2 AS Y ON
        /// ..." gives T1 to X and T2 to Y.
        /// </summary>
        public Dictionary<string, string> GetTableNamesWithAliases()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Whitespace is required before FROM and after the table name, so a query ending right
            // after the table name yields no FROM entry.
            Regex fromRegex = new Regex(@"\sFROM\s+(?<fromName>[^,\s]+)\s+(AS+\s+(?<fromAlias>[^,\s]+))?", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            Match m = fromRegex.Match(_rawStr);
            if (m.Success) result.Add(m.Groups["fromName"].Value, m.Groups["fromAlias"].Value);

            Regex joinRegex = new Regex(@"JOIN\s+(?<joinName>[^,\s]+)\s+(AS+\s+(?<joinAlias>[^,\s]+))?", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            MatchCollection mc = joinRegex.Matches(_rawStr);
            foreach (Match match in mc)
                if (!result.ContainsKey(match.Groups["joinName"].Value))
                    result.Add(match.Groups["joinName"].Value, match.Groups["joinAlias"].Value);

            return result;
        }

        /// <summary>
        /// Returns the upper-cased, trimmed text inside WIDE(...), or empty when there is none;
        /// more than one WIDE(...) throws. SetQuery calls it before rewriting, and afterwards the
        /// raw text has no WIDE(...) left, so later calls depend on the cached value.
        /// </summary>
        public string GetWideSelectColumnName()
        {
            // Cached after the first non-empty result; SetQuery clears it for a new query.
            if (!String.IsNullOrEmpty(_wideSelectColumnName)) return _wideSelectColumnName;

            var matches = Regex.Matches(_rawStr, @"WIDE\s*\(\s*(?<wideField>.+?)\s*\)", RegexOptions.IgnoreCase);
            if (matches.Count > 1)
                throw new Exception("WIDESELECT queries can only contain one WIDE field!");
            if (matches.Count == 1)
                return _wideSelectColumnName = matches[0].Groups["wideField"].Value.ToUpperInvariant().Trim();
                
            return string.Empty;
        }

        /// <summary>
        /// Parses and returns the column names of the SELECT clause of the current query.
        /// </summary>
        /// <returns></returns>
        public List<string> GetColumnNames()
        {
            // Collects identifier tokens and "*" after SELECT or SUBSELECT up to the first FROM.
            // AS only raises a warning, and the alias after it is still added. Repeats throw,
            // except tokens glued to '(' such as "COUNT(". Example: "SELECT A, B AS X FROM T"
            // gives A, B, X and one warning.
            bool hasHitSelect = false;
            var fieldNames = new List<string>();
            foreach (var tok in _tokens)
            {
                if (tok.Val() == "FROM") return fieldNames;
                if (hasHitSelect && tok.TokenType == AToken.TokenTypes.Alphanum)
                {
                    if (!tok.Val().EndsWith("("))
                        if (fieldNames.Contains(tok.Val()))
                            throw new Exception(String.Format("ERROR parsing query:\n  Duplicate field names not allowed, field name:'{0}'", tok.Val()));
                    if (tok.Val() == "AS")
                        Log.Log.Warn("WARNING parsing query: Using field aliases (AS) is not supported and will not be used. For renaming fields consider using LOAD statement with AS instead.");
                    else
                        fieldNames.Add(tok.Val());
                }
                // "*" arrives as a Special token, so it is added here without the duplicate check.
                if (hasHitSelect && tok.TokenType == AToken.TokenTypes.Special &&
                    tok.Val() == "*") fieldNames.Add(tok.Val());
                if (tok.Val() == "SELECT" || tok.Val() == "SUBSELECT")
                    hasHitSelect = true;
            }
            return fieldNames;
        }
    }
}
