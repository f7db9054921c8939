/*
 * Backup worker contract: an iterating, named file-variant-store worker that also exposes its
 * backup settings.
 */
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup;

public interface IFileBackupWorker : IFileVariantStoreWorker, IIteratingWorker, INamed {
    FileBackupSettings BackupSettings { get; }
}
