using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// The rows a source reader returns for a preview, with the source's total row count.
    /// </summary>
    public class PreviewDataResult
    {
        /// <param name="rows">The preview rows, captions first.</param>
        /// <param name="totalRows">The total number of rows in the source; -1 when unknown.</param>
        public PreviewDataResult(IEnumerable<PreviewDataRow> rows, long totalRows = -1)
        {
            Rows = rows;
            TotalRows = totalRows;
        }

        public IEnumerable<PreviewDataRow> Rows { get; private set; }

        public long TotalRows { get; private set; }
    }
}
