/*
 * Describes one file or directory entry across its variants. It exposes the file infos by index, a
 * compare state for a range of variants, searches for unchanged variants, counts of subdirectories
 * and files, statistics, and a free Tag slot.
 */
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    public interface IFileVariant
    {
        string Name { get; }
        string ParentName { get; }
        string FullName { get; }
        bool IsDirectory { get; }
        bool IsFile { get; }
        int VariantCount { get; }

        FileCompareState CompareState { get; }
        /// <summary>
        /// A range of variants is given as a start index plus a length. minCompatibility defaults
        /// to 3 both here and in GetBestUnchangedFileVariantIndex.
        /// </summary>
        FileCompareState GetCompareState(int startVariantIndex, int length, int minCompatibility = 3);
        IFileInfo this [int index] { get; }
        IFileInfo OriginalFileInfo { get; }
        IFileInfo FirstFileInfo { get; }
        IFileInfo[] GetFileInfos(int startVariantIndex, int length);

        int[] GetUnchangedFileVariantIndices(int startVariantIndex, int length);
        int GetBestUnchangedFileVariantIndex(int startVariantIndex, int length, int minCompatibility = 3);
        int FindIndex(IFileInfo fileInfo);

        ulong TotalSubDirsFilesCount { get; }
        ulong TotalSubDirsCount { get; }
        ulong DirectFilesCount { get; }
        ulong DirectSubDirsCount { get; }

        IFileStatistics FileStatistics { get; }

        object Tag { get; set; }
    }
}
