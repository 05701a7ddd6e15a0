/*
 * Parses delimited rows returned from SAP into lists of fields and converts SAP date strings. Both
 * ParseRow overloads take the delimiter from the row's own last two characters or bytes, so each
 * row must end with it. The string overload splits with String.Split. The byte overload scans for
 * the two-byte delimiter in SplitBytes, decodes each field as UTF-8 through
 * GetStringFromSelection, and rejects rows whose field count differs from the expected column
 * count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garvovex.Connectors.SAP
{
    public class SapConvert
    {

        #region Date Conversion
        /// <summary>
        /// The string is expected to be in yyyyMMdd, yyyy-MM-dd or yyyy-MM-ddTHH:mm:ss.fffK format
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime StringToDate(string value)
        {
            // TryParseExact sets result to DateTime.MinValue on failure, so an unparsable or null
            // value returns MinValue rather than throwing.
            DateTime result = DateTime.MinValue;

            if (DateTime.TryParseExact(value, new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fffK" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;

            return result;
        }
        #endregion
        #region Data Handler class

        /// <summary>
        /// Example: a#!b#!#! takes #! as the delimiter, strips it, and splits a#!b#! into a, b and
        /// an empty last field. That field becomes a single space, or an empty string with
        /// removeAllBlanks; a two-character row yields one blank field.
        /// </summary>
        public List<string> ParseRow(string row, bool removeAllBlanks = false)
        {
            if (string.IsNullOrEmpty(row)) return null;
            var rowLength = row.Length;
            if (rowLength < 2) return null;
            var splitAt = row.Substring(rowLength-2);
            row = row.Substring(0,row.Length-2);
            IEnumerable<string> items = row.Split(new[] { splitAt }, StringSplitOptions.None);
            items = items.Select(field =>
            {
                if (string.IsNullOrWhiteSpace(field))
                {
                    if (removeAllBlanks) return string.Empty;
                    return " ";
                }
                return field;
            });

            return items.ToList();
        }

        /// <summary>
        /// Returns null for rows of two bytes or fewer, so unlike the string overload a row of
        /// exactly two bytes gives no fields.
        /// </summary>
        public List<string> ParseRow(byte[] rawBytes, int columnCount) {
            var byteLength = rawBytes.Length;
            if (byteLength <= 2)
            {
                
                return null;
            }

            byte[] splitAt = new byte[2];
            splitAt[0] = rawBytes[byteLength - 2];
            splitAt[1] = rawBytes[byteLength - 1];

            // Example: the bytes of a#!b#! with columnCount 2 give a and b; with any other
            // columnCount the result is null.
            var columns = SplitBytes(rawBytes, columnCount, splitAt);

           return columns;
        }
        
        #endregion

        #region Private

        static List<string> SplitBytes(byte[] input, int maxCols, IList<byte> delim) 
        {
          
            int start = 0;
            int cols = 0;
            List<string> items = new List<string>();

            // After a match, i jumps to end + 1 and the loop increment resumes at end + 2, so the
            // delimiter bytes are never reused as the start of the next pair.
            for (int i = 0; i < input.Length - 1; i++) {
        
                if(input[i] == delim[0] && input[i+1] == delim[1])
                {
                    var end = i;
                 
                    var item = GetStringFromSelection(start, end, input);
                    items.Add(item);
                    cols++;
                    start = end + 2;
                    i = end + 1;
                }
            }
           // Bytes after the last delimiter never become a field; only fields closed by the
           // delimiter count toward maxCols.
           if(cols == maxCols)
               return items;

           return null;
        }


        static string GetStringFromSelection(int startPos, int endPos, IList<byte> input)
        {
            var inputLength = input.Count;
            var selectionLength = endPos - startPos;
            // An empty field, where start equals end, returns an empty string.
            if (startPos < 0 || selectionLength <= 0 || selectionLength > inputLength || endPos >= inputLength)
            {
                return "";
            }
            
            var selectedValue = new byte[selectionLength];
            var index = 0;
            for (var i = (startPos); i < endPos; i++)
            {
                selectedValue[index++] = input[i];
            }
            return Encoding.UTF8.GetString(selectedValue);
        }
        #endregion
    }
}
