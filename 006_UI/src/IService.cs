/*
 * Declares the backup UI's service interfaces and the BackupState enum. IBackupDefinitionEditor
 * holds a definition file, its run definition, existing and target backup sets, and change and
 * refresh state. IBackupController covers file opening, saving, closing, running and restoring,
 * and reports lifecycle events through callbacks registered and removed in add/remove pairs.
 * IBackupRunner connects to an IWorkerSessionClient and exposes a BackupFinishAction. BackupState
 * lists the values read from the controller's CurrentBackupState.
 */
using System;
using System.Collections.ObjectModel;

using GardeNo.Component;

using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

[ServiceInterface]
public interface IBackupDefinitionEditor
{
  void AddFileStateHandler(Action<string, bool> callback);
  void RemoveFileStateHandler(Action<string, bool> callback);

  string FileName { get; }
  string NiceFileName { get; }

  BackupDefinitionTO BackupDefinition { get; }
  BackupRunDefinitionTO BackupRunDefinition { get; }
  ObservableCollection<BackupSetTO> ExistingBackupSets { get; }

  /// <summary>
  /// The <c>BackupSetTO</c> to store new Backup beneath
  /// </summary>
  BackupSetTO TargetBackupSet { get; }

  /// <summary>
  /// The <c>BackupSetTO</c> to store new Backup beneath
  /// </summary>
  BackupSetTO TargetBackupSet2 { get; }

  /// <summary>
  /// Settable, unlike every other property of this interface, which is read-only.
  /// </summary>
  bool HasSecondBackupTarget { get; set; }

  bool HasChangedSinceLastSave { get; }

  int GetTargetNumber(string targetDirectory);
  void RefreshBackupSets();
  void ReloadExistingBackupSets();
  void SwitchOfflineTarget();
  GardeNo.States.IBooleanState IsRefreshingBackupSetsState { get; }

  /// <summary>
  /// LoadBackupDefinition and CloseBackupDefinition return a bool, while NewBackupDefinition and
  /// SaveBackupDefinition return nothing.
  /// </summary>
  void NewBackupDefinition(string fileName);
  bool LoadBackupDefinition(string fileName);
  void SaveBackupDefinition(string fileName);
  bool CloseBackupDefinition();
  void PrepareBackupRunDefinition();
}

/// <summary>
/// None is the first member and so the default value of a BackupState field.
/// </summary>
public enum BackupState
{
  None,
  Modifying,
  Executing,
  Finshed,
}

[ServiceInterface]
public interface IBackupController
{
  /// <summary>
  /// Each event kind has an add/remove pair; the file-created callback receives two strings, and
  /// the others receive one.
  /// </summary>
  void AddBackupFileLoadedHandler(Action<string> callback);
  void RemoveBackupFileLoadedHandler(Action<string> callback);
  void AddBackupFileCreatedHandler(Action<string, string> callback);
  void RemoveBackupFileCreatedHandler(Action<string, string> callback);
  void AddBackupStartedHandler(Action<string> callback);
  void RemoveBackupStartedHandler(Action<string> callback);
  void AddBackupFinishedHandler(Action<string> callback);
  void RemoveBackupFinishedHandler(Action<string> callback);
  void AddBackupClosedHandler(Action<string> callback);
  void RemoveBackupClosedHandler(Action<string> callback);

  BackupState CurrentBackupState { get; }

  string FileName { get; }
  string NiceFileName { get; }
  bool IsScriptMode { get; }

  bool NewBackupFile();
  bool Start();
  void Reset();
  bool ConnectSession(SessionInfoTO sessionInfo);
  bool OpenBackupFile(string fileName);
  bool ShowBackupSetsSummary(string[] backupSetDirectories);
  bool ExecuteBackup();
  void StopBackup();
  bool IsBackupRunning();
  bool OpenBackupFileAndExecuteBackup(string fileName);
  /// <summary>
  /// ExecuteRestore alone takes a BackupRestoreDefinitionTO; ExecuteScript takes several file names
  /// plus a target set name for the last one and returns nothing.
  /// </summary>
  bool ExecuteRestore(BackupRestoreDefinitionTO restoreDefinition);
  void ExecuteScript(string[] backupFileNames, string targetBackupSetNameForLast);
  bool SaveBackupFile();
  bool SaveAsBackupFile();
  bool CloseBackupFile();
  bool CloseBackupFile(bool showMainPage);
  bool OpenBackupFile();
  bool ReopenBackupFile();
  void ShowCurrentBackupPage();
}

/// <summary>Service client</summary>
[ServiceInterface]
public interface IBackupRunner
{
  void Connect(IWorkerSessionClient sessionClient);
  void Disconnect();
  /// <summary>
  /// Returns a bool and also sets abortBackup, which every implementation must assign before
  /// returning normally because it is an out parameter.
  /// </summary>
  bool RequestCloseBackup(out bool abortBackup);
  BackupFinishAction BackupFinishAction { get; }

}
