using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Source;
using System.IO;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Provides an interface to get information from a source file hosting provider.
    /// </summary>
    public interface IFileStorageProvider
    {
        /// <summary>
        /// Get directory information (files and subdirectories) from a source file hosting provider.
        /// </summary>
        /// <param name="commandContext">Command context.</param>
        /// <param name="connection">Source connection.</param>
        /// <param name="location">Location of directory.</param>
        /// <param name="id">Id of directory -- pass in null for root.</param>
        /// <returns>DirectoryInformation.</returns>
        DirectoryInformation GetDirectoryInfo(ICommandContext commandContext, ISourceConnection connection, string location, string id);

        /// <summary>
        /// Get file information from a source file hosting provider.
        /// </summary>
        /// <param name="commandContext">Command context.</param>
        /// <param name="connection">Source connection.</param>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>FileInformation.</returns>
        FileInformation GetFileInfo(ICommandContext commandContext, ISourceConnection connection, string filePath);

        /// <summary>
        /// Downloads a file using the Source Connection and writes the contents using the Stream passed in.
        /// </summary>
        /// <param name="commandContext">Command context.</param>
        /// <param name="connection">Source connection.</param>
        /// <param name="filePath">Path to the file.</param>
        /// <param name="destinationStream">The output stream</param>
        void DownloadFile(ICommandContext commandContext, ISourceConnection connection, string filePath, Stream destinationStream);
    }
}
