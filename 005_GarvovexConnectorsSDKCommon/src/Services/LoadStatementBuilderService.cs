/*
 * Builds a load script statement from a list of fields. Each field name is bracket-quoted only
 * when it is not a plain identifier, and embedded closing brackets are doubled. An alias is chosen
 * per field by position, from aliasNames first and otherwise from aliasPrefix.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Services
{
    public class LoadStatementBuilderService
    {
        private static readonly string _aliasDelimiter = ".";

        /// <summary>
        /// aliasNames is matched to selectedFields by position. A missing, short, or blank entry
        /// falls back to aliasPrefix, and with no prefix either the field gets no alias.
        /// </summary>
        public string Build(
            IEnumerable<FieldInfo> selectedFields,
            IList<string> aliasNames,
            string aliasPrefix = null,
            bool formatWithOneFieldPerLine = true,
            bool addFields = true)
        {
            // Without fields the statement loads every field.
            if (!addFields) return "LOAD *;";

            string loadStatement = string.Empty;

            StringBuilder builder = new StringBuilder();
            int fieldsIndex = 0;

            // Add the load keyword.
            builder.Append("LOAD ");

            // Add all the fields.
            bool firstField = true;
            foreach (var field in selectedFields)
            {
                // Add a comma before every field except for the first one.
                if (firstField)
                {
                    firstField = false;
                }
                else
                {
                    builder.Append(", ");
                    // The separator goes before every field except the first. With one field per
                    // line it is followed by a newline and a tab, which gives "LOAD A, \n\tB;".
                    if (formatWithOneFieldPerLine) { builder.AppendLine(); builder.Append("\t"); }
                }

                builder.Append(GetScriptFieldName(field.Name));

                // Example: fields A and "my field", aliasNames [null, "x"], prefix "p" produce "A
                // as [p.A]" and "[my field] as x". The first gets brackets because "p.A" contains
                // a dot.
                string aliasName = (aliasNames != null && fieldsIndex < aliasNames.Count) ? aliasNames[fieldsIndex] : null;

                if (!string.IsNullOrWhiteSpace(aliasName))
                {
                    builder.Append(string.Format(" as {0}", GetScriptFieldName(aliasName)));
                }
                else if (!string.IsNullOrWhiteSpace(aliasPrefix))
                {
                    // The prefix and the field name are joined with "." before quoting, so the
                    // prefixed alias always ends up bracketed.
                    builder.Append(string.Format(" as {0}", GetScriptFieldName(aliasPrefix + LoadStatementBuilderService._aliasDelimiter + field.Name)));
                }
                fieldsIndex++;
            }

            // Add a semicolon.
            builder.Append(";");

            loadStatement = builder.ToString();

            return loadStatement;
        }

        /// <summary>
        /// Example: "a]b" fails the identifier pattern and becomes "[a]]b]". "Sales_2%" matches the
        /// pattern and is returned unchanged.
        /// </summary>
        public static string GetScriptFieldName(string fieldName)
        {
            if (LoadStatementBuilderService.BracketsRequired(fieldName))
            {
                // If it is a fieldname that contains a bracket character, then we must double this character, to escape it.
                fieldName = fieldName.Replace("]", "]]");
                return string.Format(@"[{0}]", fieldName);
            }

            return fieldName;
        }

        public static bool BracketsRequired(string fieldName)
        {
            // Plain identifiers start with a letter, underscore or percent sign and continue with
            // letters, digits, underscores or percent signs. Anything else, including the empty
            // string, needs brackets.
            Regex regex = new Regex(@"^[a-zA-Z_%][a-zA-Z_0-9%]*$");
            return !regex.IsMatch(fieldName);
        }
    }
}
