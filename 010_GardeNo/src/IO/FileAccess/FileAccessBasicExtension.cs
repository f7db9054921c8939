/*
 * Extension methods give any basic file-access object three kinds of helper: filtered directory
 * listings, directory creation and drive lookup, and whole-file reads and writes through a byte
 * array. The listing helpers all forward to the four-argument ListEntries and differ only in the
 * flags they pass. The read and write helpers size their blocks with CalculateCopyBufferSize from
 * the copy extension. They hash the data only when CalculateChecksum is set. Where the access
 * object can be elevated to an info interface, they also read or apply entry attributes.
 */
using GardeNo.IO;
using GardeNo.Progress;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeNo.Utilities;

namespace GardeNo.IO.FileAccess
{
    public static class FileAccessBasicExtension
    {
        #region Listings

        public static string[] ListDirectories(this IFileAccessBasicRead fileAccess, string directory, bool includeLinks = true)
        {
            // Returns an array, so the whole listing is read before the call returns; the
            // three-argument overload below returns the lazy sequence as it comes.
            return fileAccess.ListEntries(directory, true, false, includeLinks).ToArray();
        }

        public static IEnumerable<string> ListEntries(this IFileAccessBasicRead fileAccess, string directory)
        {
            return fileAccess.ListEntries(directory, true, true, true);
        }

        public static string[] ListFiles(this IFileAccessBasicRead fileAccess, string directory, bool includeLinks = true)
        {
            return fileAccess.ListEntries(directory, false, true, includeLinks).ToArray();
        }

        #endregion

        #region Directory Helper

        public static void EnsureDirectoryExists(this IFileAccessBasic fileAccess, string path)
        {
            // An existing directory makes this a no-op, and an existing file of the same path is
            // rejected before any create is tried.
            if (!fileAccess.DirectoryExists(path))
            {
                if (fileAccess.FileExists(path))
                {
                    throw new ArgumentException(string.Format("Path {0} does not point to a directory! It is a file.", path));
                }
                try
                {
                    fileAccess.CreateDirectory(path);
                }
                catch
                {
                    // A failed create is forgiven when the directory exists afterwards, for
                    // instance when it appeared between the check and the create; otherwise the
                    // original error is replaced by an ArgumentException.
                    if (!fileAccess.DirectoryExists(path))
                    {
                        throw new ArgumentException(string.Format("Path {0} does not point to a directory! It might be a file.", path));
                    }
                }
            }
        }

        public static void EnsureDirectoryForFileExists(this IFileAccessBasic fileAccess, string filePath)
        {
            ArgumentChecker.CheckNotNull(filePath, "filePath");
            // Unlike EnsureDirectoryExists there is no file check here, and an error from
            // CreateDirectory propagates unchanged.
            var path = PathUtilities.GetParentPath(filePath);
            if (!fileAccess.DirectoryExists(path))
            {
                fileAccess.CreateDirectory(path);
            }
        }

        public static DriveInfo GetDriveInfoForDirectory(this IFileAccessBasicRead fileAccess, string path)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            path = PathUtilities.GetSuffixedPathName(path);
            // The path and each drive root both pass through GetSuffixedPathName so the prefix
            // test compares them in the same form, ignoring case; the first drive in GetDrives
            // order that matches wins, and First throws InvalidOperationException when none does.
            return DriveInfo.GetDrives().First(d => path.StartsWith(PathUtilities.GetSuffixedPathName(d.RootDirectory.FullName), StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsOnNetworkDrive(this IFileAccessBasicRead fileAccess, string path)
        {
            Uri uri;
            // A UNC path is reported as network at once, without the drive lookup below.
            if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsUnc)
            {
                return true;
            }
            var driveInfo = GetDriveInfoForDirectory(fileAccess, path);
            return (driveInfo != null) && (driveInfo.DriveType == DriveType.Network);
        }

        #endregion

        #region Read/Write All Bytes

        public static byte[] ReadAllBytes(this IFileAccessBasicRead fileAccess, string sourceFile, CopyFileOptions copyFileOptions, out CopyResult copyResult, IProgressMonitor progressMonitor = null)
        {
            var memoryStream = new MemoryStream();
            using (var inputStream = fileAccess.OpenRead(sourceFile))
            {
                IFileSystemEntryInfo sourceInfo = null;
                long srcFileSize;
                // Info-read elevation is preferred because it yields the entry info carried in the
                // result as well as the size; without it only the size is fetched, and sourceInfo
                // stays null.
                if (fileAccess.CanElevateTo<IFileAccessInfoRead>())
                {
                    sourceInfo = fileAccess.ElevateTo<IFileAccessInfoRead>().GetFileSystemEntryInfo(sourceFile, false);
                    srcFileSize = sourceInfo.FileSize;
                }
                else
                {
                    srcFileSize = fileAccess.GetFileSize(sourceFile);
                }
                var blockSize = fileAccess.CalculateCopyBufferSize(sourceFile, srcFileSize);

                // As in WriteAllBytes, CalculateChecksum (Verify) makes the result carry the checksum.
                copyResult = inputStream.BlockReadFile(sourceFile, blockSize, (i, pos, buffer, len, inputMonitor) => memoryStream.Write(buffer, 0, len),
                    (copyFileOptions & CopyFileOptions.CalculateChecksum) != 0 ? fileAccess.CreateChecksumHashAlgorithm() : null, progressMonitor: progressMonitor);
                // The block reader's result is rebuilt so that it carries the source entry info,
                // which is null when elevation was not available.
                copyResult = new CopyResult(copyResult.FileSize, sourceInfo, copyResult.Checksum);
            }
            return memoryStream.ToArray();
        }

        public static CopyResult WriteAllBytes(this IFileAccessBasic fileAccess, string targetFile, CopyFileOptions copyFileOptions, byte[] data, int length, IProgressMonitor progressMonitor = null)
        {
            return fileAccess.WriteAllBytes(new FileSystemEntryInfo(targetFile, false, length), copyFileOptions, data, length, progressMonitor);
        }

        public static CopyResult WriteAllBytes(this IFileAccessBasic fileAccess, IFileSystemEntryInfo target, CopyFileOptions copyFileOptions, byte[] data, int length, IProgressMonitor progressMonitor = null)
        {
            ArgumentChecker.CheckNotNull(fileAccess, "fileAccess");
            // The length is clamped to the array, e.g. a 100-byte array with length 150 writes 100
            // bytes.
            length = Math.Min(data.Length, length);
            var memoryStream = new MemoryStream(data, 0, length);
            // The open always drops Unbuffered and adds Async, while the async flag passed to
            // BlockWriteFile below follows the caller's options unchanged.
            using (var outputStream = fileAccess.Open(target.FilePath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, ((copyFileOptions & ~CopyFileOptions.Unbuffered) | CopyFileOptions.Async)))
            {
                // The source path is passed as null because CalculateCopyBufferSize sizes the
                // buffer from the length alone.
                var blockSize = fileAccess.CalculateCopyBufferSize(null, length);
                var result = outputStream.BlockWriteFile(target.FilePath, (int index, out int read, IProgressMonitorTask inputTask) =>
                    {
                        // A new buffer is allocated for every block, and the callback returns null
                        // once the memory stream has no bytes left.
                        var buffer = new byte[blockSize];
                        read = memoryStream.Read(buffer, 0, buffer.Length);
                        if (read > 0)
                        {
                            return buffer;
                        }
                        else
                        {
                            return null;
                        }
                    }, length, (copyFileOptions & CopyFileOptions.CalculateChecksum) != 0 ? fileAccess.CreateChecksumHashAlgorithm() : null, (copyFileOptions & CopyFileOptions.Async) != 0, progressMonitor);
                if (fileAccess.CanElevateTo<IFileAccessInfoWrite>())
                {
                    // The attributes come from the target entry info itself, so the first overload
                    // applies only what its freshly built FileSystemEntryInfo holds.
                    fileAccess.ElevateTo<IFileAccessInfoWrite>().ApplyFileAttributes(target.FilePath, target, true, true, true, true, false);
                }
                return new CopyResult(result.FileSize, target, result.Checksum);
            }
        }

        #endregion
    }
}
