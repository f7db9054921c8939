using GardeNo.HardlinkBackup.Engine.IO.Alpha;

namespace GardeNo.HardlinkBackup.Engine.IO.Default
{
    /// <summary>
    /// The access FileSystem starts with, before a program installs its own: the AlphaFS operations, called
    /// directly, without the privilege and impersonation wrapper.
    /// </summary>
    public class DefaultFileSystemAccess : AlphaFileSystemAccess
    {
    }
}
