/*
 * Lets a worker expose the FileVariantStore it holds.
 */
using GardeNo.HardlinkBackup.Engine.FileVariant;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem
{
    public interface IFileVariantStoreWorker
    {
        FileVariantStore FileVariantStore { get; }
    }
}
