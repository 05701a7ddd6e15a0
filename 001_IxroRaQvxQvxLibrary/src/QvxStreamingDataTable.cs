/*
 * A data table tied to a file path. The private constructor lets the public one hand a new nested
 * QvxStreamingTable to the base constructor before FilePath is stored.
 */
namespace IxroRa.Qvx.QvxLibrary
{
    public class QvxStreamingDataTable : QvxDataTable
    {
        private class QvxStreamingTable : QvxTable
        {
            internal QvxStreamingTable() : base() { }
        }

        public QvxStreamingDataTable(string filePath) : this( new QvxStreamingTable())
        {
            this.FilePath = filePath;
        }

        private QvxStreamingDataTable(QvxStreamingTable table):base(table)
        {
        }

        public string FilePath { get; private set; }
    }
}
