using System;
using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.UI.Resources;
using GardeNo.Transfer;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
#pragma warning disable 1591

namespace GardeNo.HardlinkBackup.UI.DialogCore {
  public partial class BackupDefinitionModel : AbstractTO, IComparable<BackupDefinitionModel> {
    private readonly BackupRunDefinitionTO backupRunDefinition = new BackupRunDefinitionTO(new BackupDefinitionTO());
    private readonly SessionInfoTO sessionInfo = new SessionInfoTO {SessionState = SessionState.Init};
    private BackupDefinitionStatus status;
    private DateTime nextExecutionTime = DateTime.MinValue;
    private BackupSetTO lastBackupSetCached = null;
    private UpdateFlags updateStatus = UpdateFlags.UpdateByConvertData | UpdateFlags.UpdateTiming | UpdateFlags.UpdateBySessionInfo;

    public BackupDefinitionModel(string fileName, bool isLastExecuted) {
      backupRunDefinition.BackupDefinition.FileName = fileName;
      sessionInfo.Name = fileName;

      RefreshLastBackupSet();
    }

    /// <summary>
    /// Updates the properties.
    /// </summary>
    private void UpdateProperties() {
      System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
      if ((dispatcher != null) && !dispatcher.CheckAccess()) {
        dispatcher.Invoke(UpdateProperties);
      }
      else {
        FirePropertyChanged(nameof(NiceFileName));
        FirePropertyChanged(nameof(DirectoryText));
        FirePropertyChanged(nameof(ShortDescription));
        FirePropertyChanged(nameof(Title));
        FirePropertyChanged(nameof(LastBackupDate));
        FirePropertyChanged(nameof(LastBackupTime));
        FirePropertyChanged(nameof(LastBackupDateTime));
        FirePropertyChanged(nameof(NextExecutionTime));
        FirePropertyChanged(nameof(IsExecuting));
        FirePropertyChanged(nameof(ProgressPromille));
      }
    }

    /// <summary>
    /// Resets the update state.
    /// </summary>
    public void ResetUpdateState() {
      updateStatus = UpdateFlags.None;
    }

    /// <summary>Determines whether [is updated] [the specified requested stati].</summary>
    /// <param name="requestedStati">The requested stati.</param>
    /// <returns>
    ///   <c>true</c> if [is updated] [the specified requested stati]; otherwise, <c>false</c>.</returns>
    public bool IsUpdated(params UpdateFlags[] requestedStati) {
      foreach (UpdateFlags requestedStatus in requestedStati) {
        if ((updateStatus & requestedStatus) == requestedStatus)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Refershes the last backup set.
    /// </summary>
    public void RefreshLastBackupSet() {
      BackupDefinitionStatus nextStatus = BackupDefinitionStatus.Offline;
      string fileName = backupRunDefinition.BackupDefinition.FileName;
      BackupDefinitionTO newBackupDefinition = fileName == null ? null : BackupDefinitionTO.Read(fileName, null);

      if (newBackupDefinition != null) {
        BackupDefinitionFeature.EnforceLicenseLimits(newBackupDefinition);
        nextStatus = BackupDefinitionStatus.TargetOffline;
        foreach (string targetDirectory in newBackupDefinition.TargetDirectoriesAbsolute) {
          if (!string.IsNullOrEmpty(targetDirectory) && FileSystem.Instance.DirectoryExists(targetDirectory)) {
            nextStatus = BackupDefinitionStatus.Online;
          }
        }

        if (!backupRunDefinition.BackupDefinition.Equals(newBackupDefinition))
          backupRunDefinition.BackupDefinition.CopyFrom(newBackupDefinition, null);
      }
      else { // offline
        backupRunDefinition.BackupDefinition.Clear();
        backupRunDefinition.BackupDefinition.FileName = fileName;
      }

      status = nextStatus;
      lastBackupSetCached = null;
      BackupRunDefinition.RefreshBackupTargets(null, null, false, null, true);

      updateStatus = UpdateFlags.UpdateByConvertData;
      UpdateProperties();
    }

    /// <summary>
    /// Updates the backup session info. For example backup session could be active and the session info could be requested by progress info.
    /// </summary>
    /// <param name="sessionInfo">The session information.</param>
    public void UpdateBackupSessionInfo(SessionInfoTO sessionInfo) {
      ArgumentChecker.CheckNotNull(sessionInfo, "sessionInfo");
      this.sessionInfo.CopyFrom(sessionInfo, null);
      updateStatus |= UpdateFlags.UpdateBySessionInfo;

      UpdateProperties();
    }

    /// <summary>
    /// Resets the session information.
    /// </summary>
    public void ResetBackupSessionInfo() {
      string name = sessionInfo.Name;
      sessionInfo.Clear();
      sessionInfo.Name = name;
      UpdateProperties();
    }

    /// <summary>
    /// Gets the status.
    /// </summary>
    /// <value>The status.</value>
    public BackupDefinitionStatus Status => status;

    /// <summary>
    /// Gets the backup run definition.
    /// </summary>
    /// <value>The backup run definition.</value>
    public BackupRunDefinitionTO BackupRunDefinition => backupRunDefinition;

    /// <summary>
    /// Gets the session information.
    /// </summary>
    /// <value>The session information.</value>
    public SessionInfoTO SessionInfo => sessionInfo;

    /// <summary>
    /// Gets the backup progress promille.
    /// </summary>
    /// <value>The backup progress promille.</value>
    public int ProgressPromille {
      get {
        if (sessionInfo.SessionState == SessionState.Executing) {
          WorkerSessionInfoTO workerSessionInfo = sessionInfo.GetExtraInfo<WorkerSessionInfoTO>();
          return workerSessionInfo == null ? 0 : workerSessionInfo.Progress.GetProgressAsInt(1000);
        }
        return 0;
      }
    }

    /// <summary>
    /// Gets or sets the next execution time.
    /// </summary>
    /// <value>The next execution time.</value>
    public DateTime NextExecutionTime {
      get {
        return nextExecutionTime;
      }
      set {

        nextExecutionTime = value;
        updateStatus |= UpdateFlags.UpdateTiming;
        UpdateProperties();
      }
    }

    /// <summary>
    /// Return value indicates if backup definition has an executiondate.
    /// </summary>
    public bool IsLastExecuted => !LastBackupDateTime.Equals(DateTime.MinValue);

    /// <summary>
    /// Gets the backup definition.
    /// </summary>
    /// <value>The backup definition.</value>
    public BackupDefinitionTO BackupDefinition => BackupRunDefinition.BackupDefinition;

    /// <summary>
    /// Gets the backup targets.
    /// </summary>
    /// <value>The backup targets.</value>
    public BackupTargetTO[] BackupTargets => BackupRunDefinition.BackupTargetsAsArray;

    /// <summary>
    /// Gets the name of the nice file.
    /// </summary>
    /// <value>The name of the nice file.</value>
    public string NiceFileName => BackupDefinition.FileName == null ? GlobalStrings.NewFileName() : PathUtilities.GetFileName(BackupDefinition.FileName, false);

    /// <summary>
    /// Gets the directory text.
    /// </summary>
    /// <value>The directory text.</value>
    public string DirectoryText =>
        BackupDefinition.FileName == null || string.IsNullOrWhiteSpace(PathUtilities.GetParentPath(BackupDefinition.FileName, false)) ? "" : $"({PathUtilities.GetParentPath(BackupDefinition.FileName, false)})";

    /// <summary>
    /// Gets a value indicating whether this instance is open enabled.
    /// </summary>
    /// <value><c>true</c> if this instance is open enabled; otherwise, <c>false</c>.</value>
    public bool IsOpenEnabled {
      get {
        switch (Status) {
          case BackupDefinitionStatus.Offline: return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is execute enabled.
    /// </summary>
    /// <value><c>true</c> if this instance is execute enabled; otherwise, <c>false</c>.</value>
    public bool IsExecuteEnabled {
      get {
        if (IsExecuting)
          return false;

        switch (Status) {
          case BackupDefinitionStatus.Offline:
          case BackupDefinitionStatus.TargetOffline: return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Gets the last backup date.
    /// </summary>
    /// <value>The last backup date.</value>
    public DateTime LastBackupDateTime {
      get {
        if (sessionInfo.SessionState == SessionState.Executing) {
          WorkerSessionInfoTO workerSessionInfo = sessionInfo.GetExtraInfo<WorkerSessionInfoTO>();
          return workerSessionInfo == null ? DateTime.MinValue : workerSessionInfo.Progress.StartTime;
        }

        BackupSetTO backupSet = LastBackupSet;
        if (Status != BackupDefinitionStatus.Online || (backupSet == null))
          return DateTime.MinValue;

        return backupSet.BackupDate;
      }
    }

    /// <summary>
    /// Gets the last backup set.
    /// </summary>
    /// <value>The last backup set.</value>
    public BackupSetTO LastBackupSet {
      get {
        if (lastBackupSetCached == null) {
          lock (this) {
            if (lastBackupSetCached == null) {
              lastBackupSetCached = BackupRunDefinition.LastBackupSet;
            }
          }
        }

        return lastBackupSetCached;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is last backup failed.
    /// </summary>
    /// <value><c>true</c> if this instance is last backup failed; otherwise, <c>false</c>.</value>
    public bool IsLastBackupFailed {
      get {
        if (sessionInfo.SessionState == SessionState.Executing) {
          return false;
        }

        BackupSetTO backupSet = LastBackupSet;
        if (Status != BackupDefinitionStatus.Online || (backupSet == null))
          return false;

        return backupSet.BackupStatus == BackupStatus.InProgress;
      }
    }

    /// <summary>
    /// Gets the last backup date.
    /// </summary>
    /// <value>The last backup date.</value>
    public string LastBackupDate {
      get {
        DateTime lastBackupDate = LastBackupDateTime;
        if (lastBackupDate == DateTime.MinValue) {
          return Status != BackupDefinitionStatus.Online ? HomePageStrings.LastBackupDateOffline() : HomePageStrings.LastBackupDateNever();
        }

        return lastBackupDate.ToNiceRelativeDayString();
      }
    }

    /// <summary>
    /// Gets the last backup time.
    /// </summary>
    /// <value>The last backup time.</value>
    public string LastBackupTime {
      get {
        DateTime lastBackupDate = LastBackupDateTime;
        if (lastBackupDate == DateTime.MinValue)
          return string.Empty;

        return string.Format(CommonResources.ShortTimeCompletePattern, lastBackupDate);
      }
    }

    /// <summary>
    /// Gets the next backup date.
    /// </summary>
    /// <value>The next backup date.</value>
    public string NextBackupDate {
      get {
        if (NextExecutionTime.Equals(DateTime.MinValue)) {
          return HomePageStrings.NextBackupDateUnknown();
        }

        return NextExecutionTime.ToNiceRelativeDayString();
      }
    }


    /// <summary>
    /// Gets the next backup time.
    /// </summary>
    /// <value>The next backup time.</value>
    public string NextBackupTime {
      get {
        if (NextExecutionTime.Equals(DateTime.MinValue)) {
          return "";
        }

        return string.Format(CommonResources.ShortTimeCompletePattern, NextExecutionTime);
      }
    }

    /// <summary>
    /// Gets the title.
    /// </summary>
    /// <value>The title.</value>
    public string Title {
      get {
        if (Status == BackupDefinitionStatus.Offline) {
          return HomePageStrings.TitleOfflineContent();
        }

        if (string.IsNullOrWhiteSpace(BackupDefinition.Description))
          return "";
        return BackupDefinition.Description;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance has title.
    /// </summary>
    /// <value><c>true</c> if this instance has title; otherwise, <c>false</c>.</value>
    public bool HasTitle {
      get {
        if (Status == BackupDefinitionStatus.Offline) {
          return false;
        }
        return !string.IsNullOrWhiteSpace(BackupDefinition.Description);
      }
    }

    /// <summary>
    /// Gets the short description.
    /// </summary>
    /// <value>The short description.</value>
    public string ShortDescription {
      get {
        if (Status == BackupDefinitionStatus.Offline) {
          return "";
        }

        return TextVariableReplacer.FromText(HomePageStrings.DescriptionPattern(), BackupDefinition).ReplacedText;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is next executed.
    /// </summary>
    /// <value><c>true</c> if this instance is next executed; otherwise, <c>false</c>.</value>
    public bool IsNextExecuted => !nextExecutionTime.Equals(DateTime.MinValue) && (DateTime.Now.CompareTo(nextExecutionTime) <= 0) && !IsExecuting;

    /// <summary>
    /// Gets a value indicating whether this instance is executing.
    /// </summary>
    /// <value><c>true</c> if this instance is executing; otherwise, <c>false</c>.</value>
    public bool IsExecuting => sessionInfo.SessionState == SessionState.Executing;

    public int CompareTo(BackupDefinitionModel other) {
      if (other == null)
        return -1;

      switch (Status) {
        case BackupDefinitionStatus.Offline:
          break;
        case BackupDefinitionStatus.TargetOffline:
          switch (other.Status) {
            case BackupDefinitionStatus.Offline: return -1;
            case BackupDefinitionStatus.Online: return 1;
            default: return CompareToFilename(other);
          }
        case BackupDefinitionStatus.Online:
          switch (other.Status) {
            case BackupDefinitionStatus.Offline: return -1;
            case BackupDefinitionStatus.TargetOffline: return -1;
            case BackupDefinitionStatus.Online: break;
          }

          int compareValue = other.LastBackupDateTime.CompareTo(LastBackupDateTime);
          if (compareValue == 0) {
            compareValue = CompareToFilename(other);
          }

          return compareValue;
      }

      switch (other.Status) {
        case BackupDefinitionStatus.TargetOffline: return 1;
        case BackupDefinitionStatus.Online: return 1;
      }

      return CompareToFilename(other);
    }

    private int CompareToFilename(BackupDefinitionModel other) {
      if (other == null)
        return -1;

      string fileName = BackupDefinition.FileName;
      string otherFileName = other.BackupDefinition.FileName;
      if (fileName == otherFileName)
        return 0;
      if (fileName == null)
        return 1;
      if (otherFileName == null)
        return -1;

      return string.CompareOrdinal(fileName, otherFileName);
    }
  }
}
