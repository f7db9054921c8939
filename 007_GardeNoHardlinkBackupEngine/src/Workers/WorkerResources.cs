/*
 * Holds the log, error and task texts of the engine's workers as static read-only properties,
 * grouped by the classes that use them; most are composite format strings whose numbered
 * placeholders start at zero. Each expression-bodied property returns the same string literal on
 * every read, so nothing is loaded or cached at run time. Only HardLinkBackupServiceResource reads
 * from embedded resources, through a ResourceManager.
 */
using System.Resources;

// Texts of the workers. No texts were shipped for them; each is written from what its callers pass, with a
// placeholder for every argument. The work-task argument names (Message.Directory, CompareDirectory, RootPathName,
// MaximumTimeout) stay their names.
namespace GardeNo.HardlinkBackup.Engine.Properties
{
	/// <summary>Log texts of the full backup.</summary>
	internal static class Resources
	{
		public static string BackupException_Notification => "The summary cannot be registered to show at the next logon.";
		public static string BackupJob_Info_BackupTargets => "Backup targets: {0}";
		public static string BackupJob_Info_BackupTargetsList_Header => " and ";
		public static string BackupJob_Info_BackupTargetsList_Item_Separator => " ";
		/// <summary>
		/// Placeholders need not follow argument order: with arguments a, b and c this reads
		/// "Copied a c (b).", and the Deleted, Linked and Moved texts use the same layout.
		/// </summary>
		public static string BackupJob_Info_Copied => "Copied {0} {2} ({1}).";
		public static string BackupJob_Info_Deleted => "Deleted {0} {2} ({1}).";
		public static string BackupJob_Info_EMail => "Sending the notification e-mail to {0}.";
		/// <summary>
		/// A lone {0} passes its argument through unchanged, so this separator adds no text around
		/// it.
		/// </summary>
		public static string BackupJob_Info_EMail_Receiver_Separator_Generic => "{0}";
		public static string BackupJob_Info_EMail_Receiver_Separator_Sent => ", ";
		public static string BackupJob_Info_Errors => "Errors: {0}, warnings: {1}.";
		public static string BackupJob_Info_Failed => "The backup failed with {0} errors.";
		public static string BackupJob_Info_Finished => "Backup finished.";
		/// <summary>
		/// {0} appears twice, once with the short date specifier d and once with the long time
		/// specifier T, so it must be a DateTime or another IFormattable value that accepts both;
		/// {1} gets only T. {3} follows the period with no space in between.
		/// </summary>
		public static string BackupJob_Info_FinishedFromTo => "Ran on {0:d} from {0:T} to {1:T}, took {2}.{3}";
		public static string BackupJob_Info_FinishedSuccessfully => "The backup finished successfully.";
		public static string BackupJob_Info_FinishedWithErrors => "The backup finished with {0} errors.";
		public static string BackupJob_Info_FinishedWithWarnings => "The backup finished with {0} warnings.";
		public static string BackupJob_Info_Linked => "Linked {0} {2} ({1}).";
		public static string BackupJob_Info_Moved => "Moved {0} {2} ({1}).";
		public static string BackupJob_Info_Multiple => "files";
		/// <summary>
		/// Four arguments, with {3} printed second: arguments a, b, c and d give "Processed a d (b)
		/// in c directories."
		/// </summary>
		public static string BackupJob_Info_Processed => "Processed {0} {3} ({1}) in {2} directories.";
		public static string BackupJob_Info_Registry => "Registering the summary to show at the next logon.";
		/// <summary>
		/// The quotes around {0} keep a value that contains spaces together as one token when the
		/// text is used as a command line; {1} after -summary stays unquoted.
		/// </summary>
		public static string BackupJob_Info_Registry_Start => "\"{0}\" -summary {1}";
		/// <summary>
		/// Seven arguments, {0} to {6}; {6} and {5} come right after {0}, before {1} to {4}, so the
		/// argument order differs from the reading order.
		/// </summary>
		public static string BackupJob_Info_Shredded => "Shredded {0} {6} ({5}): {1} shred operations, {2} by hash, {3} by content, {4} by attribute.";
		public static string BackupJob_Info_Single => "file";
		/// <summary>
		/// Unlike BackupJob_Info_FinishedFromTo, {0} and {1} carry no format specifier, so each
		/// prints through its default ToString; {3} again follows the period directly.
		/// </summary>
		public static string BackupJob_Info_StartFrom => "Ran from {0} to {1}, took {2}.{3}";
		/// <summary>
		/// The leading space lets this sentence be appended directly after another one that ends in
		/// a period.
		/// </summary>
		public static string BackupJob_Info_TargetOfflineTime => " The target was offline for {0}.";
		public static string BackupJob_PostBackupCommand_Run => "Running the post-backup command: {0}";
		public static string BackupJob_PostBackupCommand_RunException => "The post-backup command cannot be run.";
		public static string BackupJob_PostBackupCommand_RunException_ReturnCode => "The post-backup command returned an error code.";
		public static string BackupJob_PostBackupCommand_RunInfo => "The post-backup command returned {0}.";
		public static string BackupJob_PreBackupCommand_Run => "Running the pre-backup command: {0}";
		public static string BackupJob_PreBackupCommand_RunException => "The pre-backup command cannot be run.";
		public static string BackupJob_PreBackupCommand_RunException_ReturnCode => "The pre-backup command returned an error code.";
		public static string BackupJob_PreBackupCommand_RunInfo => "The pre-backup command returned {0}.";
		public static string BackupNotificationHelper_NotificationNotPossible => "The notification e-mail cannot be sent: the backup user has no e-mail settings.";
		public static string BackupRunNotCorrectlyFinished_EMail_Message => "The backup run did not finish correctly.";
		public static string FullBackup_DebugVariantsCalculator => "Target {0}: variant indexes from {1}, {2} of them.";
		public static string FullBackup_Info_Finish => "Backup run finished.";
		public static string FullBackup_Info_PrepareBackupSets => "Preparing the backup sets.";
		public static string FullBackup_Info_Start => "Starting the {0} backup at {1} ({2}).";
		public static string Engine_ConfigDir_0_IsFileNotDirectory => "The configuration directory {0} is a file, not a directory.";
		public static string Engine_ConfigDir_0_does_not_exist_and_cannot_be_created => "The configuration directory {0} does not exist and cannot be created.";
	}
}

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>Log texts of the full backup.</summary>
	internal static class FullBackupWorker_Resources
	{
		public static string DoBuildSummariesCreatingFor => "Creating the summary for {0}.";
		public static string FinalizePostBackupCommandIssuedAnError => "The post-backup command failed.";
	}

	/// <summary>Log and task texts of the preparing workers.</summary>
	internal static class Message
	{
		public static string AccessRightsCheckACLSupport => "{0} supports access control lists.";
		public static string AccessRightsCheckACLSupportUndetermined => "Cannot tell whether {0} supports access control lists.";
		public static string AccessRightsCheckFileSensitiveSupport => "File names in {0} are not case-sensitive.";
		public static string AccessRightsCheckFileSensitiveSupportWarning => "File names in {0} are case-sensitive.";
		public static string AccessRightsCheckHardLinkSupport => "{0} supports hard links.";
		public static string AccessRightsCheckHardLinkSupportUndetermined => "Cannot tell whether {0} supports hard links.";
		public static string AccessRightsCheckNTFSPermissionsSupport => "{0} supports file permissions.";
		public static string AccessRightsCheckNTFSPermissionsUndetermined => "Cannot tell whether {0} supports file permissions.";
		public static string AccessRightsCheckNessecaryFileSystemCapabilities => "File system capabilities: {0}";
		public static string AccessRightsCheckSymbolicLinksDirectorySupport => "{0} supports directory links.";
		public static string AccessRightsCheckSymbolicLinksDirectorySupportBasic => "{0} supports basic directory links.";
		public static string AccessRightsCheckSymbolicLinksDirectorySupportExtended => "{0} supports extended directory links.";
		public static string AccessRightsCheckSymbolicLinksDirectorySupportUndetermined => "Cannot tell whether {0} supports directory links.";
		/// <summary>
		/// The reading order is {1}, {2}, {0}, so the first argument is printed last.
		/// </summary>
		public static string CheckDirectory => "Checking directory {1} ({2} drive, role {0}).";
		public static string CheckDirectoryNotExistsCreate => "Directory {0} does not exist; creating it.";
		public static string CheckDirectoryNotExistsCreateFailed => "Directory {0} cannot be created.";
		/// <summary>
		/// nameof yields the property's own identifier at compile time, so renaming any of these
		/// properties also changes the text it returns.
		/// </summary>
		public static string CompareDirectory => nameof(CompareDirectory);
		public static string Directory => nameof(Directory);
		public static string DirectoryIsInconsistent => "Deleting directory {0}, left empty by moving {1}.";
		public static string InitializeCheckBackupSetsMessage => "Checking backup set {0}.";
		public static string InitializeCreateTargetDirectory => "Creating target directory {0}.";
		public static string InitializeCreateTargetDirectoryFailed => "Target directory {0} was not created.";
		public static string MarkOldBackupSetModified => "Marking the older backup set {0} as modified.";
		public static string MaximumTimeout => nameof(MaximumTimeout);
		public static string RootPathName => nameof(RootPathName);
		public static string TargetInitializeFileSystemAccessCheck => "Checking the file system of {0}.";
		/// <summary>
		/// {1} is printed before {0}, so the arguments appear in reverse of their reading order.
		/// </summary>
		public static string WaitForDriveAvailable => "Waiting up to {1} for {0} to become available.";
		public static string WriteTargetNewBackupSetInProgress => "Marking the new backup set {0} as in progress.";
		public static string Write_Index_Success => "File index written: {0}";
	}

	/// <summary>Error texts of the preparing workers.</summary>
	internal static class ErrorMessage
	{
		public static string AccessRightsCheckACLSupportError => "The target directory does not support access control lists.";
		public static string AccessRightsCheckAlternativeDataStreamsSupportSupportWarning => "The target directory does not support alternate data streams.";
		public static string AccessRightsCheckHardLinkSupport => "The target directory does not support hard links.";
		public static string AccessRightsCheckNTFSPermissionsSupportError => "The target directory does not support file permissions.";
		public static string AccessRightsCheckSymbolicLinksDirectorySupport => "The target directory does not support directory links.";
		public static string CheckSpecialDirectoryNotExists => "The directory does not exist.";
		public static string CheckTargetDiskSpace => "The target drive has not enough free space.";
		public static string CreateTargetExists => "The target directory already exists.";
		public static string CreateTargetNotAvailable => "The target directory cannot be created.";
		public static string InitializeCheckBackupSetsMessage => "A backup set to compare with does not exist.";
		public static string WriteBackupSetMessage => "The backup set information cannot be written.";
		public static string Write_Index => "file index";
	}

	/// <summary>Error codes of the index writer.</summary>
	internal static class ErrorCode
	{
		/// <summary>
		/// Shares its property name with ErrorMessage.Write_Index; only the enclosing class decides
		/// which text a caller gets.
		/// </summary>
		public static string Write_Index => "The file index cannot be written.";
	}

	/// <summary>Drive type names for the log.</summary>
	internal static class DriveTypeInformation
	{
		public static string CdRom => "CD-ROM";
		public static string Fixed => "fixed";
		public static string Network => "network";
		public static string Ram => "RAM";
		public static string Removeable => "removable";
		public static string Unkown => "unknown";
	}

	/// <summary>Patterns and texts of backup messages.</summary>
	internal static class BackupResources
	{
		/// <summary>
		/// Identifier-like values without placeholders or spaces, unlike the sentence texts of the
		/// other classes.
		/// </summary>
		public static string MSG_BACKUP_DURATION => "BackupTime";
		public static string MSG_BACKUP_MODE_HARDLINK => "ModeHardlink";
		public static string MSG_BACKUP_MODE_LINKSCRIPT => "ModeLinkScript";
		public static string MSG_BACKUP_MODE_MIRROR => "ModeMirror";
		public static string MSG_BACKUP_MODE_MOVE => "ModeMove";
		public static string MSG_COMPLETED => "Completed";
		public static string MSG_COMPLETED_WITH_ERRORS => "CompletedWithErrors";
		public static string MSG_COPYLINK_DURATION => "CopyLinkTime";
		public static string MSG_FAILED => "Failed";
		public static string MSG_HAS_ERRORS => "HasErrors";
		public static string MSG_HAS_ERRORS_WARNINGS => "HasErrorsOrWarnings";
		public static string MSG_HAS_WARNINGS => "HasWarnings";
		public static string MSG_SCAN_DURATION => "ScanTime";
		/// <summary>
		/// {0} and {1} use two-section custom numeric formats with quoted literals: a positive or
		/// zero number prints the first section and a negative one the second, so 1 or 0 gives
		/// "include" and -1 gives "exclude". The sections apply only to numeric arguments; a type
		/// that does not implement IFormattable ignores the format and prints its own ToString.
		/// </summary>
		public static string MSG_SOURCE_FILTERSETDEF_PATTERN => "{0:'include';'exclude'} {1:'files';'directories'} {2}{3}";
		public static string MSG_SOURCE_FILTERSETDEF_SEPRATOR => ", ";
		/// <summary>
		/// Five arguments; {4} is appended right after {3} with no separator.
		/// </summary>
		public static string MSG_SOURCE_PATTERN => "{0}: {1}, {2} filters: {3}{4}";
		public static string MSG_SUCCESS => "Success";
		public static string MSG_WARNINGS => "Warnings";
	}

	/// <summary>Severity names of backup messages (HardLinkBackupServiceResource.resx).</summary>
	internal static class HardLinkBackupServiceResource
	{
		/// <summary>
		/// The property initializer runs once, so every read returns the same manager. The
		/// constructor only records the base name and the assembly; the resources are looked up
		/// when a string is first requested, and any lookup failure appears only then.
		/// </summary>
		public static ResourceManager ResourceManager { get; } = new ResourceManager("GardeNo.HardlinkBackup.Engine.Workers.HardLinkBackupServiceResource", typeof(HardLinkBackupServiceResource).Assembly);
	}
}
