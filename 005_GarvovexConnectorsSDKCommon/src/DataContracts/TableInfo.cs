using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// This class represents a table description.
    /// </summary>
    [KnownType(typeof(HierarchicalTableInfo))]
    [DataContract, Serializable]
    public class TableInfo : MetadataInfo
    {
        // this is not a disk-persistent field, is client "computable" (client used default), ... 
        [NonSerialized] private ICollection<Property> propertiesList;

        /// Constants /// 

        private const string TableQualiferSeparator = ".";

        /// /// ctor /// ///

        public TableInfo(string tableName, IEnumerable<string> tableQualifiers, FieldInfo[] fields, IEnumerable<Property> tablePropertyList = null, 
            TableLoadProperties loadProperties = null )
        {
            // The assignment order matters: BuildKey reads TableQualifiers and TableName, so both
            // must be set before Key is computed below.
            TableName = tableName;
            // A null qualifier list becomes an empty list, so BuildKey and clients never see null
            // qualifiers.
            TableQualifiers = tableQualifiers != null ? new List<string>(tableQualifiers) : new List<string>();
            Fields = fields;
            LoadProperties = loadProperties;
            // A null fields array marks the fields as not loaded yet; SetFields later sets this to
            // true.
            HasFieldsPopulated = fields != null;
            // The key joins each qualifier and the name with ".". For example qualifiers
            // ["db","dbo"] with name "Orders" give "db.dbo.Orders".
            Key = BuildKey();

            if (tablePropertyList != null)
            {
                // Built only when a list is given; otherwise PropertiesList creates an empty
                // collection the first time it is read.
                propertiesList = new ObservableCollection<Property>(tablePropertyList);
            }
        }

        /// <summary>
        /// Creates a TableInfo object whose fields are not loaded yet.
        /// </summary>
        public TableInfo(string tableName)
            : this(tableName, null, null)
        {
        }

        /// <summary>
        /// Creates a TableInfo object that uses * syntax for dynamic field binding. This will
        /// typically be used in a structured file or REST API (hence less need to define field metadata).
        /// Select options must include support for dynamic field binding/non_indexed/etc.
        /// and GetData command should be implemented accordingly when using this mode. 
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="tableQualifiers"></param>
        public TableInfo(string tableName, IEnumerable<string> tableQualifiers)
            : this(tableName, tableQualifiers, new[] {new FieldInfo("*", string.Empty, null, null)}, null)
        {
            // The single "*" field passed to the chained constructor is a placeholder, so this
            // resets the flag that the chained constructor set to true.
            HasFieldsPopulated = false;
            HasStarSyntaxSpecified = true;
        }

        /// Properties /// 

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "name")]
        public string TableName { get; private set; }

        private string displayName;

        [DataMember(Name = "displayName")]
        public string DisplayName
        {
            // Falls back to TableName while no display name is set; assigning null restores that
            // fallback.
            get { return displayName ?? TableName; }
            set { displayName = value; }
        }

        [DataMember(Name = "tableQualifiers")]
        public IList<string> TableQualifiers { get; private set; }

        [DataMember(Name = "fields")]
        public FieldInfo[] Fields { get; private set; }

        [DataMember(Name = "propertiesList")]
        public ICollection<Property> PropertiesList
        {
            // Lazily creates an empty collection, so this property never returns null even when
            // the backing field was skipped in serialization.
            get
            {
                // client may not need to populate
                return propertiesList ?? (propertiesList = new ObservableCollection<Property>());
            }
        }

        [DataMember(Name = "loadProperties")] 
        public TableLoadProperties LoadProperties { get; set; }

        [DataMember(Name = "hasFieldsPopulated")]
        public bool HasFieldsPopulated { get; private set; }

        [DataMember(Name = "hasStarSyntaxSpecified")]
        public bool HasStarSyntaxSpecified { get; private set; }

        [DataMember(Name = "singleFieldSelectionMode")]
        public bool SingleFieldSelectionMode { get; set; }

        [DataMember(Name = "sortOrder")]
        public int? SortOrder { get; set; }

        public bool HasRawFilter
        {
            get
            {
                // True only when a Raw-type filter has a non-blank clause; every link in the chain
                // is null-checked.
                return (LoadProperties != null && LoadProperties.FilterInfo != null &&
                        LoadProperties.FilterInfo.FilterType == FilterType.Raw &&
                        !String.IsNullOrWhiteSpace(LoadProperties.FilterInfo.FilterClause));
            }
        }

        public string RawFilter
        {
            // Returns an empty string, never null, when there is no usable raw filter.
            get { return HasRawFilter ? LoadProperties.FilterInfo.FilterClause : String.Empty; }
        }

        public void SetFields(IEnumerable<FieldInfo> fields)
        {
            // Makes a fresh array copy of the sequence; a null argument throws.
            Fields = fields.ToArray();
            // Key is not rebuilt here; only the field list and its flag change.
            HasFieldsPopulated = true;
        }

        /// <summary>
        /// Concatenates Qualifiers + TableName to build a table's unique representation.
        /// </summary>
        /// <returns>The tables unique identifier.</returns>
        private string BuildKey()
        {
            string key = string.Empty;
            foreach (var qualifier in TableQualifiers)
            {
                key += string.Format("{0}{1}", qualifier, TableQualiferSeparator);
            }

            key = key + TableName;
            return key;
        }
    }
}
