namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides which topics to emit for Garvovex.
    /// </summary>
    public enum EmitType
    {
        /// <summary>
        /// Generate all Garvovex and source code comments topics.
        /// </summary>
        All,

        /// <summary>
        /// Don't generate any topics.
        /// </summary>
        None,

        /// <summary>
        /// Generate only Garvovex topics.
        /// </summary>
        GarvovexOnly,

        /// <summary>
        /// Generate only source code comment topics.
        /// </summary>
        SourceOnly
    }
}
