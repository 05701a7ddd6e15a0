/*
 * Holds one token produced by Tokenizer: its text, its TokenTypes category and two spacing flags.
 * The parameterless constructor gives an empty Unknown token, which Tokenizer.GetToken returns for
 * an index past the end.
 */
using System;

namespace Garvovex.Connectors.Extractor
{
    internal class AToken
    {
        public AToken() {
            TokenValue = String.Empty;
            TokenType = TokenTypes.Unknown;
            SpaceBefore = false;
            SpaceAfter = false;
        }
        
        public AToken(string s, TokenTypes t) {
            TokenValue = s;
            TokenType = t;
            SpaceBefore = false;
            SpaceAfter = false;
        }

        public string TokenValue;

        public TokenTypes TokenType { get; set; }
        public bool SpaceBefore;
        public bool SpaceAfter;
        /// <summary>
        /// Val() and Type() return TokenValue and TokenType as stored.
        /// </summary>
        public string Val() {
            return TokenValue;
        }
        public TokenTypes Type() {
            return TokenType;
        }
        internal enum TokenTypes {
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
    }
}
