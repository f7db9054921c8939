using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[DebuggerNonUserCode]
internal sealed class BackupProgressPageStrings
{
  private static ResourceManager _ResourceManager;
  private static CultureInfo _Culture;

  internal BackupProgressPageStrings()
  {
  }

  internal static ResourceManager GetResourceManager()
  {
    if (_ResourceManager == null)
    {
      ResourceManager resourceManager = new ResourceManager("GardeNo.HardlinkBackup.UI.Resources.BackupProgressPage.Resources", typeof(BackupProgressPageStrings).Assembly);
      _ResourceManager = resourceManager;
    }
    return _ResourceManager;
  }

  internal static CultureInfo GetCulture()
  {
    return _Culture;
  }

  internal static void SetCulture(CultureInfo culture)
  {
    _Culture = culture;
  }

  internal static string BackupDescriptionPattern()
  {
    return GetResourceManager().GetString("BackupDescriptionPattern", _Culture);
  }

  internal static string DeleteDescriptionPattern()
  {
    return GetResourceManager().GetString("DeleteDescriptionPattern", _Culture);
  }

  internal static string DeleteDescriptionPatternTarget()
  {
    return GetResourceManager().GetString("DeleteDescriptionPatternTarget", _Culture);
  }

  internal static string DeleteDescriptionPatternTargetAnd()
  {
    return GetResourceManager().GetString("DeleteDescriptionPatternTargetAnd", _Culture);
  }

  internal static string DeleteWorker()
  {
    return GetResourceManager().GetString("DeleteWorker", _Culture);
  }

  internal static string ElapsedTimeLabelContent()
  {
    return GetResourceManager().GetString("ElapsedTimeLabel_Content", _Culture);
  }

  internal static string FinishActionLabelContent()
  {
    return GetResourceManager().GetString("FinishActionLabel_Content", _Culture);
  }

  internal static string FinishTimeLabelContent()
  {
    return GetResourceManager().GetString("FinishTimeLabel_Content", _Culture);
  }

  internal static string InitializeBackupWorker()
  {
    return GetResourceManager().GetString("InitializeBackupWorker", _Culture);
  }

  internal static string OperationBackupPausedMessage()
  {
    return GetResourceManager().GetString("OperationBackupPaused_message", _Culture);
  }

  internal static string QuestionCancelBackup()
  {
    return GetResourceManager().GetString("QuestionCancelBackup", _Culture);
  }

  internal static string QuestionCancelBackupAction()
  {
    return GetResourceManager().GetString("QuestionCancelBackup_action", _Culture);
  }

  internal static string QuestionCancelBackupTitle()
  {
    return GetResourceManager().GetString("QuestionCancelBackup_title", _Culture);
  }

  internal static string QuestionCancelOrContinueBackup()
  {
    return GetResourceManager().GetString("QuestionCancelOrContinueBackup", _Culture);
  }

  internal static string QuestionCancelOrContinueBackupAbort()
  {
    return GetResourceManager().GetString("QuestionCancelOrContinueBackup_abort", _Culture);
  }

  internal static string QuestionCancelOrContinueBackupContinue()
  {
    return GetResourceManager().GetString("QuestionCancelOrContinueBackup_continue", _Culture);
  }

  internal static string QuestionCancelOrContinueBackupTitle()
  {
    return GetResourceManager().GetString("QuestionCancelOrContinueBackup_title", _Culture);
  }

  internal static string QuestionCancelRestore()
  {
    return GetResourceManager().GetString("QuestionCancelRestore", _Culture);
  }

  internal static string QuestionCancelRestoreAction()
  {
    return GetResourceManager().GetString("QuestionCancelRestore_action", _Culture);
  }

  internal static string QuestionCancelRestoreTitle()
  {
    return GetResourceManager().GetString("QuestionCancelRestore_title", _Culture);
  }

  internal static string QuestionOperationPausedResume()
  {
    return GetResourceManager().GetString("QuestionOperationPaused_resume", _Culture);
  }

  internal static string QuestionOperationPausedTitle()
  {
    return GetResourceManager().GetString("QuestionOperationPaused_title", _Culture);
  }

  internal static string QuestionOperationRestorePausedMessage()
  {
    return GetResourceManager().GetString("QuestionOperationRestorePaused_message", _Culture);
  }

  internal static string RemainingLabelContent()
  {
    return GetResourceManager().GetString("RemainingLabel_Content", _Culture);
  }

  internal static string RestoreDescriptionPattern()
  {
    return GetResourceManager().GetString("RestoreDescriptionPattern", _Culture);
  }

  internal static string RestrictedNetwork()
  {
    return GetResourceManager().GetString("RestrictedNetwork", _Culture);
  }

  internal static string ScanBackupWorker()
  {
    return GetResourceManager().GetString("ScanBackupWorker", _Culture);
  }

  internal static string ScanRestoreWorker()
  {
    return GetResourceManager().GetString("ScanRestoreWorker", _Culture);
  }

  internal static string ScanSourcesTextPattern()
  {
    return GetResourceManager().GetString("ScanSourcesTextPattern", _Culture);
  }

  internal static string StartTimeLabelContent()
  {
    return GetResourceManager().GetString("StartTimeLabel_Content", _Culture);
  }

  internal static string StatusMessageFailedMessage()
  {
    return GetResourceManager().GetString("StatusMessage_Failed_message", _Culture);
  }

  internal static string StatusMessageFailedTitle()
  {
    return GetResourceManager().GetString("StatusMessage_Failed_title", _Culture);
  }

  internal static string StatusMessageFinishedMessage()
  {
    return GetResourceManager().GetString("StatusMessage_Finished_message", _Culture);
  }

  internal static string StatusMessageFinishedTitle()
  {
    return GetResourceManager().GetString("StatusMessage_Finished_title", _Culture);
  }

  internal static string StatusMessageFinishedWEMessage()
  {
    return GetResourceManager().GetString("StatusMessage_FinishedWE_message", _Culture);
  }

  internal static string StatusMessageStartedTitle()
  {
    return GetResourceManager().GetString("StatusMessage_Started_title", _Culture);
  }

  internal static string StatusMessageRestoreFailedMessage()
  {
    return GetResourceManager().GetString("StatusMessageRestore_Failed_message", _Culture);
  }

  internal static string StatusMessageRestoreFailedTitle()
  {
    return GetResourceManager().GetString("StatusMessageRestore_Failed_title", _Culture);
  }

  internal static string StatusMessageRestoreFinishedMessage()
  {
    return GetResourceManager().GetString("StatusMessageRestore_Finished_message", _Culture);
  }

  internal static string StatusMessageRestoreFinishedTitle()
  {
    return GetResourceManager().GetString("StatusMessageRestore_Finished_title", _Culture);
  }

  internal static string StatusMessageRestoreFinishedWEMessage()
  {
    return GetResourceManager().GetString("StatusMessageRestore_FinishedWE_message", _Culture);
  }

  internal static string StatusMessageRestoreStartedTitle()
  {
    return GetResourceManager().GetString("StatusMessageRestore_Started_title", _Culture);
  }

  internal static string TargetOffline()
  {
    return GetResourceManager().GetString("TargetOffline", _Culture);
  }

  internal static string TaskBuildOverallSummary()
  {
    return GetResourceManager().GetString("Task_BuildOverallSummary", _Culture);
  }

  internal static string TaskBuildSummaries()
  {
    return GetResourceManager().GetString("Task_BuildSummaries", _Culture);
  }

  internal static string TaskInitializeCheckAccessRights()
  {
    return GetResourceManager().GetString("Task_Initialize_CheckAccessRights", _Culture);
  }

  internal static string TaskInitializeCheckBackupSets()
  {
    return GetResourceManager().GetString("Task_Initialize_CheckBackupSets", _Culture);
  }

  internal static string TaskInitializeCheckFileAccess()
  {
    return GetResourceManager().GetString("Task_Initialize_CheckFileAccess", _Culture);
  }

  internal static string TaskInitializeCreateTargetDirectory()
  {
    return GetResourceManager().GetString("Task_Initialize_CreateTargetDirectory", _Culture);
  }

  internal static string TaskInitializeValidateBackupDefinition()
  {
    return GetResourceManager().GetString("Task_Initialize_ValidateBackupDefinition", _Culture);
  }

  internal static string TaskInitializeWaitDriveAvailable()
  {
    return GetResourceManager().GetString("Task_Initialize_WaitDriveAvailable", _Culture);
  }

  internal static string TaskInitializeWriteBackupSetInfo()
  {
    return GetResourceManager().GetString("Task_Initialize_WriteBackupSetInfo", _Culture);
  }

  internal static string TaskInitializeVolumeShadowCopy()
  {
    return GetResourceManager().GetString("Task_InitializeVolumeShadowCopy", _Culture);
  }

  internal static string TaskPrepareBackupSets()
  {
    return GetResourceManager().GetString("Task_PrepareBackupSets", _Culture);
  }

  internal static string TaskPrepareVolumeShadowCopy()
  {
    return GetResourceManager().GetString("Task_PrepareVolumeShadowCopy", _Culture);
  }

  internal static string TaskReleaseVolumeShadowCopy()
  {
    return GetResourceManager().GetString("Task_ReleaseVolumeShadowCopy", _Culture);
  }

  internal static string TaskRunPostBackupCommand()
  {
    return GetResourceManager().GetString("Task_RunPostBackupCommand", _Culture);
  }

  internal static string TaskRunPreBackupCommand()
  {
    return GetResourceManager().GetString("Task_RunPreBackupCommand", _Culture);
  }

  internal static string TaskSendNotification()
  {
    return GetResourceManager().GetString("Task_SendNotification", _Culture);
  }

  internal static string TaskWriteIndexEntry()
  {
    return GetResourceManager().GetString("Task_WriteIndexEntry", _Culture);
  }

  internal static string TotalStatusGroupBoxHeader()
  {
    return GetResourceManager().GetString("TotalStatusGroupBox_Header", _Culture);
  }

  internal static string WorkerStateFailed()
  {
    return GetResourceManager().GetString("WorkerState_Failed", _Culture);
  }

  internal static string WorkerStateFinishedSuccessful()
  {
    return GetResourceManager().GetString("WorkerState_FinishedSuccessful", _Culture);
  }

  internal static string WorkerStateFinishedWithErrors()
  {
    return GetResourceManager().GetString("WorkerState_FinishedWithErrors", _Culture);
  }

  internal static string WorkerStateInit()
  {
    return GetResourceManager().GetString("WorkerState_Init", _Culture);
  }

  internal static string WorkerStateStopped()
  {
    return GetResourceManager().GetString("WorkerState_Stopped", _Culture);
  }
}
