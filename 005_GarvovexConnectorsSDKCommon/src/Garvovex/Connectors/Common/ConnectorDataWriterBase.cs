using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.Qvx;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.Common
{
    /// <summary>
    /// Base of the data writers: keeps per-column lookups of the selected fields (target type,
    /// byte width of QVX_UNKNOWN columns, bit columns). When the field headers are pending
    /// (metadata arrives with the data), writing waits until InitializeFieldMetadata or CancelAsync.
    /// </summary>
    public abstract class ConnectorDataWriterBase : IConnectorDataWriter
    {
        protected ManualResetEventSlim canProcessDataEvent;

        protected QvxFieldType[] typeLookup;

        protected int[] lengthLookup;

        protected bool[] isBitLookup;

        protected ConnectorDataWriterBase(List<QvxField> selectColumnNamesList, bool fieldHeadersPending)
        {
            if (fieldHeadersPending)
            {
                canProcessDataEvent = new ManualResetEventSlim(false);
            }
            else
            {
                BuildLookups(selectColumnNamesList);
            }
        }

        public Exception WriteException { get; protected set; }

        public abstract void Write(BlockingCollection<object[]> sourceDataRows, CancellationToken cancellationToken);

        public virtual void InitializeFieldMetadata(List<QvxField> selectColumnNamesList)
        {
            BuildLookups(selectColumnNamesList);
            canProcessDataEvent?.Set();
        }

        /// <summary>
        /// Releases a write that waits for field headers; the cancelled token ends it.
        /// </summary>
        public virtual void CancelAsync()
        {
            canProcessDataEvent?.Set();
        }

        private void BuildLookups(List<QvxField> fields)
        {
            fields = fields ?? new List<QvxField>();
            typeLookup = fields.Select(f => f.Type).ToArray();
            lengthLookup = fields.Select(f => f.ByteWidth).ToArray();
            isBitLookup = fields.Select(f => (f as ExtendedQvxField)?.SourceType?.IsBit ?? false).ToArray();
        }
    }
}
