/*
 * Reads a stream in fixed-size blocks and hands each block to a caller's callback on a scheduler
 * capped by maxDegreeOfParallelism, or pulls blocks from a caller's producer and writes them to a
 * stream, optionally overlapping each write with fetching the next block. Both paths can route
 * bytes through a HashStream so the returned CopyResult carries a checksum. Both report progress
 * on a monitor task that is cancelled when any exception escapes. When no hash algorithm is given,
 * each method closes and disposes the caller's stream itself.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GardeNo.IO.FileAccess;
using GardeNo.IO.Hash;
using GardeNo.Progress;
using GardeNo.Threading;
using GardeNo.Utilities;

namespace GardeNo.IO {
    public static class BlockStreamExtension {
        public const string BLOCK_READ_FILE  = "BlockReadFile";
        public const string BLOCK_WRITE_FILE = "BlockWriteFile";

        /// <summary>
        /// Each block gets a new array, so a callback may keep its buffer after returning. The
        /// block number and byte offset let callbacks that run concurrently still place data
        /// correctly; e.g. blockSize 4096 puts block 2 at position 8192. Returns the total byte
        /// count read.
        /// </summary>
        public static CopyResult BlockReadFile(this Stream sourceStream, string sourceFile, int blockSize, BlockReadOperationDelegate blockReadOperation,
            IHashAlgorithm hashAlgorithm = null, int maxDegreeOfParallelism = 1, IProgressMonitor progressMonitor = null) {

            ArgumentChecker.CheckNotNull(sourceStream, "sourceStream");
            ArgumentChecker.CheckNotNull(sourceFile, "sourceFile");

            if (progressMonitor == null) {
                progressMonitor = new DefaultProgressMonitor();
            }

            IProgressMonitorTask progressMonitorTask = progressMonitor.StartTask(BLOCK_READ_FILE, 1, "SourceFile", sourceFile, "ShortPath",
                PathUtilities.GetFileName(PathUtilities.GetShortPath(sourceFile)));
            try {
                LimitedConcurrencyLevelTaskScheduler limitedConcurrencyTaskScheduler = new LimitedConcurrencyLevelTaskScheduler(maxDegreeOfParallelism);
                TaskFactory                          tf                              = new TaskFactory(limitedConcurrencyTaskScheduler);

                long fileLength  = 0;
                int  blockNumber = 0;
                // Starts above zero so the outer loop runs at least once, even on an empty stream.
                int  bytesRead   = int.MaxValue;
                progressMonitorTask.TotalWork = fileLength;
                // Set by any block task that throws; the read loop and the final check rethrow it.
                // Only one exception is kept, and a later failure replaces an earlier one.
                Exception exception = null;

                Task task = null;

                Stream stream = hashAlgorithm == null ? sourceStream : new HashStream(sourceStream, hashAlgorithm);

                try {

                    // Ends once a Read returns 0. When the length is an exact multiple of
                    // blockSize, one extra pass reads nothing and queues a zero-length block: 8192
                    // bytes with blockSize 4096 gives blocks 0 and 1 full and block 2 empty. By
                    // contrast, 5000 bytes gives 4096 and 904 and then stops, because the 0-byte
                    // Read happens inside the second block.
                    while (bytesRead > 0) {
                        if (progressMonitorTask.CancelRequested) {
                            throw new UserCanceledException("Operation canceled by user.");
                        } else if (exception != null) {
                            throw exception;
                        }

                        // Read is called repeatedly because a stream may return fewer bytes than
                        // asked; a block is short only at the end of the stream.
                        byte[] buffer     = new byte[blockSize];
                        int    bufferSize = 0;
                        while (bufferSize < buffer.Length) {
                            bytesRead = stream.Read(buffer, bufferSize, buffer.Length - bufferSize);
                            if (bytesRead <= 0) {
                                break;
                            }

                            bufferSize += bytesRead;
                        }

                        // Per-iteration copies for the lambda; capturing blockNumber or fileLength
                        // directly would let a task see values already advanced by later
                        // iterations.
                        int    currentBlockNumber = blockNumber;
                        byte[] blockBuffer        = buffer;
                        int    blockBufferSize    = bufferSize;
                        long   blockPosition      = fileLength;

                        progressMonitorTask.TotalWork += bufferSize;

                        // Waits on the scheduler's HasCapacity handle before queuing, which ties
                        // the reading pace to the scheduler.
                        limitedConcurrencyTaskScheduler.HasCapacity.WaitOne();
                        task = tf.StartNew(() => {
                            try {
                                blockReadOperation(currentBlockNumber, blockPosition, blockBuffer, blockBufferSize, progressMonitorTask);

                                progressMonitorTask.Worked(blockBufferSize);
                            } catch (Exception e) {
                                exception = e;
                            }
                        });

                        fileLength += bufferSize;
                        blockNumber++;
                    }

                    // Waits for all tasks scheduled.
                    limitedConcurrencyTaskScheduler.AllScheduled.WaitOne();

                    // Waits for the last task scheduled.
                    if (task != null) {
                        // The lambda catches everything, so task failures surface through the
                        // shared exception check below rather than through Wait.
                        task.Wait();
                    }

                    if (exception != null) {
                        throw exception;
                    }

                    stream.Flush();
                    stream.Close();

                    progressMonitorTask.Finish();

                    return new CopyResult(fileLength, null, hashAlgorithm == null ? null : ((HashStream)stream).Hash);
                } finally {
                    // Without a hash algorithm this disposes sourceStream itself.
                    if (stream != null) {
                        stream.Dispose();
                    }
                }
            } catch {
                // Any failure, including user cancellation and callback errors, marks the progress
                // task cancelled and is rethrown unchanged.
                progressMonitorTask.Cancel();

                throw;
            }
        }

        /// <summary>
        /// Calls blockGetOperation with index 0, 1, 2 and so on until it returns null, writing each
        /// block in order. fileSize only feeds progress: a negative value means unknown, and the
        /// total then grows by each block's length. Returns the byte count written.
        /// </summary>
        public static CopyResult BlockWriteFile(this Stream writeFileStream, string targetFile, BlockGetOperationDelegate blockGetOperation, long fileSize = -1,
            IHashAlgorithm hashAlgorithm = null, bool asyncWrite = true, IProgressMonitor progressMonitor = null) {

            ArgumentChecker.CheckNotNull(writeFileStream, "writeFileStream");
            ArgumentChecker.CheckNotNull(targetFile,            "targetFile");
            ArgumentChecker.CheckNotNull(blockGetOperation,     "blockGetOperation");

            if (progressMonitor == null) {
                progressMonitor = new DefaultProgressMonitor();
            }

            IProgressMonitorTask progressMonitorTask = progressMonitor.StartTask(BLOCK_WRITE_FILE, fileSize < 0 ? -1 : fileSize,
                "TargetFile", PathUtilities.GetShortPath(targetFile), "TargetName", PathUtilities.GetFileName(PathUtilities.GetShortPath(targetFile)));
            try {
                Stream stream = hashAlgorithm == null ? writeFileStream : new HashStream(writeFileStream, hashAlgorithm);
                try {
                    if (progressMonitorTask.CancelRequested) {
                        throw new UserCanceledException("Operation canceled by user.");
                    }

                    byte[] buffer          = null;
                    int    lastBytesWritten    = 0;
                    int    blockIndex           = 0;
                    int    bytesWritten;
                    long   totalBytesWritten  = 0;

                    IAsyncResult asyncResult = null;

                    do {
                        buffer = blockGetOperation(blockIndex, out bytesWritten, progressMonitorTask);
                        if (buffer != null) {
                            if (progressMonitorTask.CancelRequested) {
                                throw new UserCanceledException("Operation canceled by user.");
                            }

                            // A negative length from the producer means the whole array is valid;
                            // e.g. a 4096-byte array with length -1 writes 4096 bytes.
                            if (bytesWritten < 0) {
                                bytesWritten = buffer.Length;
                            }

                            totalBytesWritten += bytesWritten;
                            if (fileSize < 0) {
                                progressMonitorTask.TotalWork += bytesWritten;
                            }

                            blockIndex++;

                            // With asynchronous writes, the previous write is ended only after the
                            // next block has been fetched, so fetching overlaps writing and at
                            // most one write is pending. The producer must therefore not hand back
                            // an array the pending write is still using.
                            if (asyncResult != null) {
                                stream.EndWrite(asyncResult);
                                progressMonitorTask.Worked(lastBytesWritten);
                            }
                            lastBytesWritten = bytesWritten;

                            if (asyncWrite) {
                                asyncResult = stream.BeginWrite(buffer, 0, lastBytesWritten, null, null);
                            } else {
                                stream.Write(buffer, 0, lastBytesWritten);
                                progressMonitorTask.Worked(lastBytesWritten);
                            }
                        }
                    } while (buffer != null);

                    // Finish the final asynchronous writing.
                    if (asyncResult != null) {
                        stream.EndWrite(asyncResult);
                        progressMonitorTask.Worked(lastBytesWritten);
                    }

                    stream.Flush();
                    stream.Close();

                    progressMonitorTask.Finish();

                    return new CopyResult(totalBytesWritten, null, hashAlgorithm == null ? null : ((HashStream)stream).Hash);
                } finally {
                    if (stream != null) {
                        stream.Dispose();
                    }
                }
            } catch {
                progressMonitorTask.Cancel();

                throw;
            }
        }

        /// <summary>
        /// Callback for BlockReadFile: gets the block number, its byte offset, the block array and
        /// how many of its bytes are valid. Throwing aborts the read.
        /// </summary>
        public delegate void BlockReadOperationDelegate(int bufferNumber, long readFilePosition, byte[] buffer, int bufferLength,
                                                        IProgressMonitor progressMonitor);

        /// <summary>
        /// Producer for BlockWriteFile: returns the block for the index or null to finish, setting
        /// bufferLength to the valid count or a negative value for the whole array.
        /// </summary>
        public delegate byte[] BlockGetOperationDelegate(int bufferIndex, out int bufferLength, IProgressMonitorTask progressMonitor);
    }
}
