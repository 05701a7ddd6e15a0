/*
 * Describes a query against a source: its text, the target table name, whether star syntax was
 * used, and the tables and fields it yields. Each static factory builds through the public
 * constructor, which starts with empty Fields and Tables lists, then fills them its own way.
 * Single-table descriptors build one TableInfo from the name and fields, multi-table ones take
 * ready tables as given, and binary-file ones record a file path instead of any metadata.
 */
using System.Collections.Generic;
using System.Linq;

using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Qvx;

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>
    /// Describes a source query.
    /// </summary>
    public class SourceQueryDescriptor
    {
        public static SourceQueryDescriptor CreateSimpleDescriptor(string sourceQuery)
        {
            return new SourceQueryDescriptor(sourceQuery);
        }

        /// <summary>
        /// A TableInfo is added only when tableName has non-whitespace text, so a blank name gives
        /// a descriptor with fields but no tables, and SingleTableInfo then returns null.
        /// </summary>
        public static SourceQueryDescriptor CreateSingleTableDescriptor(string sourceQuery, string tableName, FieldInfo[] fields = null, IEnumerable<string> tableQualifiers = null, IEnumerable<Property> tableProperties = null, bool starSyntaxSpecified = false, bool metadataLoadedWithData = false)
        {
            var result = new SourceQueryDescriptor(sourceQuery, tableName, starSyntaxSpecified);
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                var tableInfo = new TableInfo(tableName, tableQualifiers, fields, tableProperties, null);
                result.Tables.Add(tableInfo);
            }
            if (fields != null)
            {
                result.Fields.AddRange(fields);
            }
            result.MetadataLoadedWithData = metadataLoadedWithData;

            return result;
        }

        /// <summary>
        /// Unlike the single-table factory, no TableInfo is derived from tableName here; the tables
        /// are added as passed, and null arrays leave the lists empty.
        /// </summary>
        public static SourceQueryDescriptor CreateMultiTableDescriptor(string sourceQuery, string tableName, TableInfo[] tables, FieldInfo[] fields = null, bool starSyntaxSpecified = false)
        {
            var result = new SourceQueryDescriptor(sourceQuery, tableName, starSyntaxSpecified);
            
            if(tables != null)
            {
                result.Tables.AddRange(tables);
            }
            if (fields != null)
            {
                result.Fields.AddRange(fields);
            }

            return result;
        }

        /// <summary>
        /// Binary descriptors carry no fields or tables. IsBinaryData and FilePath have private
        /// setters, so only code inside the class, such as this object initializer, can set them.
        /// </summary>
        public static SourceQueryDescriptor CreateBinaryFileTableDescriptor(string sourceQuery, string filePath, string tableName)
        {
            return new SourceQueryDescriptor(sourceQuery, tableName)
            {
                IsBinaryData = true,
                FilePath = filePath
            };
        }

        #region Properties and members

        public string TableName { get; }
        public string TableQualifiersPath { get; set; }
        public List<FieldInfo> Fields { get; }
        public List<TableInfo> Tables { get; }

        /// <summary>
        /// Returns the first table, or null when Tables is empty; for a multi-table descriptor,
        /// every table after the first is ignored.
        /// </summary>
        public TableInfo SingleTableInfo => Tables.FirstOrDefault();

        public bool HasStarSyntaxSpecified { get; }
        public string SourceQueryText { get; }
        
        public bool MetadataLoadedWithData { get; set; }

        public bool IsBinaryData { get; private set; }
        public string FilePath { get; private set; }

        #endregion

        #region explicit ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceQueryDescriptor"/> class.
        /// </summary>
        /// <param name="sourceQuery">The source query specified by the user.</param>
        /// <param name="tableName">The table name specified in the script.</param>
        /// <param name="starSyntaxSpecified">True if star syntax has been specified by the user. False otherwise.</param>
        public SourceQueryDescriptor(string sourceQuery, string tableName = null, bool starSyntaxSpecified = false)
        {
            this.TableName = tableName;
            this.Fields = new List<FieldInfo>();
            this.Tables = new List<TableInfo>();
            this.HasStarSyntaxSpecified = starSyntaxSpecified;
            this.SourceQueryText = sourceQuery;
        }

        #endregion
    }

}
