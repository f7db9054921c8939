using System.Resources;

// Texts of the workers. No texts were shipped for them, so each text is its resource name.
namespace GardeNo.HardlinkBackup.Engine.Properties
{
	/// <summary>Log texts of the full backup.</summary>
	internal static class Resources
	{
		public static string BackupException_Notification => nameof(BackupException_Notification);
		public static string BackupJob_Info_BackupTargets => nameof(BackupJob_Info_BackupTargets);
		public static string BackupJob_Info_BackupTargetsList_Header => nameof(BackupJob_Info_BackupTargetsList_Header);
		public static string BackupJob_Info_BackupTargetsList_Item_Separator => nameof(BackupJob_Info_BackupTargetsList_Item_Separator);
		public static string BackupJob_Info_Copied => nameof(BackupJob_Info_Copied);
		public static string BackupJob_Info_Deleted => nameof(BackupJob_Info_Deleted);
		public static string BackupJob_Info_EMail => nameof(BackupJob_Info_EMail);
		public static string BackupJob_Info_EMail_Receiver_Separator_Generic => nameof(BackupJob_Info_EMail_Receiver_Separator_Generic);
		public static string BackupJob_Info_EMail_Receiver_Separator_Sent => nameof(BackupJob_Info_EMail_Receiver_Separator_Sent);
		public static string BackupJob_Info_Errors => nameof(BackupJob_Info_Errors);
		public static string BackupJob_Info_Failed => nameof(BackupJob_Info_Failed);
		public static string BackupJob_Info_Finished => nameof(BackupJob_Info_Finished);
		public static string BackupJob_Info_FinishedFromTo => nameof(BackupJob_Info_FinishedFromTo);
		public static string BackupJob_Info_FinishedSuccessfully => nameof(BackupJob_Info_FinishedSuccessfully);
		public static string BackupJob_Info_FinishedWithErrors => nameof(BackupJob_Info_FinishedWithErrors);
		public static string BackupJob_Info_FinishedWithWarnings => nameof(BackupJob_Info_FinishedWithWarnings);
		public static string BackupJob_Info_Linked => nameof(BackupJob_Info_Linked);
		public static string BackupJob_Info_Moved => nameof(BackupJob_Info_Moved);
		public static string BackupJob_Info_Multiple => nameof(BackupJob_Info_Multiple);
		public static string BackupJob_Info_Processed => nameof(BackupJob_Info_Processed);
		public static string BackupJob_Info_Registry => nameof(BackupJob_Info_Registry);
		public static string BackupJob_Info_Registry_Start => nameof(BackupJob_Info_Registry_Start);
		public static string BackupJob_Info_Shredded => nameof(BackupJob_Info_Shredded);
		public static string BackupJob_Info_Single => nameof(BackupJob_Info_Single);
		public static string BackupJob_Info_StartFrom => nameof(BackupJob_Info_StartFrom);
		public static string BackupJob_Info_TargetOfflineTime => nameof(BackupJob_Info_TargetOfflineTime);
		public static string BackupJob_PostBackupCommand_Run => nameof(BackupJob_PostBackupCommand_Run);
		public static string BackupJob_PostBackupCommand_RunException => nameof(BackupJob_PostBackupCommand_RunException);
		public static string BackupJob_PostBackupCommand_RunException_ReturnCode => nameof(BackupJob_PostBackupCommand_RunException_ReturnCode);
		public static string BackupJob_PostBackupCommand_RunInfo => nameof(BackupJob_PostBackupCommand_RunInfo);
		public static string BackupJob_PreBackupCommand_Run => nameof(BackupJob_PreBackupCommand_Run);
		public static string BackupJob_PreBackupCommand_RunException => nameof(BackupJob_PreBackupCommand_RunException);
		public static string BackupJob_PreBackupCommand_RunException_ReturnCode => nameof(BackupJob_PreBackupCommand_RunException_ReturnCode);
		public static string BackupJob_PreBackupCommand_RunInfo => nameof(BackupJob_PreBackupCommand_RunInfo);
		public static string BackupNotificationHelper_NotificationNotPossible => nameof(BackupNotificationHelper_NotificationNotPossible);
		public static string BackupRunNotCorrectlyFinished_EMail_Message => nameof(BackupRunNotCorrectlyFinished_EMail_Message);
		public static string FullBackup_DebugVariantsCalculator => nameof(FullBackup_DebugVariantsCalculator);
		public static string FullBackup_Info_Finish => nameof(FullBackup_Info_Finish);
		public static string FullBackup_Info_PrepareBackupSets => nameof(FullBackup_Info_PrepareBackupSets);
		public static string FullBackup_Info_Start => nameof(FullBackup_Info_Start);
		public static string Engine_ConfigDir_0_IsFileNotDirectory => nameof(Engine_ConfigDir_0_IsFileNotDirectory);
		public static string Engine_ConfigDir_0_does_not_exist_and_cannot_be_created => nameof(Engine_ConfigDir_0_does_not_exist_and_cannot_be_created);
	}
}

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>Log texts of the full backup.</summary>
	internal static class FullBackupWorker_Resources
	{
		public static string DoBuildSummariesCreatingFor => nameof(DoBuildSummariesCreatingFor);
		public static string FinalizePostBackupCommandIssuedAnError => nameof(FinalizePostBackupCommandIssuedAnError);
	}

	/// <summary>Log and task texts of the preparing workers.</summary>
	internal static class Message
	{
		public static string AccessRightsCheckACLSupport => nameof(AccessRightsCheckACLSupport);
		public static string AccessRightsCheckACLSupportUndetermined => nameof(AccessRightsCheckACLSupportUndetermined);
		public static string AccessRightsCheckFileSensitiveSupport => nameof(AccessRightsCheckFileSensitiveSupport);
		public static string AccessRightsCheckFileSensitiveSupportWarning => nameof(AccessRightsCheckFileSensitiveSupportWarning);
		public static string AccessRightsCheckHardLinkSupport => nameof(AccessRightsCheckHardLinkSupport);
		public static string AccessRightsCheckHardLinkSupportUndetermined => nameof(AccessRightsCheckHardLinkSupportUndetermined);
		public static string AccessRightsCheckNTFSPermissionsSupport => nameof(AccessRightsCheckNTFSPermissionsSupport);
		public static string AccessRightsCheckNTFSPermissionsUndetermined => nameof(AccessRightsCheckNTFSPermissionsUndetermined);
		public static string AccessRightsCheckNessecaryFileSystemCapabilities => nameof(AccessRightsCheckNessecaryFileSystemCapabilities);
		public static string AccessRightsCheckSymbolicLinksDirectorySupport => nameof(AccessRightsCheckSymbolicLinksDirectorySupport);
		public static string AccessRightsCheckSymbolicLinksDirectorySupportBasic => nameof(AccessRightsCheckSymbolicLinksDirectorySupportBasic);
		public static string AccessRightsCheckSymbolicLinksDirectorySupportExtended => nameof(AccessRightsCheckSymbolicLinksDirectorySupportExtended);
		public static string AccessRightsCheckSymbolicLinksDirectorySupportUndetermined => nameof(AccessRightsCheckSymbolicLinksDirectorySupportUndetermined);
		public static string CheckDirectory => nameof(CheckDirectory);
		public static string CheckDirectoryNotExistsCreate => nameof(CheckDirectoryNotExistsCreate);
		public static string CheckDirectoryNotExistsCreateFailed => nameof(CheckDirectoryNotExistsCreateFailed);
		public static string CompareDirectory => nameof(CompareDirectory);
		public static string Directory => nameof(Directory);
		public static string DirectoryIsInconsistent => nameof(DirectoryIsInconsistent);
		public static string InitializeCheckBackupSetsMessage => nameof(InitializeCheckBackupSetsMessage);
		public static string InitializeCreateTargetDirectory => nameof(InitializeCreateTargetDirectory);
		public static string InitializeCreateTargetDirectoryFailed => nameof(InitializeCreateTargetDirectoryFailed);
		public static string MarkOldBackupSetModified => nameof(MarkOldBackupSetModified);
		public static string MaximumTimeout => nameof(MaximumTimeout);
		public static string RootPathName => nameof(RootPathName);
		public static string TargetInitializeFileSystemAccessCheck => nameof(TargetInitializeFileSystemAccessCheck);
		public static string WaitForDriveAvailable => nameof(WaitForDriveAvailable);
		public static string WriteTargetNewBackupSetInProgress => nameof(WriteTargetNewBackupSetInProgress);
		public static string Write_Index_Success => nameof(Write_Index_Success);
	}

	/// <summary>Error texts of the preparing workers.</summary>
	internal static class ErrorMessage
	{
		public static string AccessRightsCheckACLSupportError => nameof(AccessRightsCheckACLSupportError);
		public static string AccessRightsCheckAlternativeDataStreamsSupportSupportWarning => nameof(AccessRightsCheckAlternativeDataStreamsSupportSupportWarning);
		public static string AccessRightsCheckHardLinkSupport => nameof(AccessRightsCheckHardLinkSupport);
		public static string AccessRightsCheckNTFSPermissionsSupportError => nameof(AccessRightsCheckNTFSPermissionsSupportError);
		public static string AccessRightsCheckSymbolicLinksDirectorySupport => nameof(AccessRightsCheckSymbolicLinksDirectorySupport);
		public static string CheckSpecialDirectoryNotExists => nameof(CheckSpecialDirectoryNotExists);
		public static string CheckTargetDiskSpace => nameof(CheckTargetDiskSpace);
		public static string CreateTargetExists => nameof(CreateTargetExists);
		public static string CreateTargetNotAvailable => nameof(CreateTargetNotAvailable);
		public static string InitializeCheckBackupSetsMessage => nameof(InitializeCheckBackupSetsMessage);
		public static string WriteBackupSetMessage => nameof(WriteBackupSetMessage);
		public static string Write_Index => nameof(Write_Index);
	}

	/// <summary>Error codes of the index writer.</summary>
	internal static class ErrorCode
	{
		public static string Write_Index => nameof(Write_Index);
	}

	/// <summary>Drive type names for the log.</summary>
	internal static class DriveTypeInformation
	{
		public static string CdRom => nameof(CdRom);
		public static string Fixed => nameof(Fixed);
		public static string Network => nameof(Network);
		public static string Ram => nameof(Ram);
		public static string Removeable => nameof(Removeable);
		public static string Unkown => nameof(Unkown);
	}

	/// <summary>Patterns and texts of backup messages.</summary>
	internal static class BackupResources
	{
		public static string MSG_BACKUP_DURATION => nameof(MSG_BACKUP_DURATION);
		public static string MSG_BACKUP_MODE_HARDLINK => nameof(MSG_BACKUP_MODE_HARDLINK);
		public static string MSG_BACKUP_MODE_LINKSCRIPT => nameof(MSG_BACKUP_MODE_LINKSCRIPT);
		public static string MSG_BACKUP_MODE_MIRROR => nameof(MSG_BACKUP_MODE_MIRROR);
		public static string MSG_BACKUP_MODE_MOVE => nameof(MSG_BACKUP_MODE_MOVE);
		public static string MSG_COMPLETED => nameof(MSG_COMPLETED);
		public static string MSG_COMPLETED_WITH_ERRORS => nameof(MSG_COMPLETED_WITH_ERRORS);
		public static string MSG_COPYLINK_DURATION => nameof(MSG_COPYLINK_DURATION);
		public static string MSG_FAILED => nameof(MSG_FAILED);
		public static string MSG_HAS_ERRORS => nameof(MSG_HAS_ERRORS);
		public static string MSG_HAS_ERRORS_WARNINGS => nameof(MSG_HAS_ERRORS_WARNINGS);
		public static string MSG_HAS_WARNINGS => nameof(MSG_HAS_WARNINGS);
		public static string MSG_SCAN_DURATION => nameof(MSG_SCAN_DURATION);
		public static string MSG_SOURCE_FILTERSETDEF_PATTERN => nameof(MSG_SOURCE_FILTERSETDEF_PATTERN);
		public static string MSG_SOURCE_FILTERSETDEF_SEPRATOR => nameof(MSG_SOURCE_FILTERSETDEF_SEPRATOR);
		public static string MSG_SOURCE_PATTERN => nameof(MSG_SOURCE_PATTERN);
		public static string MSG_SUCCESS => nameof(MSG_SUCCESS);
		public static string MSG_WARNINGS => nameof(MSG_WARNINGS);
	}

	/// <summary>Severity names of backup messages (HardLinkBackupServiceResource.resx).</summary>
	internal static class HardLinkBackupServiceResource
	{
		public static ResourceManager ResourceManager { get; } = new ResourceManager("GardeNo.HardlinkBackup.Engine.Workers.HardLinkBackupServiceResource", typeof(HardLinkBackupServiceResource).Assembly);
	}
}
