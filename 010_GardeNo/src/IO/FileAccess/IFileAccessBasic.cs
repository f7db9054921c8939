/*
 * Adds write operations to the read-only file access: opening streams in a chosen mode, creating
 * directories, and deleting or moving entries, with an optional progress monitor.
 */
using System.IO;
using GardeNo.Progress;

namespace GardeNo.IO.FileAccess
{
    /// <summary>Basic read and write file access.</summary>
    public interface IFileAccessBasic : IFileAccessBasicRead, IFileAccess
    {
        /// <summary>
        /// System.IO.FileAccess is written out because, inside this namespace, the bare name
        /// FileAccess binds to the namespace. With the defaults, share is FileShare.None, so no
        /// other open of the file is allowed.
        /// </summary>
        FileStream Open(string path, FileMode fileMode, System.IO.FileAccess fileAccess, FileShare share = FileShare.None, CopyFileOptions copyFileOptions = CopyFileOptions.None, int bufferSize = -1);
        void CreateDirectory(string path);
        void DeleteFile(string path, IProgressMonitor progressMonitor = null);
        void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null);
        void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor = null);
    }
}
