/*
 * Keeps an in-memory registry of named file filters, seeded by the static constructor with one
 * include/exclude filter that excludes temporary, cache and system-related files and directories.
 * The registry is a static dictionary, so every instance of the manager reads and changes the same
 * set of filters. The indexer routes to ReadFileFilter on get, and to StoreFileFilter or
 * RemoveFileFilter on set. A found filter always reports version 1, and a missing one reports
 * version -1 with a null filter.
 */
using System.Collections.Generic;
using System.Linq;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileInfoFilter
{
    public partial class DefaultFileInfoFilterManager : IFileInfoFilterManager
    {
        /// <summary>
        /// Static, so one instance's changes are seen by all. The default string comparer matches
        /// names by ordinal, case-sensitive comparison.
        /// </summary>
        private static readonly IDictionary<string, IFileInfoFilter> fileFilters;

        static DefaultFileInfoFilterManager()
        {
            fileFilters = new Dictionary<string, IFileInfoFilter>();

            // The name given here becomes the filter's key when it is added below.
            var filter = new IncludeExcludeFileInfoFilter("RecommendedBackupFileFilter");
            // Capitalised and lower-case variants such as "Temp" and "temp" are listed as separate
            // patterns.
            filter.AddExclude(FilePathFileInfoFilter.CreateFileWildcardFilter("~*.*"))
                        .AddExclude(FilePathFileInfoFilter.CreateFileWildcardFilter("*.tmp"))
                        .AddExclude(FilePathFileInfoFilter.CreateFileWildcardFilter("*.temp"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("~*"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("Temp"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("temp"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("Temporary*"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("temporary*"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("AppData"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("ApplicationData"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("Local Settings"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("All Users"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("captures"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("screenshots"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("ScreenCaptures"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("Cache"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("IECompatCache"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("IECompatUaCache"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("Internet Explorer"))
                        .AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter("Symbol Server"))
                        .AddExclude(FileNameFileInfoFilter.CreateFileWildcardFilter("pagefile.sys"))
                        .AddExclude(FileNameFileInfoFilter.CreateFileWildcardFilter("hiberfil.sys"));

            // Add would throw on a duplicate key, but the dictionary is empty at this point.
            fileFilters.Add(filter.Name, filter);
        }

        /// <summary>
        /// ToArray returns a snapshot, so later stores or removals don't change an array already
        /// handed out.
        /// </summary>
        public string[] FileFilterNames => fileFilters.Keys.ToArray();

        public IFileInfoFilter this[string filterName]
        {
            get
            {
                int version;
                // The version is discarded, so an unknown name yields null rather than an error.
                return ReadFileFilter(filterName, out version);
            }
            set
            {
                // Assigning null deletes the entry instead of storing null, so the dictionary
                // never holds a null filter.
                if (value != null) StoreFileFilter(filterName, value);
                else RemoveFileFilter(filterName);
            }
        }

        public bool ContainsFileFilter(string filterName)
        {
            ArgumentChecker.CheckNotNull(filterName, nameof(filterName));
            return fileFilters.ContainsKey(filterName);
        }

        public IFileInfoFilter ReadFileFilter(string filterName, out int version)
        {
            ArgumentChecker.CheckNotNull(filterName, nameof(filterName));
            IFileInfoFilter fileFilter;
            if (fileFilters.TryGetValue(filterName, out fileFilter))
            {
                // No per-filter version is tracked, so every found filter reports the same
                // constant.
                version = 1;
                return fileFilter;
            }

            // The pair of -1 and null tells the caller the name is not registered.
            version = -1;
            return null;
        }

        /// <summary>Stores the filter under the name, replacing a filter of the same name.</summary>
        public void StoreFileFilter(string filterName, IFileInfoFilter filter)
        {
            ArgumentChecker.CheckNotNull(filterName, nameof(filterName));
            ArgumentChecker.CheckNotNull(filter, nameof(filter));
            // The indexer assignment overwrites an existing entry, where Add would throw.
            fileFilters[filterName] = filter;
        }

        public void RemoveFileFilter(string filterName)
        {
            ArgumentChecker.CheckNotNull(filterName, nameof(filterName));
            // Dictionary.Remove returns false for an absent key, and the result is ignored, so
            // removing an unknown name does nothing.
            fileFilters.Remove(filterName);
        }
    }
}
