/*
 * Converts query-builder table trees into two parallel trees: HierarchicalTableInfo nodes carrying
 * fields and custom properties, and SelectedFieldsInfo nodes listing selected field names and
 * aliases. Both recurse through NestedTables. UpdateTableInfoTableKeys then copies table keys from
 * a SelectedFieldsInfo tree onto a HierarchicalTableInfo tree by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class SelectionMetadataUtils
    {
        public static List<HierarchicalTableInfo> BuildTableInfos(IEnumerable<QueryBuilderInfo> queryBuilderInfos, Dictionary<string, object> customParameters)
        {
            var result = new List<HierarchicalTableInfo>();
            // A null input yields an empty list, which is also how recursion ends at tables
            // without NestedTables.
            if (queryBuilderInfos == null)
            {
                return result;
            }

            foreach (var queryTable in queryBuilderInfos)
            {
                var newTable = BuildHierarchicalTableInfo(queryTable, customParameters);
                result.Add(newTable);
            }
            return result;
        }

        public static HierarchicalTableInfo BuildHierarchicalTableInfo(QueryBuilderInfo queryBuilderInfo, Dictionary<string, object> customParameters)
        {
            var fields = BuildSelectedFields(queryBuilderInfo);


            var tableInfo = new HierarchicalTableInfo(queryBuilderInfo.TableKey, queryBuilderInfo.TableName, "",
                fields, BuildTableInfos(queryBuilderInfo.NestedTables, customParameters));

            // The same customParameters entries go into every table at every depth, since the
            // dictionary is passed unchanged into the nested build; it must not be null here.
            customParameters.ToList().ForEach(kvp => tableInfo.CustomProperties.Add(kvp.Key, kvp.Value));

            return tableInfo;
        }

        public static SelectedFieldsInfo BuildSelectedFieldsInfoHierarchy(this QueryBuilderInfo queryBuilderInfo)
        {

            // The top level lists fields by bare IdentifierName, while nested levels built by
            // BuildTables use each field's FullName.
            return new SelectedFieldsInfo(queryBuilderInfo.TableKey
              , queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName, f.AliasName)),
             BuildTables(queryBuilderInfo.NestedTables)

                );
        }

        public static List<SelectedFieldsInfo> BuildTables(IEnumerable<QueryBuilderInfo> queryBuilderInfos)
        {
            var result = new List<SelectedFieldsInfo>();
            if (queryBuilderInfos == null)
            {
                return result;
            }

            foreach (var queryTable in queryBuilderInfos)
            {
                var fields = BuildSelectedFields(queryTable);
                result.Add(new SelectedFieldsInfo(queryTable.TableKey, fields.Select(f => new SelectedFieldInfo(f.FullName, f.Alias)), BuildTables(queryTable.NestedTables)));
            }
            return result;
        }

        public static IEnumerable<FieldInfo> BuildSelectedFields(this QueryBuilderInfo queryBuilderInfo)
        {
            // The qualified name joins table and identifier, so table "Orders" and field "Id" give
            // "Orders.Id"; the alias is copied across.
            return queryBuilderInfo.Fields.Select(fieldRef => new FieldInfo(fieldRef.DisplayName, $"{queryBuilderInfo.TableName}.{fieldRef.IdentifierName}", null, fieldRef.IdentifierName) { Alias = fieldRef.AliasName });
        }


        public static void UpdateTableInfoTableKeys(HierarchicalTableInfo tableInfo, SelectedFieldsInfo selectFieldsInfo)
        {
            if (tableInfo == null || tableInfo.NestedTables == null || selectFieldsInfo == null || selectFieldsInfo.NestedTables == null)
                return;

            // Nested tables are paired by index and the loop stops at the shorter list, so with
            // three selected nested tables and two table infos only the first two get keys; the
            // root's own key is never changed.
            for (int i = 0; i < selectFieldsInfo.NestedTables.Count; i++)
            {
                if (i == tableInfo.NestedTables.Count)
                {
                    break;
                }
                tableInfo.NestedTables[i].Key = selectFieldsInfo.NestedTables[i].TableKey;
                UpdateTableInfoTableKeys(tableInfo.NestedTables[i], selectFieldsInfo.NestedTables[i]);
            }
        }
    }
}
