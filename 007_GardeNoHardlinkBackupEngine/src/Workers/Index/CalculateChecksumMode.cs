/*
 * Selects which files get checksums, ranging from none to all source and linked files.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers.Index;

public enum CalculateChecksumMode {
    None,
    MissingChecksums,
    LinkedTargetChecksums,
    AllTargetChecksums,
    AllSourceChecksums,
    AllSourceAndLinkedChecksums
}
