using System;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
  /// <summary>
  /// Which parts of a <see cref="BackupDefinitionModel"/> have been updated since the last reset.
  /// </summary>
  [Flags]
  public enum UpdateFlags
  {
    None = 0,

    UpdateByConvertData = 1,

    UpdateTiming = 2,

    UpdateBySessionInfo = 4,
  }
}
