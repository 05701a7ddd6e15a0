/*
 * Splits a native extractor query into a flat list of typed tokens. SetQuery stores the text.
 * Start then scans it once from left to right, trying at each position a number, a word, a
 * whitespace run and a single special character, in that order. Callers read the results by index
 * through GetTokenCount, GetToken and GetTokenString. SetQuery does not reset _rawIndex, _done or
 * _tokens, so each instance tokenizes one query. Whitespace produces no token, quoted text becomes
 * a String token without its quotes, and words are upper-cased.
 */
using Garvovex.Connectors.Extractor.DataContracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;

namespace Garvovex.Connectors.Extractor
{
    public class Tokenizer
    {
        private readonly string _alphNumStr;
        private readonly string _comparisonStr;
        private readonly string _whiteSpace;
        /// <summary>
        /// This flag is set by a '\0' character, an unclosed quote, or a quote, '&lt;' or '&gt;' as
        /// the last character. It stops the scan, and any remaining text is dropped.
        /// </summary>
        private bool _done;
        private int _rawIndex;
        private string _rawStr;
        private int _textLen;
        private List<AToken> _tokens = new List<AToken>();
        
        /// <summary>
        /// This field is static, so each constructor overwrites it, and every instance logs to the
        /// logger passed most recently.
        /// </summary>
        private static log4net.ILog _log;
        public Tokenizer(log4net.ILog log = null) {
            _log = log ?? log4net.LogManager.GetLogger("Log");
            _rawIndex = 0;
            _done = false;
            // These characters may appear inside words, so "/BIC/X" and "A-B" each become a single
            // word token.
            _alphNumStr = "/_~$-";
            _comparisonStr = "<>=";
            _whiteSpace = " \n\t\r";
        }

        public void SetQuery(string str) {
            // A null query is treated as empty, and Start then adds no tokens.
            _rawStr = str ?? string.Empty;
            _textLen = _rawStr.Length;
        }

        public string GetTokenString(int index) {
            string s = "";
            if (index >= 0 && index < _tokens.Count)
                s = _tokens[index].Val();
            return s;
        }
        public void Dispose() {
        }
        /// <summary>
        /// The meat of the tokenizer. This tries to match up the various types 
        /// expected in a native query in order to figure out the overall 
        /// structure of the query.
        /// </summary>
        public void Start() {
            try {
                while (!_done && _rawIndex < _textLen) {
                    // The order matters. FindNum runs first so that "-5" becomes a number, while
                    // "-A" falls through to FindAlphaNum. FindSpecialChars always consumes a
                    // character, except on '\0', which sets _done, so the loop never stalls.
                    if (FindNum() || FindAlphaNum() || FindWhiteSpace() || FindSpecialChars()) {}
                }
            }
            catch (Exception ex) {
                // The caller receives a plain Exception carrying only the original message.
                throw new Exception(ex.Message);
            }
        }
        public int GetTokenCount() {
            return _tokens.Count;
        }
        internal AToken GetToken(int index) {
            var t = new AToken();
            // An index at or past the end returns a blank Unknown token instead of throwing.
            return index >= _tokens.Count ? t : _tokens[index];
        }
        private void AddToken(AToken.TokenTypes type, string str) {
            var t = new AToken(str, type);
            _tokens.Add(t);
        }
        private void AddToken(AToken.TokenTypes type, char c) {
            string text = null;
            text += c.ToString();
            var t = new AToken(text, type);
            _tokens.Add(t);
        }
        /// <summary>
        /// Reads an optional minus, then digits with at most one '.' or ',' that is followed by a
        /// digit. For example, "12.5" gives "12.5", and "1,2" gives the single token "1,2".
        /// </summary>
        private bool FindNum() {
            int i = _rawIndex;
            string digStr = null;
            bool isUnsignedNum = false;
            int n = 0;
            int signLength = 0;
            // signLength counts the minus so a lone "-" with no digits is rejected below.
            if (CheckMatch('-', i)) {
                i++;
                signLength = 1;
                digStr += "-";
            }
            while (i < _textLen) {
                char c = _rawStr[i];
                if (char.IsDigit(c)) {
                    digStr += c.ToString();
                    isUnsignedNum = true;
                    i++;
                    continue;
                }
                if (isUnsignedNum && (c == '.' || c == ',')) {
                    if (i + 1 < _textLen && n == 0) {
                        char c2 = _rawStr[i + 1];
                        if (char.IsDigit(c2)) {
                            digStr += c.ToString();
                            i++;
                            n++;
                            continue;
                        }
                    }
                    break;
                }
                // When digits run into a letter or '_', no number is produced, so "12AB" is left
                // for FindAlphaNum to read as one word.
                if (char.IsLetter(c) || c == '_') {
                    return false;
                }
                break;
            }
            // A lone "-" with no digits is rejected here and later read as a word.
            if (digStr == null || digStr.Length <= signLength)
                return false;
            AddToken(AToken.TokenTypes.Digit, digStr);
            // digStr includes the sign, so its length equals the number of characters consumed.
            _rawIndex += digStr.Length;
            return true;
        }
        private bool FindAlphaNum() {
            int index = _rawIndex;
            var alphaNumStr = string.Empty;
            while (index < _textLen) {
                char c = _rawStr[index];
                if (char.IsLetterOrDigit(c) || _alphNumStr.IndexOf(c) != -1) {
                    alphaNumStr += c.ToString();
                    index++;
                }
                else {
                    // A word directly followed by '(' takes the bracket into itself, e.g. "sum("
                    // becomes "SUM(", so no Leftbracket token is produced there.
                    if (alphaNumStr.Length > 0 && c == '(') {
                        alphaNumStr += c.ToString();
                        break;
                    }
                    break;
                }
            }
            if (alphaNumStr.Length <= 0)
                return false;
            // The index advances by the length of the text before upper-casing.
            AddToken(AToken.TokenTypes.Alphanum, alphaNumStr.ToUpper(CultureInfo.InvariantCulture));
            _rawIndex += alphaNumStr.Length;
            return true;
        }
        private bool FindWhiteSpace() {
            bool result = false;
            while (_rawIndex < _textLen) {
                if (_whiteSpace.IndexOf(_rawStr[_rawIndex]) == -1) {
                    break;
                }
                _rawIndex++;
                result = true;
            }
            return result;
        }
        private bool FindSpecialChars() {
            char c = _rawStr[_rawIndex];
            switch (c) {
                // A NUL character sets _done, so the loop ends at that point.
                case '\0':
                    _done = true;
                    return false;
                case '"':
                    GetContent('"', _rawIndex + 1);
                    break;
                case '(':
                case '[':
                    AddToken(AToken.TokenTypes.Leftbracket, c);
                    _rawIndex++;
                    break;
                case ')':
                case ']':
                    AddToken(AToken.TokenTypes.Rightbracket, c);
                    _rawIndex++;
                    break;
                case '\'':
                    GetContent('\'', _rawIndex + 1);
                    break;
                case '<':
                case '>':
                    GetComparison(c, _rawIndex + 1);
                    break;
                case '=':
                    AddToken(AToken.TokenTypes.Equal, c);
                    _rawIndex++;
                    break;
                case ',':
                    AddToken(AToken.TokenTypes.Comma, c);
                    _rawIndex++;
                    break;
                default:
                    AddToken(AToken.TokenTypes.Special, c);
                    _rawIndex++;
                    break;
            }
            return true;
        }
        /// <summary>
        /// Quotes have no escape. For example, "'A''B'" gives two String tokens, "A" and "B".
        /// </summary>
        private void GetContent(char findCh, int fromIndex) {
            int pos;

            // An opening quote as the last character ends the scan with no token.
            if (fromIndex >= _textLen) {
                _done = true;
                return;
            }
            pos = _rawStr.IndexOf(findCh, fromIndex);
            if (pos == -1) {
                _done = true;
                return;
            }
            int len = pos - fromIndex;
            string s = _rawStr.Substring(fromIndex, len);
            AddToken(AToken.TokenTypes.String, s);
            this._rawIndex = pos + 1;
        }
        private void GetComparison(char curChar, int fromIndex) {
            // A '<' or '>' as the last character ends the scan with no token.
            if (fromIndex >= _textLen) {
                this._done = true;
                return;
            }
            string str = String.Empty;
            str += curChar.ToString();
            char c2 = _rawStr[fromIndex];
            _rawIndex = fromIndex;
            // One following character from "<>=" joins the token, giving "<=", "<>", ">=" and also
            // "<<" or "><". Any other character leaves a one-character token.
            if (_comparisonStr.IndexOf(c2) != -1) {
                str += c2.ToString();
                _rawIndex++;
            }
            AddToken(AToken.TokenTypes.Comparison, str);
        }
        private bool CheckMatch(char chk, int index) {
            if (index >= _textLen)
                return false;
            char c = _rawStr[index];
            return c == chk;
        }
    }
}
