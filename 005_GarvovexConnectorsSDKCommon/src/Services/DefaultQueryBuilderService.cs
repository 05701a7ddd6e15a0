/*
 * Generates SELECT statements from selected fields, table info and the source's quoting rules.
 * BuildForPreview does the core work: it lists fields, adds qualifiers and the table, appends a
 * raw WHERE filter and lets subclasses append table properties. Build and BuildLoadScriptSelect
 * wrap it, the latter switching the instance's one-field-per-line flag off for the duration of the
 * call to get a single-line statement. BuildQueryDescriptorScript builds its own qualified name
 * with combined-qualifier support, and the remaining virtual members return fixed defaults for
 * subclasses to override.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Service for building a query for a source.
    /// </summary>
    public partial class DefaultQueryBuilderService : IQueryBuilderService
    {
        /// <summary>
        /// Instance state that BuildForPreview reads and BuildInlineLoadScriptSelect flips
        /// temporarily.
        /// </summary>
        private bool _formatWithOneFieldPerLine = true;

        /// <summary>
        /// Uses only the first four arguments and appends ";", so a request with no selected fields
        /// returns just ";".
        /// </summary>
        public virtual string Build(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, bool forQDL = false, bool includeTableLabel = true, IConnectionProperties connectionProperties = null, string connectionName = null)
        {
            return BuildForPreview(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers) + ";";
        }

        /// <summary>
        /// Returns an empty string when no fields are selected, skipping the FROM and WHERE parts
        /// entirely.
        /// </summary>
        public virtual string BuildForPreview(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, int rowsToLoad = -1)
        {
            var queryText = string.Empty;

            if (selectedFieldsInfo.SelectedFieldFullNames.Any())
            {
                var sb = new StringBuilder();

                // Add SQL statement so that it can be copy/pasted into Garvovex as an inline load script. 
                sb.Append("SELECT ");

                // Keeps a separator from appearing before the first field; for fields A, B and C
                // in multi-line mode this gives "SELECT A,", then tab-indented "B," and "C" on
                // their own lines, then "FROM " on a new line.
                var isFirst = true;
                foreach (var selectedField in selectedFieldsInfo.SelectedFieldFullNames)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        if (_formatWithOneFieldPerLine)
                        {
                            sb.Append(",");
                            sb.AppendLine();
                            sb.Append("\t");
                        }
                        else
                        {
                            sb.Append(", ");
                        }
                    }

                    sb.Append(DelimitIfNeeded(selectedField.FieldName, sourceInfoMetadata));
                }

                if (_formatWithOneFieldPerLine)
                {
                    sb.AppendLine();
                }
                else
                {
                    sb.Append(" ");
                }

                sb.Append("FROM ");

                // Each non-empty qualifier is passed through DelimitIfNeeded and followed by a
                // dot; for example ["db", "", "dbo"] with table T gives "db.dbo.T" before any
                // delimiting.
                if (objectQualifiers != null)
                {
                    foreach (var qualifier in objectQualifiers)
                    {
                        if (!string.IsNullOrEmpty(qualifier))
                        {
                            sb.AppendFormat("{0}.", DelimitIfNeeded(qualifier, sourceInfoMetadata));
                        }
                    }
                }

                sb.Append(DelimitIfNeeded(tableInfo.TableName, sourceInfoMetadata));

                var whereClause = GetWhereClause(tableInfo);
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    sb.Append(whereClause);
                }

                // Subclasses get the builder only when there are table properties, after the WHERE
                // clause.
                if (tableInfo.PropertiesList.Count > 0)
                {
                    AddTableProperties(sb, tableInfo.PropertiesList);
                }

                queryText = sb.ToString();
            }

            return queryText;
        }

        /// <summary>
        /// Wraps the single-line form, for example "SQL SELECT A, B FROM T;".
        /// </summary>
        public string BuildLoadScriptSelect(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null)
        {
            return @"SQL " + BuildInlineLoadScriptSelect(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers) + ";";
        }

        /// <summary>
        /// The default generates nothing and returns an empty string.
        /// </summary>
        public virtual string BuildWithGeneratedLoad(IConnectionProperties connectionProperties, SourceInfoMetadata sourceInfoMetadata,
            IEnumerable<GenerateScriptSelectionInfo> generateScriptSelectionInfoList, string queryString , IList<QueryBuilderInfo> queryBuilderInfoList = null, bool forQDL = false)
        {
            return string.Empty;
        }

        /// <summary>
        /// The defaults show the load statement and include it, while table name aliases and custom
        /// load statements stay off.
        /// </summary>
        public virtual bool ShowIncludeLoadStatement(IConnectionProperties connectionProperties)
        {
            return true;
        }

        public virtual bool IncludeLoadStatementDefault(IConnectionProperties connectionProperties)
        {
            return true;
        }

        public virtual bool UseTableNameAlias(IConnectionProperties connectionProperties)
        {
            return false;
        }

        public virtual bool GeneratesCustomLoadStatement(IConnectionProperties connectionProperties)
        {
            return false;
        }

        /// <summary>
        /// Without combining, container "Sample Database", owner "dbo" and table "CUSTOMER" with
        /// '"' delimiters give "Sample Database"."dbo"."CUSTOMER". With combining, the owner and
        /// table stay bare and the whole name is wrapped once, so owner dbo and table CUSTOMER with
        /// [ ] give [dbo.CUSTOMER].
        /// </summary>
        public virtual string BuildQueryDescriptorScript(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, GetFieldMetadataParameters parameters)
        {
            // A null sourceInfoMetadata means no delimiters and no combining.
            var delimiterStart = sourceInfoMetadata != null ? sourceInfoMetadata.DelimiterStart : string.Empty;
            var delimiterEnd = sourceInfoMetadata != null ? sourceInfoMetadata.DelimiterEnd : string.Empty;
            var combineQualifiers = sourceInfoMetadata != null && sourceInfoMetadata.CombineQualifiers;

            var tableQualifier = !string.IsNullOrWhiteSpace(parameters.ContainerName) ? $"{delimiterStart}{parameters.ContainerName}{delimiterEnd}" : string.Empty; //e.g."Sample Database"
            if (!string.IsNullOrWhiteSpace(parameters.OwnerName))
            {
                if (!string.IsNullOrWhiteSpace(tableQualifier))
                {
                    tableQualifier += ".";
                }

                tableQualifier += combineQualifiers ? parameters.OwnerName : $"{delimiterStart}{parameters.OwnerName}{delimiterEnd}"; //e.g."Sample Database"."dbo"
            }

            if (!string.IsNullOrWhiteSpace(parameters.TableName))
            {
                if (!string.IsNullOrWhiteSpace(tableQualifier))
                {
                    tableQualifier += ".";
                }

                tableQualifier += combineQualifiers ? parameters.TableName : $"{delimiterStart}{parameters.TableName}{delimiterEnd}"; //e.g."Sample Database"."dbo".CUSTOMER
            }

            if (combineQualifiers)
            {
                tableQualifier = $"{delimiterStart}{tableQualifier}{delimiterEnd}";
            }

            // A lone "*" field stays unquoted; otherwise every name is wrapped in delimiters and
            // joined with commas and no spaces, for example "A","B".
            var fieldsForQuery = (tableInfo.Fields.Length == 1 && tableInfo.Fields[0].Name == "*")
                ? "*"
                : string.Join(",", tableInfo.Fields.Select(f => delimiterStart + f.Name + delimiterEnd));

            var generatedScript = $"SELECT {fieldsForQuery} FROM {tableQualifier}";

            var whereClause = GetWhereClause(tableInfo);
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                generatedScript += whereClause;
            }

            return generatedScript;
        }

        /// <summary>
        /// The default returns the query unchanged.
        /// </summary>
        public virtual string OverridePropertiesForScript(string query, IConnectionProperties connectionProperties, IList<Property> proeprtiesToOverride)
        {
            return query;
        }

        /// <summary>
        /// Saves the flag and restores it after the call, so later BuildForPreview calls on this
        /// instance go back to their previous formatting.
        /// </summary>
        private string BuildInlineLoadScriptSelect(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null)
        {
            var oldFormatWithOneFieldPerLine = _formatWithOneFieldPerLine;

            _formatWithOneFieldPerLine = false;

            var inlineSelect = BuildForPreview(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers);

            _formatWithOneFieldPerLine = oldFormatWithOneFieldPerLine;

            return inlineSelect;
        }

        /// <summary>
        /// Allow caller to add irregular SQL statements required for a source.
        /// </summary>
        protected virtual void AddTableProperties(StringBuilder sb, IEnumerable<Property> propertiesList)
        {
        }

        /// <summary>
        /// Produces a clause only when HasRawFilter is set; the leading space lets it be appended
        /// straight after the table name, for example " WHERE x &gt; 1".
        /// </summary>
        private string GetWhereClause(TableInfo tableInfo)
        {
            var whereClause = string.Empty;
            if (tableInfo.HasRawFilter)
            {
                whereClause += " WHERE ";

                whereClause += tableInfo.RawFilter;
            }

            return whereClause;
        }
    }
}
