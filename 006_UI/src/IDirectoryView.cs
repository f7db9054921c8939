using System.Collections.Generic;

using GardeNo.Component;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

[ServiceInterface]
public interface IDirectoryView
{
  void LoadAndShowNewDirectory(SourceDirectoryTO source, bool includeSystem, System.Action<SourceDirectoryTO, bool> OkCallback);
  void LoadAndShowExisting(SourceDirectoryTO source, bool includeSystem, System.Action<SourceDirectoryTO, bool> OkCallback, IEnumerable<string> checkForPrefixUnique);
}
