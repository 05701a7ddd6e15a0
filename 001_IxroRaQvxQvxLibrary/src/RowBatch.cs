/*
 * Holds one batch of rows; batchSize only sets the list's starting capacity and is not a limit.
 */
using System.Collections.Generic;

namespace IxroRa.Qvx.QvxLibrary
{
    public class RowBatch
    {
        public RowBatch(int batchSize)
        {
            Rows = new List<object[]>(batchSize);
        }

        public List<object[]> Rows { get; private set; }
    }
}
