namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Order in which fields are listed in the data selection dialog.
    /// </summary>
    public enum FieldOrder
    {
        /// <summary>
        /// Use the original order of the fields.
        /// </summary>
        OriginalOrder,

        /// <summary>
        /// Order by field label text.
        /// </summary>
        TextOrder
    }
}
