namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// The FieldFormat of a field header: attribute type and number of decimals.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class QvxFieldFormat
    {
        [System.Runtime.Serialization.DataMember(Name = "type")]
        public FieldAttrType Type { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "nDec")]
        public int nDec { get; set; }
    }
}
