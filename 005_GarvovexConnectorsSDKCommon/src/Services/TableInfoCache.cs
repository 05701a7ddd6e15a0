/*
 * Holds the table descriptions for one session and looks them up by key. UpdateCache replaces
 * entries that share a key with incoming ones, then appends the incoming ones. Lookups search the
 * top-level list first, then nested tables of hierarchical entries depth-first. Keys can match
 * either the stored Key or a key rebuilt from the qualifiers and table name. Every public
 * operation except the static key builder throws when caching is disabled. The class is
 * serializable so it can be saved per session, but the session id itself is not saved.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Utilities;
using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Services
{
    [Serializable()]
    public class TableInfoCache
    {
        /// <summary>
        /// Not written to disk, so a cache read back from a file has no session id until its owner
        /// assigns one; it is only used in log messages.
        /// </summary>
        [NonSerialized]
        internal string sessionId;

        /// <summary>
        /// Guards UpdateCache and the key lookup in GetTableInfo.
        /// </summary>
        private readonly object objectLock = new object();

        /// <summary>
        /// A cache created with false still exists, but UpdateCache and both public GetTableInfo
        /// overloads throw InvalidOperationException on it.
        /// </summary>
        public TableInfoCache(bool cachingEnabled = true)
        {
            this.Enabled = cachingEnabled;
        }

        public bool Enabled { get; }

        public IList<TableInfo> TableInfoList { get; private set; }

        /// <summary>
        /// Stays false until the first UpdateCache, even when that call passes no tables.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return this.TableInfoList != null;
            }
        }

        /// <summary>
        /// Example: qualifiers ["db", "dbo"] and table "Orders" give "db.dbo.Orders". A null or
        /// empty qualifier list gives just "Orders".
        /// </summary>
        public static string BuildTableKey(IList<string> tableQualifiers, string tableName)
        {
            if (tableQualifiers == null || !tableQualifiers.Any())
            {
                return tableName;
            }

            return string.Join(".", tableQualifiers) + "." + tableName;
        }

        public void UpdateCache(IEnumerable<TableInfo> tableInfos)
        {
            if (!this.Enabled)
            {
                throw new InvalidOperationException("Caching is disabled!");
            }

            lock (this.objectLock)
            {
                // A cache read back from disk holds its tables in an array, which can't change size.
                if (!(TableInfoList is List<TableInfo>))
                {
                    // Copies the existing entries into a List, starting from an empty array when
                    // there are none yet, so that the removals and the AddRange below can resize
                    // it.
                    TableInfoList = new List<TableInfo>(TableInfoList ?? new TableInfo[0]);
                }

                SdkLogger.Debug($"UpdateCache - TableInfo cache items being added for session {this.sessionId}:");

                // Each incoming table removes at most one existing entry with the same Key, the
                // first match, before all incoming tables are appended.
                tableInfos.ToList().ForEach(ti =>
                {
                    var tableToDelete = this.TableInfoList.FirstOrDefault(t => t.Key == ti.Key);
                    if (tableToDelete != null)
                    {
                        this.TableInfoList.Remove(tableToDelete);
                    }
                });

                // add new tables
                ((List<TableInfo>)this.TableInfoList).AddRange(tableInfos);
            }
        }

        public TableInfo GetTableInfo(string key, bool isSynthesizedKey = false)
        {
            if (!this.Enabled)
            {
                throw new InvalidOperationException("Caching is disabled!");
            }

            if (this.TableInfoList == null)
            {
                return null;
            }

            TableInfo tableInfo;
            lock (this.objectLock)
            {
                // With isSynthesizedKey set, an entry also matches when its qualifiers and table
                // name rebuild to the key, as in BuildTableKey.
                tableInfo = this.TableInfoList.FirstOrDefault(ti => ti.Key == key || (isSynthesizedKey && SynthesizeTableKey(ti) == key));

                if (tableInfo == null)
                {
                    // Retry in hierarchical tables as well
                    foreach (var ti in this.TableInfoList)
                    {
                        // Entries that are not HierarchicalTableInfo become null in the cast, and
                        // the nested search returns null for them. The first nested match in list
                        // order wins.
                        tableInfo = GetTableInfo(ti as HierarchicalTableInfo, key, isSynthesizedKey);
                        if (tableInfo != null)
                        {
                            break;
                        }
                    }

                    if (tableInfo == null)
                    {
                        SdkLogger.Debug($"TableInfo cache miss for session {this.sessionId} and table key {key}");
                    }
                }
            }

            return tableInfo;
        }

        /// <summary>
        /// Builds the qualified key and searches with isSynthesizedKey set, so both stored keys and
        /// rebuilt keys can match.
        /// </summary>
        public TableInfo GetTableInfo(IList<string> tableQualifiers, string tableName)
        {
            if (!this.Enabled)
            {
                throw new InvalidOperationException("Caching is disabled!");
            }

            if (this.TableInfoList == null)
            {
                return null;
            }

            string tableKey = BuildTableKey(tableQualifiers, tableName);

            return GetTableInfo(tableKey, isSynthesizedKey: true);
        }

        /// <summary>
        /// Searches one level of nested tables for a direct match before descending into each
        /// child's own nested tables. Null input or null nesting yields null.
        /// </summary>
        private TableInfo GetTableInfo(HierarchicalTableInfo hierarchicalTableInfo, string key, bool isSynthesizedKey = false)
        {
            TableInfo ret = null;
            if (hierarchicalTableInfo != null && hierarchicalTableInfo.NestedTables != null)
            {
                ret = hierarchicalTableInfo.NestedTables.FirstOrDefault(ti => ti.Key == key || (isSynthesizedKey && SynthesizeTableKey(ti) == key));
                if (ret == null)
                {
                    foreach (var ti in hierarchicalTableInfo.NestedTables)
                    {
                        ret = GetTableInfo(ti, key, isSynthesizedKey);
                        if (ret != null)
                        {
                            break;
                        }
                    }
                }
            }

            return ret;
        }

        private string SynthesizeTableKey(TableInfo ti)
        {
            return BuildTableKey(ti.TableQualifiers, ti.TableName);
        }
    }
}
