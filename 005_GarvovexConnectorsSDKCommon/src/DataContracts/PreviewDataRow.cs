using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// One row of preview data; the first row of a preview holds the captions.
    /// </summary>
    [DataContract]
    public class PreviewDataRow
    {
        public PreviewDataRow(string[] values)
        {
            Values = values;
        }

        [DataMember(Name = "values")]
        public string[] Values { get; private set; }
    }
}
