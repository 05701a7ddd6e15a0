/*
 * Describes a table that can contain nested child tables, forming a tree whose alias and nested
 * list are data members, while the parent link and key field names are not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{TableName}({Alias})")]
    public class HierarchicalTableInfo : TableInfo
    {
        [DataMember(Name = "nestedTables")]
        public List<HierarchicalTableInfo> NestedTables { get; private set; }

        public string PkFieldName { get; set; }
        public string FkFieldName { get; set; }
        public HierarchicalTableInfo Parent { get; set; }

        [DataMember(Name = "alias")]
        public string Alias { get; set; }

        public HierarchicalTableInfo(string key, string tableName, string alias, IEnumerable<FieldInfo> fields,
            IEnumerable<HierarchicalTableInfo> nestedTables)
            : base(tableName, null, fields != null ? fields.ToArray() : null, null )
        {
            Alias = alias;
            // A null nestedTables stays null rather than becoming an empty list, so readers must
            // check for null.
            NestedTables = nestedTables != null ? nestedTables.ToList() : null;
            // Replaces the key the base constructor built; with no qualifiers passed, that key was
            // just the table name.
            Key = key;
        }

        /// <summary>
        /// Uses a fresh GUID string as the key, so two calls with equal arguments give different
        /// keys.
        /// </summary>
        public HierarchicalTableInfo(string tableName, string alias, IEnumerable<FieldInfo> fields,
            IEnumerable<HierarchicalTableInfo> nestedTables) : 
            this(Guid.NewGuid().ToString(), tableName, alias, fields, nestedTables)
        {
            
        }
    }
}
