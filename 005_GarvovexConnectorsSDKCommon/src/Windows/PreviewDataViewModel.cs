/*
 * Runs a query against the source and exposes a few preview rows as a DataTable for a grid.
 * Preview opens a connection, parses the cleaned query, creates a reader and asks it for at most
 * MaxRowCount rows. It then builds a table whose first result row supplies the column headers.
 * Setting PreviewData raises a change notification so bound views refresh.
 */
using System;
using System.Data;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Windows.Models;
using IxroRa.Qvx.QvxLibrary;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    public class PreviewDataViewModel : ViewModelBase
    {
        private readonly ISourceConnectionFactory sourceConnectionFactory;
        private readonly IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory;
        private readonly IQueryParserService queryParserService;
        private DataTable previewData;

        public PreviewDataViewModel(ISourceConnectionFactory sourceConnectionFactory,
                                    IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory,
                                    IQueryParserService queryParserService)
        {
            this.sourceConnectionFactory = sourceConnectionFactory;
            this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
            this.queryParserService = queryParserService;

            // This is the default preview size, which callers may change before calling Preview.
            MaxRowCount = 25;
        }

        public DataTable PreviewData
        {
            get { return this.previewData; }
            set
            {
                // The comparison is by reference, and each Preview builds a new table, so every
                // call raises a notification.
                if (value != this.previewData)
                {
                    this.previewData = value;
                    this.OnPropertyChanged("PreviewData");
                }
            }
        }

        public int MaxRowCount { get; set; }

        /// <summary>
        /// Preview the selected data based on Document's Selection State
        /// </summary>
        /// <param name="connectionProperties">Connection Settings</param>
        /// <param name="query">a SQL-like query</param>
        /// <param name="tableMetadataParameters">Table metadata parameters</param>
        /// <param name="engineCallContext"> </param>
        public void Preview(IConnectionProperties connectionProperties, string query, GetTableMetadataParameters tableMetadataParameters, EngineCallContext engineCallContext)
        {
            // Removes surrounding whitespace and then every trailing semicolon, so " SELECT a FROM
            // t;; " becomes "SELECT a FROM t". A null or blank query passes to the parser
            // unchanged.
            var trimmedQuery = !string.IsNullOrWhiteSpace(query) ? query.Trim().TrimEnd(new[] { ';' }) : query;

            // The connection is disposed when this block ends, after the rows have been copied
            // into the table.
            using (var connection = this.sourceConnectionFactory.Create(connectionProperties))
            {
                var queryDescriptor = queryParserService.Parse(connection, trimmedQuery, engineCallContext, tableMetadataParameters);
                var reader = this.connectorSourceDataReaderFactory.Create(connection, queryDescriptor, null);
                var result = reader.PreviewData(MaxRowCount, engineCallContext);
                PreviewData = this.GetPreviewDataTable(result.Rows);
            }
        }

        private DataTable GetPreviewDataTable(IEnumerable<DataContracts.PreviewDataRow> rows)
        {
            var dataTable = new DataTable();

            int rowNumber = 0;
            foreach (var row in rows)
            {
                // The first row is read as header names, not data: it creates one column per value
                // and adds no row.
                if (rowNumber == 0)
                {
                    int i = 0;
                    foreach (var value in row.Values)
                    {
                        CreateColumn(dataTable, value, ref i);
                    }
                }
                else
                {
                    var newRow = dataTable.NewRow();

                    // Values are placed by position, so a data row with more values than the
                    // header row would run past the last column.
                    for (int i = 0; i < row.Values.Length; i++)
                    {
                        newRow[i] = row.Values[i];
                    }

                    dataTable.Rows.Add(newRow);
                }

                rowNumber++;
            }

            return dataTable;
        }

        /// <summary>
        /// Create the preview column. The name of the column will be its index in the table
        /// and the header will be the actual column name with double underscore if the column name
        /// contains underscore.
        /// </summary>
        /// <param name="table">Preview Datatable</param>
        /// <param name="columnName">Column name</param>
        /// <param name="index">Column index in the table</param>
        private static void CreateColumn(DataTable table, string columnName, ref int index)
        {
            // Index names keep repeated header names from clashing, since a DataTable rejects
            // duplicate column names. PreviewGrid maps each index name back to the caption.
            var column = table.Columns.Add(index.ToString());

            // WPF treats a single underscore in header text as an access-key marker, so "order_id"
            // is stored as "order__id" in order to display one literal underscore.
            columnName = columnName.Replace("_", "__");
            column.Caption = columnName;
            // Advances the caller's counter through ref, so the next value becomes the next
            // column.
            index++;
        }
    }
}
