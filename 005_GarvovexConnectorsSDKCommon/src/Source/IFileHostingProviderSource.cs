using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Metadata;
using IxroRa.Qvx.QvxLibrary;
using System;
using System.Threading;

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>
    /// Provides an interface to handle uploading and downloading files to a source.
    /// </summary>
    public interface IFileHostingProviderSource
    {
        #region Public Methods
        /// <summary>
        /// Requests a download job with the data source using specified input as a command line parameter for GetData
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio.</param>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="fileName">file name to download from the source</param>
        /// <param name="downloadJobId">job id given back to use for the ReadByteRange calls</param>
        /// <returns>boolean indicating success or failure</returns>
        bool RequestDownloadJob(EngineCallContext engineCallContext, IConnectionProperties connectionProperties, string fileName, out Guid downloadJobId);

        /// <summary>
        /// Requests the upload job.
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio.</param>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="fileName">Name of the file upload job.</param>
        /// <param name="uploadJobId">job id given back to use for the WriteByteRange calls</param>
        /// <returns>boolean indicating success or failure</returns>
        bool RequestUploadJob(EngineCallContext engineCallContext, IConnectionProperties connectionProperties, string fileName, out Guid uploadJobId);

        /// <summary>
        /// Read the remaining amount of bytes from the start to the valid amount read.
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio.</param>
        /// <param name="downloadJobId">job id returned from the RequestJob call</param>
        /// <param name="buffer">The mutable byte array that will hold the data</param>
        /// <param name="startPosition">The start position in the buffer to read into</param>
        /// <param name="bufferSize">The size of bytes to read into</param>
        /// <param name="bytesWritten">number of bytes written</param>
        void ReadByteRange(EngineCallContext engineCallContext, Guid downloadJobId, byte[] buffer, int startPosition, int bufferSize, out int bytesWritten);

        /// <summary>
        /// Write the remaining amount of bytes from the start to the valid amount read.
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio.</param>
        /// <param name="uploadJobId">job id returned from the RequestJob call</param>
        /// <param name="buffer">The mutable byte array that will hold the data</param>
        void WriteByteRange(EngineCallContext engineCallContext, Guid uploadJobId, byte[] buffer);

        /// <summary>
        /// Marks the download or upload job as complete
        /// </summary>
        /// <param name="jobId"> job id returned from the RequestJob call</param>
        /// <param name="error">indicates if there was an error during the writes</param>
        /// <param name="cancellationToken">For cancelling the job</param>
        void JobComplete(Guid jobId, bool error, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the directory information.
        /// </summary>
        /// <param name="engineCallContext">EngineCallContext containing options and VisualStudio.</param>
        /// <param name="connectionProperties">Properties containing current connection information.</param>
        /// <param name="location">mandatory file path to use for the containing drive/folder/document for the directory</param>
        /// <param name="id">Optional id of directory</param>
        /// <returns>DirectoryInformation of file(s) hosted by provider.</returns>
        DirectoryInformation GetDirectoryInfo(EngineCallContext engineCallContext, IConnectionProperties connectionProperties, string location, string id);
        #endregion
    }
}
