/*
 * Adds hardlink operations to basic file access: creating a link, and listing a file's links as an
 * array or as a sequence.
 */
namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using System.Collections.Generic;

    public interface IFileAccessHardlink : IFileAccessBasicRead, IFileAccess, IFileAccessBasic
    {
        void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false);

        string[] GetHardlinks(string path);

        IEnumerable<string> EnumerateHardlinks(string path);
    }
}
