/*
 * Extension helpers that classify an IteratedFileType as a file or a directory and build one from
 * two flags. A directory value is either being entered or being finished.
 */
namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public static class IteratedFileTypeExtension
    {
        /// <summary>
        /// Any value other than File counts as a directory, so both EnteringDirectory and
        /// FinishingDirectory return true.
        /// </summary>
        public static bool IsDirectory(this IteratedFileType fileType)
        {
            return fileType != IteratedFileType.File;
        }

        public static bool IsFile(this IteratedFileType fileType)
        {
            return fileType == IteratedFileType.File;
        }

        public static bool IsEntering(this IteratedFileType fileType)
        {
            return fileType == IteratedFileType.EnteringDirectory;
        }

        /// <summary>
        /// isEntering is ignored for files; Create(true, false) gives FinishingDirectory.
        /// </summary>
        public static IteratedFileType Create(bool isDirectory, bool isEntering = true)
        {
            return isDirectory
                ? isEntering ? IteratedFileType.EnteringDirectory : IteratedFileType.FinishingDirectory
                : IteratedFileType.File;
        }
    }
}
