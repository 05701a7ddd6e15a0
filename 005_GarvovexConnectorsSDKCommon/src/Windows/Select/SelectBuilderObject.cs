using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Model class representing either a table or a view that can contain hierarchy objects.
    /// </summary>
    public class SelectBuilderObject
    {
        public string ObjectName { get; set; }
        public string ObjectDisplayName { get; set; }
        /// <summary>
        /// Not initialized here, so it stays null until a caller assigns a list.
        /// </summary>
        public IList<SelectBuilderField> Fields { get; set; }

        public TableInfo TableMetadata { get; set; }
    }
}
