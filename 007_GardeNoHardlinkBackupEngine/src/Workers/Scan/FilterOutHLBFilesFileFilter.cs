/*
 * Makes file scans skip the backup's own files. IsApplying reports true for the backup set info
 * file name, the index file name, temporary index files matching the index base name with an
 * indextmp extension, and any exact paths registered through AddFilterOutFile. Name checks use
 * exact, case-sensitive equality at every level, whether or not the entry is a directory. Entry
 * names and file info are never changed.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
    using GardeNo.IO.FileInfo;
    using GardeNo.HardlinkBackup.Engine.FileIterator;
    using GardeNo.HardlinkBackup.Engine.IO;
    using GardeNo.Utilities;
    using System.Collections.Generic;

    /// <summary>
    /// Filter non backup files
    /// </summary>
    public class FilterOutHLBFilesFileFilter : IFileFilter
    {
        #region Fields

        /// <summary>
        /// Matches the index file name without its extension, followed by any characters, then
        /// .indextmp.
        /// </summary>
        private static readonly Wildcard INDEXTMP_FILTER = new Wildcard(string.Format("{0}*.indextmp", System.IO.Path.GetFileNameWithoutExtension(IndexConstants.INDEX_FILE_NAME)));

        private readonly HashSet<string> _filterOutFiles = new HashSet<string>();

        #endregion Fields

        #region Public Methods

        public void AddFilterOutFile(string filePath)
        {
            ArgumentChecker.CheckNotNull(filePath, "filePath");

            _filterOutFiles.Add(filePath);
        }

        #endregion Public Methods

        #region IFileFilter Members

        public bool IsApplying(string root, string name, bool isDirectory)
        {
            if (string.Equals(name, TO.BackupSetHbsTO.BACKUPSETINFO_FILENAME))
            {
                return true;
            } else if (string.Equals(name, IndexConstants.INDEX_FILE_NAME))
            {
                return true;
            }
            else if (INDEXTMP_FILTER.IsMatch(name))
            {
                return true;
            }

            // Registered paths match only when root is non-empty and root combined with name
            // equals a stored string exactly, using the set's default case-sensitive comparison.
            if (!string.IsNullOrEmpty(root) && _filterOutFiles.Contains(PathUtilities.CombinePaths(root, name)))
            {
                return true;
            }
            return false;
        }

        public string GetFilteredName(string root, string name, bool isDirectory)
        {
            return null;
        }

        public IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo, FileSystem fileSystem)
        {
            return fileInfo;
        }

        #endregion IFileFilter Members
    }
}
