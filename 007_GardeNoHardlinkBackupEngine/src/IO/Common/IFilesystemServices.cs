/*
 * Supplies a file system access with its FileSystem instance and a factory for the checksum
 * HashAlgorithm. It can also run an action under read or write privilege (PrivilegeAccess) for a
 * given path.
 */
using System.Security.Cryptography;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;

namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
    public interface IFilesystemServices
    {
        GardeNo.HardlinkBackup.Engine.IO.FileSystem FileSystemInstance { get; }
        HashAlgorithm CreateChecksumHashAlgorithm();
        void RunWithPrivileges(PrivilegeAccess access, string accessPath, System.Action action);
    }
}
