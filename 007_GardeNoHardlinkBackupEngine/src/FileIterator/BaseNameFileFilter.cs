/*
 * Limits an inner filter to entries below a base path. Names that don't start with the base pass
 * through unchanged. Names that do have the base stripped and go to the inner filter, with the
 * root extended by the base. If the inner filter renames the remainder, the base is put back in
 * front of the new name.
 */
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public class BaseNameFileFilter : IFileFilter
    {
        private readonly string baseName;
        private readonly IFileFilter filter;

        public BaseNameFileFilter(string baseName, IFileFilter filter)
        {
            ArgumentChecker.CheckNotNull(baseName, nameof(baseName));
            ArgumentChecker.CheckNotNull(filter, nameof(filter));
            // The base is normalised once with the same helper GetFilteredName applies to
            // directory names, so both sides of the prefix test take the same form.
            this.baseName = PathUtilities.GetSuffixedPathName(baseName);
            this.filter = filter;
        }

        #region Implementation of IFileFilter.

        public string BaseName => baseName;

        public IFileFilter Filter => filter;

        public bool IsApplying(string root, string name, bool isDirectory)
        {
            // Always applies; the base-prefix check happens inside the two filtering methods.
            return true;
        }

        public string GetFilteredName(string root, string name, bool isDirectory)
        {
            string suffixedName;
            // Directory names get the same treatment as the stored base, so a directory named
            // exactly as the base can pass the prefix test.
            if (isDirectory) suffixedName = PathUtilities.GetSuffixedPathName(name);
            else suffixedName = name;

            if (suffixedName.StartsWith(baseName))
            {
                var remainingName = PathUtilities.GetCleanPathName(suffixedName.Substring(baseName.Length));
                var remainingRoot = PathUtilities.GetCleanPathName(PathUtilities.CombinePaths(root, baseName));
                var filteredName = filter.GetFilteredName(remainingRoot, remainingName, isDirectory);
                // A null from the inner filter rejects the entry as a whole.
                if (filteredName == null) return null;
                // When the inner filter leaves the remainder unchanged, the caller's original name
                // is returned rather than one rebuilt from base and remainder.
                if (filteredName == remainingName) return name;
                return PathUtilities.CombinePaths(baseName, filteredName);
            }
            return name;
        }

        public IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo,
            Engine.IO.FileSystem fileSystem)
        {
            // Unlike GetFilteredName, the name here is neither suffixed nor cleaned before the
            // prefix test and the strip.
            if (name.StartsWith(baseName))
            {
                var nameWoBase = name.Substring(baseName.Length);
                return filter.GetFilteredFileInfo(PathUtilities.CombinePaths(root, baseName), nameWoBase, fileInfo,
                    fileSystem);
            }
            return fileInfo;
        }

        #endregion
    }
}
