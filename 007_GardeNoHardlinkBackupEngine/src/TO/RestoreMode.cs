/*
 * Restore flags are powers of two, so they combine; for example, DeletedFiles | ChangedFiles gives
 * 3.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.TO;

[Serializable, Flags]
public enum RestoreMode {
    DeletedFiles = 1,
    ChangedFiles = 2,
    UnchangedFiles = 4,
    RemoveNewFiles = 8,
}
