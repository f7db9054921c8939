/*
 * Declares read-only file access: opening a file for reading, checking whether files and
 * directories exist, getting a file's size and listing a directory's entries.
 */
using System.Collections.Generic;
using System.IO;

namespace GardeNo.IO.FileAccess
{
    /// <summary>Basic read only file access.</summary>
    public interface IFileAccessBasicRead : IFileAccess
    {
        FileStream OpenRead(string path, FileShare share = FileShare.Read, CopyFileOptions copyFileOptions = CopyFileOptions.None, int bufferSize = -1);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        long GetFileSize(string path);
        /// <summary>
        /// The three include flags choose directories, files and links independently.
        /// </summary>
        IEnumerable<string> ListEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null);
    }
}
