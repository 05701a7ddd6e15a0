/*
 * Serves file downloads and uploads over gRPC streams and leaves the storage work to the abstract
 * methods that subclasses supply. In both directions the client stream must send a File item
 * first, which opens a job whose Guid then keys every later byte-range read or write, followed by
 * Chunk items. Download answers one Chunk item by reading consecutive ranges until a short read
 * marks the end, while Upload writes each incoming chunk until the client closes the stream. In
 * both, the finally block calls JobComplete and, unless it returns true or throws, calls the
 * matching Decrement method; cancellation always ends the call with a Cancelled status.
 */
namespace IxroRa.Qvx.QvxLibrary
{
    using Grpc.Core;
    using Garvovex.Proto;
    using IxroRa.Qvx.QvxLibrary.Logging;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class FileHostingProviderBase : IFileHostingProvider
    {
        /// <summary>
        /// Caps the bytes read per response chunk; a Chunk request for 200000 bytes is read in
        /// 65536-byte pieces, one for 1000 bytes in a single 1000-byte piece.
        /// </summary>
        protected long maxChunkSize = 65536;

        public virtual async Task Download(EngineCallContext engineCallContext, IAsyncStreamReader<DownloadRequest> requestStream, IServerStreamWriter<DownloadResponse> responseStream, CancellationToken cancellationToken)
        {
            // Guid.Empty means no job was opened, which makes the finally block skip JobComplete.
            Guid downloadJobId = Guid.Empty;
            // Set by the outer catch blocks and passed to JobComplete so the job is closed as
            // failed.
            bool error = false;

            try
            {
                string fileName = null;
                // Offset of the next read in the job's data, advanced only by bytes actually read.
                long fileStreamPosition = 0;
                int chunkCount = 0;

                // Buffer reused across reads and only reallocated when the requested size changes.
                byte[] byteArray = null;
                int chunkSize = 0;

                while (await requestStream.MoveNext(cancellationToken))
                {
                    DownloadRequest request = requestStream.Current;

                    // The File item opens the job and is acknowledged with an empty Response
                    // before any data is sent.
                    if (request.DataCase == DownloadRequest.DataOneofCase.File)
                    {
                        var file = request.File;
                        fileName = file.Name;

                        var rawConnectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(file.Setup);

                        bool requestSuccess = this.RequestDownloadJob(engineCallContext, rawConnectionInfo, fileName, out downloadJobId);
                        if (!requestSuccess)
                        {
                            string errorMessage = $@"No file metadatas found with user ID: {engineCallContext.UserId}, tenant ID: {engineCallContext.TenantId}, name: {fileName}";
                            throw new RpcException(new Status(StatusCode.NotFound, errorMessage));
                        }

                        // Write acknowledged
                        await responseStream.WriteAsync(new DownloadResponse
                        {
                            Response = new DownloadResponse.Types.Response()
                        });
                    }
                    else if (request.DataCase == DownloadRequest.DataOneofCase.Chunk)
                    {
                        bool isLast = false;
                        // fileName is only set by a File item, so a Chunk item arriving first is
                        // rejected as InvalidArgument.
                        if (fileName == null)
                        {
                            string errorMessage = $"{nameof(DownloadRequest)} stream items not recieved in the correct order.  Recieved a Chunk request before a File request.";
                            throw new RpcException(new Status(StatusCode.InvalidArgument, errorMessage));
                        }

                        try
                        {
                            long dataSize = request.Chunk.Length;
                            // bufferSize is min(Length, maxChunkSize); a Length of 0 gives
                            // chunkSize 0, which skips ReadByteRange and sends one empty chunk
                            // marked Last.
                            int bufferSize = (int)(dataSize > this.maxChunkSize ? this.maxChunkSize : dataSize);

                            // reinitialise byteArray if new buffer size
                            if (byteArray == null || chunkSize != bufferSize)
                            {
                                chunkSize = bufferSize;
                                byteArray = new byte[chunkSize];
                            }

                            // Sends consecutive ranges until a read comes back short, so one Chunk
                            // item streams the file from the current position to its end.
                            while (!isLast)
                            {
                                int bytesWritten;
                               
                                if (chunkSize > 0)
                                {
                                    this.ReadByteRange(engineCallContext, downloadJobId, byteArray, fileStreamPosition, chunkSize, out bytesWritten);

                                    // A short read marks the end: a 150000-byte file at 65536 per
                                    // read gives 65536, 65536, then 18928 flagged Last; a
                                    // 131072-byte file gives two full reads and then a 0-byte read
                                    // sent as an empty Last chunk.
                                    isLast = bytesWritten < chunkSize;
                                }
                                else
                                {
                                    // eg File is 0 bytes or position has moved to end of the available bytes
                                    // we don't expect to get to ReadByteRange when file size is 0, so the below is not needed but is to handle the above comment possibly occuring
                                    bytesWritten = 0;
                                    isLast = true;
                                }

                                // Checked after the read, so bytes just read are dropped and no
                                // chunk is written for them.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                // Limiting the stream to bytesWritten keeps stale bytes left in
                                // the reused buffer out of the chunk.
                                using (var memoryStream = new MemoryStream(byteArray, 0, bytesWritten))
                                {
                                    await responseStream.WriteAsync(new DownloadResponse
                                    {
                                        Chunk = new DownloadResponse.Types.Chunk
                                        {
                                            Data = Google.Protobuf.ByteString.CopyFrom(memoryStream.ToArray()),
                                            Last = isLast
                                        }
                                    });

                                    fileStreamPosition += bytesWritten;
                                    chunkCount++;
                                    QvxLogger.Debug($"gRPC FileHostingProvider - Write Chunk #{chunkCount} Complete (bytes: {memoryStream.Length})");
                                }
                            }
                        }
                        catch (RpcException)
                        {
                            // Rethrown as is so the NotFound or InvalidArgument status is not
                            // replaced by Internal.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = $"Exception in writing response chunk for download: {ex.Message}";
                            QvxLogger.Error(errorMessage, ex);

                            throw new RpcException(new Status(StatusCode.Internal, errorMessage));
                        }

                        // After the Last chunk is written the request stream is not read any
                        // further.
                        if (isLast)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Any other item type, including an unset oneof, is rejected as
                        // InvalidArgument.
                        string errorMessage = $@"Unexpected {nameof(DownloadRequest)} stream item type: {request.DataCase}";
                        throw new RpcException(new Status(StatusCode.InvalidArgument, errorMessage));
                    }
                }
            }
            catch (RpcException)
            {
                error = true;
                throw;
            }
            catch (Exception ex)
            {
                error = true;
                // Non-gRPC failures are logged and reported as Internal so the caller always gets
                // a gRPC status.
                string errorMessage = $"Exception in handling response stream for download: {ex.Message}";
                QvxLogger.Error(errorMessage, ex);

                throw new RpcException(new Status(StatusCode.Internal, errorMessage));
            }
            finally
            {
                // Stays false unless JobComplete returns true or throws; while false, the active
                // download count is decremented in the inner finally.
                var decrement = false;
                try
                {
                    // With no job opened JobComplete is skipped, so the decrement still runs.
                    if (downloadJobId != Guid.Empty)
                    {
                        decrement = this.JobComplete(downloadJobId, error, cancellationToken);
                    }
                }
                catch (RpcException)
                {
                    // Under cancellation the JobComplete failure is swallowed so the Cancelled
                    // status below is what the caller sees.
                    decrement = true;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    decrement = true;
                    QvxLogger.Error($"Unexpected Exception while completing job for download: {ex.Message}", ex);
                }
                finally
                {
                    if (!decrement)
                    {
                        // The error argument is true here even when the transfer itself succeeded.
                        this.DecrementDownloadActiveJob(cancellationToken.IsCancellationRequested, true);
                    }
                }

                // Thrown last, so it replaces any exception already in flight and also a normal
                // completion.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new RpcException(new Status(StatusCode.Cancelled, "The download request was cancelled by the caller"));
                }
            }
        }

        /// <summary>
        /// Same job and cleanup flow as Download, except the File item is not acknowledged and a
        /// single response is returned after the client finishes sending.
        /// </summary>
        public virtual async Task<UploadResponse> Upload(EngineCallContext engineCallContext, IAsyncStreamReader<UploadRequest> requestStream, CancellationToken cancellationToken)
        {
            Guid uploadJobId = Guid.Empty;
            bool error = false;

            try
            {
                string fileName = null;
                int chunkCount = 0;

                // Upload has no Last flag; the loop ends only when the client closes its stream.
                while (await requestStream.MoveNext(cancellationToken))
                {
                    UploadRequest request = requestStream.Current;

                    if (request.DataCase == UploadRequest.DataOneofCase.File)
                    {
                        var file = request.File;
                        fileName = file.Name;

                        var rawConnectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(file.Setup);

                        bool requestSuccess = this.RequestUploadJob(engineCallContext, rawConnectionInfo, fileName, out uploadJobId);
                        if (!requestSuccess)
                        {
                            string errorMessage = $@"No file metadatas found with user ID: {engineCallContext.UserId}, tenant ID: {engineCallContext.TenantId}, name: {fileName}";
                            throw new RpcException(new Status(StatusCode.NotFound, errorMessage));
                        }
                    }
                    else if (request.DataCase == UploadRequest.DataOneofCase.Chunk)
                    {
                        if (fileName == null)
                        {
                            string errorMessage = $"{nameof(UploadRequest)} stream items not recieved in the correct order.  Recieved a Chunk request before a File request.";
                            throw new RpcException(new Status(StatusCode.InvalidArgument, errorMessage));
                        }

                        try
                        {
                            // WriteByteRange gets no offset, so the data is written in the order
                            // the chunks arrive, and chunk size is not limited here.
                            this.WriteByteRange(engineCallContext, uploadJobId, request.Chunk.Data.ToByteArray());

                            chunkCount++;

                            QvxLogger.Debug($"gRPC FileHostingProvider - Read Chunk #{chunkCount} Complete (bytes: {request.Chunk.Data.Length})");
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = $"Exception in reading response chunk for upload: {ex.Message}";
                            QvxLogger.Error(errorMessage, ex);

                            throw new RpcException(new Status(StatusCode.Internal, errorMessage));
                        }
                    }
                    else
                    {
                        string errorMessage = $@"Unexpected {nameof(UploadRequest)} stream item type: {request.DataCase}";
                        throw new RpcException(new Status(StatusCode.InvalidArgument, errorMessage));
                    }
                }
            }
            catch (RpcException)
            {
                error = true;
                throw;
            }
            catch (Exception ex)
            {
                error = true;
                string errorMessage = $"Exception in handling response stream for upload: {ex.Message}";
                QvxLogger.Error(errorMessage, ex);

                throw new RpcException(new Status(StatusCode.Internal, errorMessage));
            }
            finally
            {
                // Same rule as in Download: false leads to DecrementUploadActiveJob in the inner
                // finally.
                var decrement = false;
                try
                {
                    if (uploadJobId != Guid.Empty)
                    {
                        decrement = this.JobComplete(uploadJobId, error, cancellationToken);
                    }
                }
                catch (RpcException)
                {
                    // A JobComplete RpcException is dropped under cancellation so the Cancelled
                    // status is thrown instead.
                    decrement = true;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    decrement = true;
                    QvxLogger.Error($"Unexpected Exception while completing job for upload: {ex.Message}", ex);
                }
                finally
                {
                    if (!decrement)
                    {
                        this.DecrementUploadActiveJob(cancellationToken.IsCancellationRequested, true);
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    throw new RpcException(new Status(StatusCode.Cancelled, "The upload request was cancelled by the caller"));
                }
            }

            // Reached only when the stream ended without error and without cancellation.
            return new UploadResponse();
        }

        /// <summary>
        /// Returning false makes the caller fail with NotFound; the returned Guid keys every later
        /// call for the job.
        /// </summary>
        public abstract bool RequestDownloadJob(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName, out Guid downloadJobId);
        public abstract bool RequestUploadJob(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName, out Guid uploadJobId);

        /// <summary>
        /// Must fill buffer from startPosition and report the count in bytesWritten; a count below
        /// bufferSize is read as end of data.
        /// </summary>
        public abstract void ReadByteRange(EngineCallContext engineCallContext, Guid downloadJobId, byte[] buffer, long startPosition, int bufferSize, out int bytesWritten);
        public abstract void WriteByteRange(EngineCallContext engineCallContext, Guid duploadJobId, byte[] buffer);

        /// <summary>
        /// Returning true tells the caller the active job count needs no separate decrement.
        /// </summary>
        public abstract bool JobComplete(Guid jobId, bool error, CancellationToken cancellationToken);
        public abstract void DecrementDownloadActiveJob(bool cancel, bool error);
        public abstract void DecrementUploadActiveJob(bool cancel, bool error);

        public abstract Garvovex.Proto.Capabilities GetCapabilities(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo);
        public abstract Garvovex.Proto.FileMeta GetFileMetadata(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName);
        public abstract IEnumerable<Garvovex.Proto.ListItem> GetFileList(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string pathPattern);
    }
}
