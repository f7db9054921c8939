/*
 * Shreds files into checksum-named pieces and rebuilds them, as thin static wrappers around
 * ShreddedFileProcess. Each operation creates a new process object and hands the work to it. If a
 * shred callback is given, it is registered before the work starts. It is removed in a finally
 * block, so it is detached even when shredding or rebuilding throws. The shredding methods return
 * the process's ShreddedFile, which describes the shreds; the rebuild methods start from such a
 * description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    public static class ShreddedFileHelper
    {
        /// <summary>
        /// Called once per processed shred with the shred and the time span its processing took;
        /// the process invokes it after the shred is written, linked, verified or loaded.
        /// </summary>
        public delegate void ShredOperationDelegate(FileShred shred, DateRange operationDuration);

        // Task ids and argument names of the progress tasks of ShreddedFileProcess.
        internal const string PROGRESS_TASK_NAME = ShreddedFileTaskIDs.SHRED_PROCESS_BLOCK;
        internal const string PROGRESS_TASK_VERIFY_NAME = ShreddedFileTaskIDs.SHRED_VERIFY_BLOCK;
        internal const string PROGRESS_TASK_SHREDINDEX = ShreddedFileTaskIDs.ARG_SHRED_NUMBER;
        internal const string PROGRESS_TASK_ORIGIN = "ShredOriginNumber";
        internal const string PROGRESS_TASK_SHREDORIGIN = ShreddedFileTaskIDs.ARG_SHRED_ORIGIN;
        internal const string PROGRESS_TASK_CHECKSUM = ShreddedFileTaskIDs.ARG_SHRED_CHECKSUM;
        internal const string PROGRESS_TASK_SHREDFILENAME = ShreddedFileTaskIDs.ARG_SHRED_FILEPATH;

        /// <summary>
        /// Only forwards to ShreddedFile.IsShreddedFile; the optional file system is passed on
        /// unchanged, null included.
        /// </summary>
        public static bool IsPartedFile(string fileName, FileSystem fileSystem = null)
        {
            return ShreddedFile.IsShreddedFile(fileName, fileSystem);
        }

        /// <summary>
        /// Shreds a single file with no other shredded files to share shreds with and no separate
        /// shreds path, and always persists the result; the file system goes into the
        /// sourceFileAccess slot, so the target access falls back to it.
        /// </summary>
        public static ShreddedFile ShredFile(string sourcePath, string targetPath = null, CopyFileOptions copyFileOptions = CopyFileOptions.SetFileAttributesAndTime,
            IProgressMonitor progressMonitor = null, ShredOperationDelegate shredOperationCallback = null, FileSystem fileSystem = null)
        {
            return ShredFile(sourcePath, new IShreddedFile[] {}, targetPath, null, copyFileOptions, true, progressMonitor, shredOperationCallback, fileSystem);
        }

        /// <summary>
        /// shredsPath is handed to ShreddedFileProcess as the accessIdentifier of the new
        /// ShreddedFile; compares lists the other shredded files whose shreds may be reused instead
        /// of written again.
        /// </summary>
        public static ShreddedFile ShredFile(string sourcePath, IShreddedFile[] compares, string targetPath = null, string shredsPath = null, 
            CopyFileOptions copyFileOptions = CopyFileOptions.SetFileAttributesAndTime,
            bool persistShreddedFile = true, IProgressMonitor progressMonitor = null, ShredOperationDelegate shredOperationCallback = null, 
            IFileAccessInfoWrite sourceFileAccess = null, IFileAccessBasic targetFileAccess = null)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");

            // Without an explicit target, the shredded file description is named after the source
            // file itself.
            if (targetPath == null)
            {
                targetPath = sourcePath;
            }

            ShreddedFileProcess fileShredder = new ShreddedFileProcess(targetPath, shredsPath, sourceFileAccess, targetFileAccess, compares);

            if (shredOperationCallback != null)
            {
                fileShredder.AddShredOperationCallback(shredOperationCallback);
            }

            // The callback is removed in finally so a failed shred run does not leave it attached
            // to the process object.
            try
            {
                fileShredder.ShredFile(sourcePath, copyFileOptions, persistShreddedFile, progressMonitor);
            }
            finally
            {
                if (shredOperationCallback != null)
                {
                    fileShredder.RemoveShredOperationCallback(shredOperationCallback);
                }
            }

            return fileShredder.ShreddedFile;
        }

        /// <summary>
        /// Re-shreds an existing shredded file shred by shred instead of reading a plain file,
        /// reusing shreds found in compares or among hardlinks selected by innerFilesFilter.
        /// </summary>
        public static ShreddedFile SyncShreddedFile(IShreddedFile source, IShreddedFile[] compares, string targetPath = null, string shredsPath = null, 
            CopyFileOptions copyFileOptions = CopyFileOptions.SetFileAttributesAndTime,
            bool persistShreddedFile = true, IInnerFilesFilter innerFilesFilter = null, IProgressMonitor progressMonitor = null, 
            ShredOperationDelegate shredOperationCallback = null, IFileAccessInfoWrite sourceFileAccess = null, IFileAccessBasic targetFileAccess = null)
        {
            ArgumentChecker.CheckNotNull(source, "source");

            // The default target is the source's own file path, not the path of its description.
            if (targetPath == null)
            {
                targetPath = source.FilePath;
            }

            ShreddedFileProcess fileShredder = new ShreddedFileProcess(targetPath, shredsPath, sourceFileAccess, targetFileAccess, compares);

            if (shredOperationCallback != null)
            {
                fileShredder.AddShredOperationCallback(shredOperationCallback);
            }

            try
            {
                fileShredder.ShredFile(source, copyFileOptions, persistShreddedFile, innerFilesFilter, progressMonitor);
            }
            finally
            {
                if (shredOperationCallback != null)
                {
                    fileShredder.RemoveShredOperationCallback(shredOperationCallback);
                }
            }

            return fileShredder.ShreddedFile;
        }

        /// <summary>
        /// With no target name the file is rebuilt at the path stored in the description, and the
        /// progress monitor and callback arguments are forwarded in RebuildFileTo's order.
        /// </summary>
        public static IShreddedFile RebuildFile(string filename, CopyFileOptions copyFileOptions, ShredOperationDelegate shredOperationCallback = null, IProgressMonitor progressMonitor = null,
            IFileAccessInfoWrite sourceFileAccess = null, IFileAccessBasic targetFileAccess = null)
        {
            return RebuildFileTo(filename, null, copyFileOptions, progressMonitor, shredOperationCallback, sourceFileAccess, targetFileAccess);
        }

        public static IShreddedFile RebuildFileTo(string filename, string targetfilename = null, CopyFileOptions copyFileOptions = CopyFileOptions.EncryptedFiles, IProgressMonitor progressMonitor = null, 
            ShredOperationDelegate shredOperationCallback = null, IFileAccessInfoWrite sourceFileAccess = null, IFileAccessBasic targetFileAccess = null)
        {
            // When Read yields null nothing is rebuilt and null is returned; otherwise the
            // description read is returned rather than the exceptions collected by the rebuild.
            ShreddedFile shreddedFile = ShreddedFile.Read(filename, targetFileAccess);
            if (shreddedFile != null)
            {
                RebuildFileTo(shreddedFile, targetfilename, copyFileOptions, progressMonitor, shredOperationCallback, sourceFileAccess, targetFileAccess);
            }

            return shreddedFile;
        }

        /// <summary>
        /// Rebuilds into a file and returns the exceptions tolerated on the way, which are empty
        /// unless the attributes could not be applied under lowest privileges.
        /// </summary>
        public static IEnumerable<Exception> RebuildFileTo(ShreddedFile shreddedFile, string targetfilename = null, CopyFileOptions copyFileOptions = CopyFileOptions.EncryptedFiles, IProgressMonitor progressMonitor = null, 
            ShredOperationDelegate shredOperationCallback = null, IFileAccessInfoWrite sourceFileAccess = null, IFileAccessBasic targetFileAccess = null)
        {
            ArgumentChecker.CheckNotNull(shreddedFile, "shreddedFile");

            ShreddedFileProcess fileShredder = new ShreddedFileProcess(shreddedFile, sourceFileAccess, targetFileAccess);
            if (shredOperationCallback != null)
            {
                fileShredder.AddShredOperationCallback(shredOperationCallback);
            }

            try
            {
                return fileShredder.RebuildFileTo(targetfilename, copyFileOptions, progressMonitor);
            }
            finally
            {
                if (shredOperationCallback != null)
                {
                    fileShredder.RemoveShredOperationCallback(shredOperationCallback);
                }
            }
        }

        /// <summary>
        /// Writes the rebuilt content into the caller's stream; no file is opened and no attributes
        /// are applied, and targetfilename is only used as the path reported to the block writer
        /// and in the checksum error.
        /// </summary>
        public static void RebuildFileTo(ShreddedFile shreddedFile, Stream targetStream, string targetfilename = null, CopyFileOptions copyFileOptions = CopyFileOptions.EncryptedFiles, IProgressMonitor progressMonitor = null,
            ShredOperationDelegate shredOperationCallback = null, IFileAccessInfoWrite sourceFileAccess = null, IFileAccessBasic targetFileAccess = null)
        {
            ArgumentChecker.CheckNotNull(shreddedFile, "shreddedFile");

            ShreddedFileProcess fileShredder = new ShreddedFileProcess(shreddedFile, sourceFileAccess, targetFileAccess);
            if (shredOperationCallback != null)
            {
                fileShredder.AddShredOperationCallback(shredOperationCallback);
            }

            try
            {
                fileShredder.RebuildFileTo(targetStream, targetfilename, copyFileOptions, progressMonitor);
            }
            finally
            {
                if (shredOperationCallback != null)
                {
                    fileShredder.RemoveShredOperationCallback(shredOperationCallback);
                }
            }
        }
    }
}
