/*
 * Two plain settable data holders with no logic: a field's name, display name and FieldInfo
 * metadata, and a FieldOrder paired with its description text.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    public class SelectBuilderField
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public FieldInfo FieldMetadata { get; set; }
    }
}

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    public class FieldFormatType
    {
        public FieldOrder FieldOrder { get; set; }

        public string FieldOrderDescriprion { get; set; }
    }
}
