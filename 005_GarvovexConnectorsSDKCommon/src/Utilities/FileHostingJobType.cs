namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// Provides an enum representing the type of file hosting job.
    /// </summary>
    internal enum FileHostingJobType
    {
        /// <summary>
        /// Provides FileHostingJobType.None
        /// </summary>
        None,

        /// <summary>
        /// Provides FileHostingJobType.Download
        /// </summary>
        Download,

        /// <summary>
        /// Provides FileHostingJobType.Upload
        /// </summary>
        Upload
    }
}
