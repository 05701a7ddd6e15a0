using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// Utility to parse the load script of a consumer application with a load statement used to load from a file located in a storage bucket provider.
    /// </summary>
    public static class LoadFileStatementParserUtils
    {
        //
        // The regular expresion:
        // group fields: save a copy of the load statement, assumes a simple load statement with * or fields list or single field
        // group filePAth: save a copy of the file path after replacing the lib:// with * (all vault names woul be allowed)
        public const string LoadStatementRegex = @"LOAD\s+(?<fields>.+)\s+FROM\s+\[\s*lib://(?<filePath>.+)\] \s*";
        /// <summary>
        /// Used when the query ends in "]", because the other pattern needs a space after the
        /// bracket.
        /// </summary>
        public const string SimpleLoadStatementRegex = @"LOAD\s+(?<fields>.+)\s+FROM\s+\[\s*lib://(?<filePath>.+)\]";

        /// <param name="query"></param>
        /// <returns>Returns a boolean flag indicating the operation result</returns>
        public static ParseFileInfoResult ExtractFileInfo(string query)
        {
            //
            // Assumes a simple load statement with * or fields list or single field
            // Gets a copy of the load statement and the file path
            Match loadStatementMatch = Regex.Match(Regex.Replace(query, @"[\r\n]", " "), query.EndsWith("]") ? SimpleLoadStatementRegex : LoadStatementRegex, RegexOptions.IgnoreCase);
            if (!loadStatementMatch.Success)
            {
                return new ParseFileInfoResult(false);
            }

            // The groups are greedy, so with two bracketed paths on one line, filePath reaches the
            // last "]".
            string filePath = loadStatementMatch.Groups["filePath"].Value;
            string loadStatement = loadStatementMatch.Groups["fields"].Value;
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            //
            // remove vault or ixrora file sharing path and any regular expresion characters
            int filePathIndex = filePath.IndexOf('/', 1);

            if (filePathIndex != -1)
            {
                //
                // removes <storage>_<guid>/
                filePath = filePath.Substring(filePathIndex);
            }

            return new ParseFileInfoResult(true, filePath, fileName);
        }
    }

    public class ParseFileInfoResult
    {
        public ParseFileInfoResult(bool success, string filePath = null, string fileName = null)
        {
            Success = success;
            FilePath = filePath;
            FileName = fileName;
        }

        public string FilePath { get; private set; }
        public string FileName { get; private set; }
        public bool Success { get; private set; }
    }
}
