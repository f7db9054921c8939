/*
 * Holds cloneable file and directory statistics for one directory. It has fixed totals and direct
 * counts, plus queries whose scope is chosen by FileCountRange. Counts and sizes can also be
 * filtered by file types or by compare states.
 */
using System;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    public interface IFileStatistics : ICloneable
    {
        ulong TotalFilesCount { get; }
        ulong TotalFilesSize { get; }
        ulong TotalSubDirsCount { get; }
        ulong DirectSubDirsCount { get; }
        ulong DirectFilesCount { get; }
        ulong DirectFilesSize { get; }

        /// <summary>
        /// Every query defaults to FileCountRange.Direct, so a call without a range covers only
        /// entries directly below this directory.
        /// </summary>
        ulong GetTotalFileCount(FileCountRange range = FileCountRange.Direct);
        ulong GetTotalFileSize(FileCountRange range = FileCountRange.Direct);
        ulong GetTotalDirectoryCount(FileCountRange range = FileCountRange.Direct);
        ulong GetTotalDirectorySize(FileCountRange range = FileCountRange.Direct);

        /// <summary>
        /// The params arrays let one call sum several file types or compare states. The element
        /// type of the array decides which overload is used.
        /// </summary>
        ulong GetFileCount(FileCountRange range = FileCountRange.Direct, params FileType[] fileTypes);
        ulong GetFileSize(FileCountRange range = FileCountRange.Direct, params FileType[] fileTypes);
        ulong GetFileCount(FileCountRange range = FileCountRange.Direct, params FileCompareState[] fileCompareStates);
        ulong GetFileSize(FileCountRange range = FileCountRange.Direct, params FileCompareState[] fileCompareStates);
    }
}
