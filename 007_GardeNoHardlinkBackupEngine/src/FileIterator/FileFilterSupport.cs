/*
 * Chains an ordered list of distinct filters into one filter. Each filter that applies receives
 * the name the previous one produced, and a null from any of them rejects the entry. Every change
 * reassigns the array field under a lock on the instance. Readers copy the array reference under
 * the same lock and iterate outside it. GetFilteredFileInfo runs the same chain and also lets each
 * accepting filter replace the file info.
 */
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.HardlinkBackup.Engine.IO;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public class FileFilterSupport : IFileFilter
    {
        /// <summary>
        /// Starts empty, never null. With no filters, every name passes through unchanged.
        /// </summary>
        private IFileFilter[] fileFilters = new IFileFilter[0];

        public FileFilterSupport()
        {
        }

        /// <summary>
        /// Filters go through AddFileFilter, so a filter repeated in the arguments is kept only
        /// once.
        /// </summary>
        public FileFilterSupport(params IFileFilter[] initialFilters)
        {
            foreach (var filter in initialFilters)
            {
                AddFileFilter(filter);
            }
        }

        public void AddFileFilter(IFileFilter fileFilter)
        {
            ArgumentChecker.CheckNotNull(fileFilter, nameof(fileFilter));
            lock (this)
            {
                // Adding a filter already present does nothing, so it never runs twice in the
                // chain.
                if (fileFilters.FindIndexOf(fileFilter) >= 0) return;
                fileFilters = fileFilters.Add(fileFilter);
            }
        }

        public void RemoveFileFilter(IFileFilter fileFilter)
        {
            ArgumentChecker.CheckNotNull(fileFilter, nameof(fileFilter));
            lock (this)
            {
                fileFilters = fileFilters.Remove(fileFilter);
            }
        }

        public void ClearFileFilters()
        {
            lock (this)
            {
                // A new empty array is assigned rather than the old one being cleared, so a reader
                // iterating the previous array is not disturbed.
                fileFilters = new IFileFilter[0];
            }
        }

        public bool IsNameIncluded(string root, string name, bool isDirectory)
        {
            // An entry counts as included when the whole chain leaves it a non-null name.
            return GetFilteredName(root, name, isDirectory) != null;
        }

        #region Implementation of IFileFilter.

        public bool IsApplying(string root, string name, bool isDirectory)
        {
            return true;
        }

        public string GetFilteredName(string root, string name, bool isDirectory)
        {
            ArgumentChecker.CheckNotNull(name, nameof(name));
            // Make a thread safe working copy of filter list.
            IFileFilter[] fileFilterList;
            lock (this)
            {
                fileFilterList = fileFilters;
            }
            foreach (var fileFilter in fileFilterList)
            {
                if (fileFilter.IsApplying(root, name, isDirectory))
                {
                    // The output feeds the next filter. For example, if one filter renames "a.txt"
                    // to "b.txt", the next filter tests and filters "b.txt".
                    name = fileFilter.GetFilteredName(root, name, isDirectory);
                    if (name == null) return null;
                }
            }
            return name;
        }

        public IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo, FileSystem fileSystem)
        {
            ArgumentChecker.CheckNotNull(root, nameof(root));
            ArgumentChecker.CheckNotNull(name, nameof(name));
            // Make a thread safe working copy of filter list.
            IFileFilter[] fileFilterList;
            lock (this)
            {
                fileFilterList = fileFilters;
            }
            var resultFileInfo = fileInfo;
            foreach (var fileFilter in fileFilterList)
            {
                // fileInfo is dereferenced here without a null check, so callers must pass one.
                if (fileFilter.IsApplying(root, name, fileInfo.FileType.IsDirectory()))
                {
                    string filteredName = fileFilter.GetFilteredName(root, name, fileInfo.FileType.IsDirectory());
                    if (filteredName != null)
                    {
                        // The filter receives the name as it stood before its own renaming,
                        // together with the file info built up by earlier filters.
                        var filteredFileInfo = fileFilter.GetFilteredFileInfo(root, name, resultFileInfo, fileSystem);
                        // A null result leaves the file info from earlier filters in place.
                        if (filteredFileInfo != null) resultFileInfo = filteredFileInfo;
                    }
                    // After an applying filter rejects the entry, the chain stops.
                    name = filteredName;
                    if (name == null) break;
                }
            }
            // When a filter rejects the entry, the file info gathered up to that point is still
            // returned rather than null.
            return resultFileInfo;
        }

        #endregion

        public override string ToString()
        {
            // The array field is read here without taking the lock.
            return string.Format("{0}: FilterList={1}", GetType().Name, fileFilters.ToString(", ", null, null));
        }
    }
}
