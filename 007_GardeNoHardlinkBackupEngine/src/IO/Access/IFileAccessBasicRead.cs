namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using GardeNo.Progress;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Most basic file access only mentioning the file system and how the classes files are accessed.
    /// </summary>
    public interface IFileAccessBasicRead : IFileAccess
    {
        FileStream OpenRead(string path, FileShare share);

        bool FileExists(string path);

        bool DirectoryExists(string path);

        IEnumerable<string> ListEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null);

        byte[] ReadAllBytes(string sourceFile, CopyFileOptions copyFileOptions, out CopyResult copyResult, IProgressMonitor progressMonitor = null);
    }

}
