/*
 * Serializable kind of scan step: a single file or a directory.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan;

[Serializable]
public enum ScanOperation {
    ScanFile,
    ScanDirectory
}
