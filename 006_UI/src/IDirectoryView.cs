/*
 * Service interface for showing a new or existing SourceDirectoryTO; each call passes a callback
 * receiving a SourceDirectoryTO and a flag.
 */
using System.Collections.Generic;

using GardeNo.Component;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

[ServiceInterface]
public interface IDirectoryView
{
  void LoadAndShowNewDirectory(SourceDirectoryTO sourceDirectory, bool isSingleMirror, System.Action<SourceDirectoryTO, bool> sourceUpdatedAction);
  /// <summary>
  /// Only the existing-directory method also receives a sequence of valid names.
  /// </summary>
  void LoadAndShowExisting(SourceDirectoryTO sourceDirectory, bool isSingleMirror, System.Action<SourceDirectoryTO, bool> sourceUpdatedAction, IEnumerable<string> validNames);
}
