using System;
using System.Collections.Generic;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    /// <summary>
    /// Table whose fields and rows come from delegates, so metadata and data are fetched only when
    /// the engine asks for them.
    /// </summary>
    public class DynamicQvxTable : QvxTable
    {
        private QvxField[] fields;

        /// <summary>
        /// Passing null fields means they are loaded on first read through GetFields, which must
        /// then be set.
        /// </summary>
        public DynamicQvxTable(QvxField[] fields = null)
        {
            this.fields = this.Fields = fields;
            HasFieldsPopulated = fields != null;
            this.GetRows = this.GetRows;
        }

        /// <summary>
        /// Gets or sets the Fields
        /// </summary>
        public Func<DynamicQvxTable, QvxField[]> GetFields { get; set; }

        /// <summary>
        /// Gets or sets the Fields
        /// </summary>
        public new QvxField[] Fields
        {
            get
            {
                // Loads and caches the fields once; later reads reuse the cached array without
                // calling GetFields again.
                return this.fields ?? (this.fields = base.Fields = this.GetFields(this));
            }
            set
            {
                base.Fields = value;
            }
        }
       
        /// <summary>
        /// Gets or sets the GetTableRows
        /// </summary>
        public Func<IEnumerable<QvxDataRow>> GetTableRows { get; set; }

        /// <summary>
        /// Gets or sets the GetRows
        /// </summary>
        public new GetRowsHandler GetRows
        {
            get
            {
                // Wraps GetTableRows, so it is resolved only when the rows are requested.
                return () => GetTableRows();
            }
            set
            {
                base.GetRows = value;
            }
        }

        /// <summary>
        /// Gets whether the QvxTable has it's fields populated
        /// </summary>
        public bool HasFieldsPopulated
        {
            get;
            private set;
        }
    }
}
