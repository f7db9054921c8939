/*
 * Describes a backup destination by its target directory, set name and backup set.
 */
namespace GardeNo.HardlinkBackup.Engine.TO;

public interface IBackupTarget {
    string TargetDirectory { get; }
    string TargetBackupSetName { get; }
    IBackupSet TargetBackupSet { get; }
}
