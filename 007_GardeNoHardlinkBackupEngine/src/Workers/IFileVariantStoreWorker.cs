/*
 * Contract for an iterating, named worker that exposes the FileVariantStore it works on.
 */
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers;

public interface IFileVariantStoreWorker : IIteratingWorker, INamed {
    FileVariantStore FileVariantStore { get; }
}
