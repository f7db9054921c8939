/*
 * Static entry points that hand work to PartedFileDescriptionTO. WriteParts passes every argument
 * straight through. Restoring reads a description from the given filename and then restores from
 * that loaded description. RestoreFile is RestoreFileTo with a null target filename.
 */
using GardeNo.HardlinkBackup.Engine.FileParts.TO;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Progress;

namespace GardeNo.HardlinkBackup.Engine.FileParts
{
    public static class PartedFileHelper
    {
        public static void WriteParts(
            string filename, 
            string[] comparefiles, 
            string targetfile = null, 
            bool readSecurity = true, 
            IProgressMonitor progressMonitor = null, 
            FileSystem fileSystem = null)
        {
            PartedFileDescriptionTO.WriteParts(filename, comparefiles, targetfile, readSecurity, progressMonitor, fileSystem);
        }

        public static void RestoreFile(string filename, bool writeSecurity = false, IProgressMonitor progressMonitor = null, FileSystem fileSystem = null)
        {
            RestoreFileTo(filename, null, writeSecurity, progressMonitor, fileSystem); 
        }

        public static void RestoreFileTo(
            string filename, 
            string targetfilename = null,
            bool writeSecurity = false,
            IProgressMonitor progressMonitor = null, 
            FileSystem fileSystem = null)
        {
            // The same filename is used twice: here to read the description, and again as the
            // first argument of RestoreFileTo on the loaded object.
            var partedFileDescription = PartedFileDescriptionTO.Read(filename, fileSystem);
            partedFileDescription.RestoreFileTo(filename, targetfilename, writeSecurity, progressMonitor, fileSystem); 
        }
    }
}
