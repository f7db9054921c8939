/*
 * Delete steps have explicitly set values, so the default value 0 matches no member.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers.Delete;

[Serializable]
public enum DeleteOperation {
    DeleteDirectory = 7,
    DeleteFile = 8
}
