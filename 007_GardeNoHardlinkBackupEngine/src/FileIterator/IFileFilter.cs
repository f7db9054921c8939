/*
 * Declares an obsolete filter that decides whether it applies to an entry under a root. For such
 * an entry it returns a filtered name and a filtered file info built with the FileSystem wrapper.
 */
using System;
using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.IO;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    #pragma warning disable 612 //Backward compability until 'auto owning' is fully implemented.
    [Obsolete]
    public interface IFileFilter
    {
        bool IsApplying(string root, string name, bool isDirectory);
        string GetFilteredName(string root, string name, bool isDirectory);
        IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo, FileSystem fileSystem);
    }
    #pragma warning restore 612
}
