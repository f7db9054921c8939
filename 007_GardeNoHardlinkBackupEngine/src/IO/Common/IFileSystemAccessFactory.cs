/*
 * Factory that produces IFileSystemAccess instances.
 */
using GardeNo.Progress;

namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
    public interface IFileSystemAccessFactory
    {
        IFileSystemAccess Create();
    }
}
