namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// A table handed from a query to the stream writer: wraps the QvxTable whose header is sent.
    /// </summary>
    public class QvxDataTable
    {
        public QvxDataTable(QvxTable table)
        {
            Table = table;
        }

        internal QvxTable Table { get; private set; }

        public QvxField[] Fields => Table?.Fields;

        public string TableName => Table?.TableName;
    }

    /// <summary>
    /// Element type of a table's row sequence; rows themselves are written by the connector's writer.
    /// </summary>
    public class QvxDataRow
    {
    }
}
