/*
 * Represents a directory in the backup tree and keeps a FileStatistics for it, filled as children
 * are reported through BeforeNewChild. Files add their type, compare state and length, while
 * subdirectories add themselves plus the numbers their own statistics hold at that moment. The
 * count properties therefore cover the whole subtree only when each subdirectory is complete
 * before it is reported.
 */
using System;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    [Serializable()]
    public class DirectoryFileVariant : FileVariant
    {
        private readonly FileStatistics fileStatistics = new FileStatistics();

        public DirectoryFileVariant(string name, string parentName, IFileInfo[] fileInfos) : base(name, parentName, fileInfos)
        {
        }

        public override bool IsDirectory
        {
            get { return true; }
        }

        public override bool IsFile
        {
            get { return false; }
        }

        public override ulong TotalSubDirsFilesCount
        {
            // The Subdirectory range counts only files found inside nested subdirectories and
            // leaves out files placed directly in this one.
            get { return fileStatistics.GetTotalFileCount(FileCountRange.Subdirectory); }
        }

        public override ulong TotalSubDirsCount
        {
            get { return fileStatistics.TotalSubDirsCount; }
        }

        public override ulong DirectFilesCount
        {
            get { return fileStatistics.DirectFilesCount; }
        }

        public override ulong DirectSubDirsCount
        {
            get { return fileStatistics.DirectSubDirsCount; }
        }

        public override IFileStatistics FileStatistics
        {
            get { return fileStatistics; }
        }

        internal void BeforeNewChild(IFileVariant fileVariant)
        {
            // Children whose ParentName differs from this directory's FullName are ignored, so
            // only direct children are added here; deeper entries arrive through their
            // subdirectory's statistics.
            if (fileVariant.ParentName.Equals(FullName))
            {
                if (fileVariant.IsFile)
                {
                    IFileInfo fileInfo = fileVariant.FirstFileInfo;
                    // A file with no FirstFileInfo is skipped and leaves no trace in any count.
                    if (fileInfo != null)
                    {
                        fileStatistics.AddFile(fileInfo.FileType, fileVariant.CompareState, (ulong) fileInfo.Length);
                    }
                }
                else if(fileVariant.IsDirectory && fileVariant.FileStatistics != null)
                {
                    // Falls back to Directory when the original file info is missing so that
                    // GetFileTypeIndex does not throw.
                    FileType type = fileVariant.OriginalFileInfo?.FileType ?? FileType.Directory;
                    // The child's numbers are copied at this moment, so anything added to the
                    // child afterwards never reaches this directory.
                    fileStatistics.AddSubDirectory(type, fileVariant.FileStatistics);
                }
            }
        }
    }
}
