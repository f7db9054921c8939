/*
 * Copies a file, optionally between two different file-access objects, and reports the copied
 * length, the target's entry info, a checksum and the alternative data streams. The public
 * FileCopy overloads fill in defaults: the same access for both sides, a checksum algorithm when
 * CalculateChecksum is set, and a buffer size of -1. Each overload then calls the last one. That
 * overload reads the source attributes and prepares an overwrite, either by deleting the target or
 * by copying to a temporary name and swapping it in afterwards. It copies the main stream and
 * every alternative stream through DoCopyFile. All of those copies report to one progress task. On
 * any failure the partial target is removed, the task is cancelled and the exception is rethrown.
 */
using GardeNo.IO.Hash;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.IO;
using System.Linq;

namespace GardeNo.IO.FileAccess
{
    public static class FileAccessCopyExtension
    {
        public const string TASK_ID_FILE_COPY = "FileCopy";

        public static CopyResult FileCopy(this IFileAccessBasic fileAccess, string sourceFile, string targetFile, CopyFileOptions copyOptions, IProgressMonitor progressMonitor = null)
        {
            return fileAccess.FileCopy(fileAccess, sourceFile, targetFile, copyOptions, progressMonitor);
        }

        public static CopyResult FileCopy(this IFileAccessBasic fileAccess, string sourceFile, string targetFile, CopyFileOptions copyOptions, IHashAlgorithm hashAlgorithm, IProgressMonitor progressMonitor = null)
        {
            return fileAccess.FileCopy(fileAccess, sourceFile, targetFile, copyOptions, hashAlgorithm, progressMonitor);
        }

        public static CopyResult FileCopy(this IFileAccessBasicRead srcFileAccess, IFileAccessBasic trgFileAccess, string sourceFile, string targetFile, CopyFileOptions copyOptions, IProgressMonitor progressMonitor = null)
        {
            // A hash algorithm is created here only when CalculateChecksum is set, so passing null
            // below turns checksums off.
            return srcFileAccess.FileCopy(trgFileAccess, sourceFile, targetFile, copyOptions, (copyOptions & CopyFileOptions.CalculateChecksum) != 0 ? srcFileAccess.CreateChecksumHashAlgorithm() : null, progressMonitor);
        }

        public static CopyResult FileCopy(this IFileAccessBasicRead srcFileAccess, IFileAccessBasic trgFileAccess, string sourceFile, string targetFile, CopyFileOptions copyOptions, IHashAlgorithm hashAlgorithm, IProgressMonitor progressMonitor = null)
        {
            // A buffer size of -1 makes DoCopyFile compute a size per stream from its length.
            return srcFileAccess.FileCopy(trgFileAccess, sourceFile, targetFile, copyOptions, hashAlgorithm, -1, progressMonitor);
        }

        public static CopyResult FileCopy(this IFileAccessBasicRead srcFileAccess, IFileAccessBasic trgFileAccess, string sourceFile, string targetFile, CopyFileOptions copyOptions, IHashAlgorithm hashAlgorithm, int bufferSize, IProgressMonitor progressMonitor = null)
        {
            ArgumentChecker.CheckNotNull(sourceFile, nameof(sourceFile));
            ArgumentChecker.CheckNotNull(targetFile, nameof(targetFile));

            sourceFile = PathUtilities.GetLongPath(sourceFile);
            targetFile = PathUtilities.GetLongPath(targetFile);

            if (progressMonitor == null)
            {
                // A default monitor is supplied so the task calls below always have an object to
                // report to.
                progressMonitor = new DefaultProgressMonitor();
            }

            copyOptions &= ~CopyFileOptions.Unbuffered;
            // After this line CalculateChecksum is set exactly when a hash algorithm is present,
            // whatever the caller passed.
            copyOptions = (hashAlgorithm != null) ? copyOptions |= CopyFileOptions.CalculateChecksum : copyOptions &= ~CopyFileOptions.CalculateChecksum;

            bool copySecurity = (copyOptions & CopyFileOptions.CopySecurity) != 0;

            // The task starts with zero total work; each DoCopyFile call adds its stream's length,
            // so the main and alternative streams share one progress total.
            IProgressMonitorTask fileCopyTask = progressMonitor.StartTask("Copy file", 0, nameof(sourceFile), sourceFile, nameof(targetFile), targetFile);
            string[] alternativeDataStreams = null;
            string originalTarget = null;
            bool keepExistingTarget = false;
            try
            {
                // read entry attributes
                IFileSystemEntryInfo srcInfo = null;
                // Any failure while reading attributes or stream names is swallowed: srcInfo stays
                // null and, if the stream listing failed, no alternative streams are copied.
                try
                {
                    if (srcFileAccess.CanElevateTo<IFileAccessInfoRead>())
                    {
                        srcInfo = srcFileAccess.ElevateTo<IFileAccessInfoRead>().GetFileSystemEntryInfo(sourceFile, copySecurity);
                        if ((copyOptions & CopyFileOptions.AlternativeStreams) != 0 || (copyOptions & CopyFileOptions.AlternativeStreamRenamed) != 0)
                        {
                            // read all alternative streams
                            alternativeDataStreams = srcFileAccess.ElevateTo<IFileAccessInfoRead>().GetAlternativeDataStreams(sourceFile, true);
                        }
                    }
                }
                catch { }
                // Without Overwrite an existing target is remembered so the error handler does not
                // delete a file this call did not create.
                keepExistingTarget = ((copyOptions & CopyFileOptions.Overwrite) == 0) && trgFileAccess.FileExists(targetFile);
                if (((copyOptions & CopyFileOptions.Overwrite) != 0) && trgFileAccess.FileExists(targetFile))
                {
                    if ((copyOptions & CopyFileOptions.OverwriteDirect) != 0)
                    {
                        // overwrite file - delete target file initially to be sure that target is a file (not a directory/link)
                        trgFileAccess.TryDelete(targetFile);
                    }
                    else
                    {
                        // copy to temp first -> remove target - move to final destination
                        int renameIndex = 1;
                        string tempCopyTarget;
                        do
                        {
                            // Picks the first free temporary name, e.g. for target a.txt with
                            // a.txt.copy.1 present the copy goes to a.txt.copy.2.
                            tempCopyTarget = $"{targetFile}.copy.{renameIndex}";
                            renameIndex++;
                        }
                        while (trgFileAccess.FileExists(tempCopyTarget));
                        originalTarget = targetFile;
                        targetFile = tempCopyTarget;
                    }
                }

                byte[] checksum;
                // copy default data stream
                var result = srcFileAccess.DoCopyFile(trgFileAccess, sourceFile, targetFile, copyOptions, hashAlgorithm, bufferSize, true, out checksum, fileCopyTask);

                if (alternativeDataStreams != null)
                {
                    // copy alternative streams (if supported and defined)
                    var alternativeCopyFilesErrors = new Exception[0];
                    foreach (var alternativeDataStream in alternativeDataStreams)
                    {
                        if (!string.IsNullOrEmpty(alternativeDataStream))
                        {
                            var altSourceFile = PathUtilities.GetFilePathForAlternativeDataStream(sourceFile, alternativeDataStream);
                            string altTargetFile;
                            if ((copyOptions & CopyFileOptions.AlternativeStreamRenamed) != 0)
                            {
                                // With AlternativeStreamRenamed the stream is written under a
                                // derived file name instead of as a stream of the target.
                                altTargetFile = PathUtilities.GetRenameFilePathForAlternativeDataStream(targetFile, alternativeDataStream);
                            }
                            else
                            {
                                altTargetFile = PathUtilities.GetFilePathForAlternativeDataStream(targetFile, alternativeDataStream);
                            }

                            // prevent termination and store thrown expetion for maintaining informatins
                            try
                            {
                                byte[] alternativeChecksum;
                                // Alternative streams are copied without a hash and with a
                                // computed buffer size, whatever the caller chose for the main
                                // stream.
                                srcFileAccess.DoCopyFile(trgFileAccess, altSourceFile, altTargetFile, copyOptions, null, -1, true, out alternativeChecksum, fileCopyTask);
                            }
                            catch (IOException exception)
                            {
                                alternativeCopyFilesErrors = alternativeCopyFilesErrors.Add(exception);
                            }
                        }
                    }
                }

                if (originalTarget != null)
                {
                    // replace original target by the temporary copy
                    trgFileAccess.DeleteFile(originalTarget, fileCopyTask);
                    // The original is deleted before the move; clearing originalTarget afterwards
                    // tells the error handler that targetFile is now the final file.
                    trgFileAccess.MoveFile(targetFile, originalTarget, fileCopyTask);
                    targetFile = originalTarget;
                    originalTarget = null;
                }

                // apply target file entry attributes
                IFileSystemEntryInfo targetInfo = null;
                if (trgFileAccess.CanElevateTo<IFileAccessInfoWrite>())
                {
                    // The source entry info is applied even when reading it failed above, in which
                    // case srcInfo is null here.
                    targetInfo = trgFileAccess.ElevateTo<IFileAccessInfoWrite>().ApplyFileAttributes(targetFile, srcInfo, true, true, true, true, copySecurity);
                }
                fileCopyTask.Finish();

                // The result also carries the list of alternative stream names, which is null when
                // none were read.
                return new CopyResult(result, targetInfo, checksum, alternativeDataStreams);
            }
            catch
            {
                // remove target(-> maybe deteriorated due to overwrite file) and cancel task (invoke user error handler)
                try
                {
                    // Deletes whatever targetFile points to at this moment: the temporary copy
                    // before the swap, or the final file after it. A target that existed without
                    // Overwrite, or a temporary copy whose original is already gone, is kept.
                    if (!keepExistingTarget && (originalTarget == null || trgFileAccess.FileExists(originalTarget)))
                    {
                        trgFileAccess.DeleteFile(targetFile, fileCopyTask);
                    }
                }
                catch { }
                // The task is cancelled only after the cleanup attempt, and throw; rethrows with
                // the original stack trace.
                fileCopyTask.Cancel();
                throw;
            }
        }

        #region File Helper

        /// <summary>
        /// Deletes a file only if it exists, and treats a file or directory that vanishes in
        /// between as success; other delete errors propagate.
        /// </summary>
        private static void TryDelete(this IFileAccessBasic fileAccess, string filePath)
        {
            ArgumentChecker.CheckNotNull(fileAccess, nameof(fileAccess));
            try
            {
                if (fileAccess.FileExists(filePath))
                {
                    fileAccess.DeleteFile(filePath);
                }
            }
            catch (FileNotFoundException) { } // ignore - already non existent - is ok
            catch (DirectoryNotFoundException) { } // ignore - directory path already non existent - is ok
        }
        #endregion

        #region Internal File Copy Helper

        public static int CalculateCopyBufferSize(this IFileAccessBasicRead fileAccess, string sourceFile, long fileSize)
        {
            ArgumentChecker.CheckNotNull(fileAccess, nameof(fileAccess));
            // Below 800 MiB the buffer is the smaller of 64 KiB and the file size, e.g. 10,000
            // bytes gives 10,000 and 1 MiB gives 65,536; from 800 MiB up it is 8 MiB. A
            // zero-length file gives 0.
            if (fileSize < (800 * 1024 * 1024))
            {
                return Math.Min(64 * 1024, (int)fileSize);
            }
            else
            {
                return 8 * 1024 * 1024;
            }
        }

        /// <summary>
        /// Copies one stream from source to target and returns the number of bytes copied, putting
        /// the hash in checksum, or null when no algorithm is given.
        /// </summary>
        private static long DoCopyFile(this IFileAccessBasicRead srcFileAccess, IFileAccessBasic trgFileAccess, string sourceFile, string targetFile, CopyFileOptions copyOptions, IHashAlgorithm hashAlgorithm, int bufferSize, bool overwriteEntry, out byte[] checksum, IProgressMonitorTask fileCopyTask)
        {
            ArgumentChecker.CheckNotNull(srcFileAccess, nameof(srcFileAccess));
            ArgumentChecker.CheckNotNull(trgFileAccess, nameof(trgFileAccess));
            ArgumentChecker.CheckNotNull(sourceFile, nameof(sourceFile));
            ArgumentChecker.CheckNotNull(targetFile, nameof(targetFile));

            copyOptions = copyOptions & ~CopyFileOptions.Unbuffered;

            HashStream hashStream;
            long copiedLength;
            using (var sourceStream = srcFileAccess.OpenRead(sourceFile, FileShare.Read, copyOptions, 81920))
            {
                var srcFileSize = sourceStream.Length;
                // A positive bufferSize from the caller is used as given; otherwise the size is
                // computed from the target access object and the source length.
                var tempBufferSize = (bufferSize <= 0) ? trgFileAccess.CalculateCopyBufferSize(sourceFile, srcFileSize) : bufferSize;

                Func<long, bool> copyProgressHandler = null;
                if (fileCopyTask != null)
                {
                    // CurrentWork is captured after TotalWork grows so each stream's progress is
                    // measured from where the previous stream left off.
                    fileCopyTask.TotalWork += srcFileSize;
                    var startWork = fileCopyTask.CurrentWork;
                    copyProgressHandler = (len) =>
                        {
                            // The handler gets the total copied so far for this stream; adding the
                            // work done before it and subtracting CurrentWork turns it into the
                            // increment Worked expects. Returning false asks the copy to stop.
                            fileCopyTask.Worked(startWork + len - fileCopyTask.CurrentWork);
                            return !fileCopyTask.CancelRequested;
                        };
                }

                using (var targetStream = trgFileAccess.Open(targetFile, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, copyOptions, 81920))
                {
                    if (overwriteEntry && targetStream.CanSeek)
                    {
                        // overwrite existing file -> truncate length to source
                        targetStream.SetLength(srcFileSize);
                    }

                    // The hash stream wraps the target, so the hash is computed over the bytes as
                    // they are written; using accepts the null when no algorithm is given.
                    hashStream = hashAlgorithm == null ? null : new HashStream(targetStream, hashAlgorithm);
                    using (hashStream)
                    {
                        var copyTargetStream = (Stream)hashStream ?? targetStream;
                        copiedLength = sourceStream.AsyncCopyTo(copyTargetStream, tempBufferSize, copyProgressHandler);
                    }
                }
            }
            // The hash is read after the stream is disposed, which is after all bytes have passed
            // through it.
            checksum = hashStream != null ? hashStream.Hash : null;
            return copiedLength;
        }

        #endregion
    }
}
