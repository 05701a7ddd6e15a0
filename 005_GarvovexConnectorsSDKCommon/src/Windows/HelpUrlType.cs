namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Reasons the Help callback has been invoked.
    /// </summary>
    internal enum HelpUrlType
    {
        /// <summary>
        /// Url type is unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Url type is absolute file path.
        /// </summary>
        AbsoluteFilePath,
        /// <summary>
        /// Url type is file name.
        /// </summary>
        FileName,
        /// <summary>
        /// Url type is absolute URL.
        /// </summary>
        AbsoluteUrl,
        /// <summary>
        /// Url type is relative URL.
        /// </summary>
        RelativeUrl
    }
}
