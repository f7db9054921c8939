using System.Collections.Generic;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    /// <summary>
    /// The walk order of file and directory names (FullName's case-insensitive comparer): per level directories
    /// before files, an entering directory before its content and a finishing one after it.
    /// </summary>
    public static class FileNameComparer
    {
        private static readonly FullName.IFileNameComparer comparer = (FullName.IFileNameComparer)FullName.FULL_NAME_COMPARER_CASE_INSENSITIVE;

        public static readonly IComparer<string> FileInstance = Comparer<string>.Create(CompareFileNames);

        public static readonly IComparer<string> EnterDirInstance = Comparer<string>.Create((x, y) => CompareDirectoryNames(x, true, y, true));

        public static int CompareFileNames(string x, string y)
        {
            return comparer.CompareFileNames(x, y);
        }

        public static int CompareFileNames(string x, bool xdir, bool xenter, string y, bool ydir, bool yenter)
        {
            return comparer.Compare(x, xdir, xenter, y, ydir, yenter);
        }

        public static int CompareDirectoryNames(string x, bool xenter, string y, bool yenter)
        {
            return comparer.CompareDirectoryNames(x, xenter, y, yenter);
        }
    }
}
