namespace GardeNo.HardlinkBackup.Engine.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ServiceErrorMessageResources {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal ServiceErrorMessageResources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    resourceMan = new global::System.Resources.ResourceManager(StringDecoder.Decode(136444908), typeof(ServiceErrorMessageResources).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string BackupException_CheckAlternativeStreamSupport {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444921), resourceCulture);
            }
        }
        
        public static string BackupException_CheckBackupSetAccess {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444845), resourceCulture);
            }
        }
        
        public static string BackupException_CheckFileAccess {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443990), resourceCulture);
            }
        }
        
        public static string BackupException_CheckFreeSpace {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444028), resourceCulture);
            }
        }
        
        public static string BackupException_CheckLinkSupport {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443939), resourceCulture);
            }
        }
        
        public static string BackupException_CheckRootAccess {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444104), resourceCulture);
            }
        }
        
        public static string BackupException_CheckSecurityFileAccess {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444142), resourceCulture);
            }
        }
        
        public static string BackupException_CheckSourceAccess {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444060), resourceCulture);
            }
        }
        
        public static string BackupException_CheckSourceRootAccess {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444228), resourceCulture);
            }
        }
        
        public static string BackupException_CheckTargetExists {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444272), resourceCulture);
            }
        }
        
        public static string BackupException_CopyFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444184), resourceCulture);
            }
        }
        
        public static string BackupException_CreateDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444217), resourceCulture);
            }
        }
        
        public static string BackupException_DeleteBackupSet {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444383), resourceCulture);
            }
        }
        
        public static string BackupException_DeleteDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444293), resourceCulture);
            }
        }
        
        public static string BackupException_DeleteFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444331), resourceCulture);
            }
        }
        
        public static string BackupException_DetectedCircularLink {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445514), resourceCulture);
            }
        }
        
        public static string BackupException_EnterDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445559), resourceCulture);
            }
        }
        
        public static string BackupException_FinishDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445466), resourceCulture);
            }
        }
        
        public static string BackupException_HardLinkFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445632), resourceCulture);
            }
        }
        
        public static string BackupException_JunctionDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445669), resourceCulture);
            }
        }
        
        public static string BackupException_LinkDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445581), resourceCulture);
            }
        }
        
        public static string BackupException_LinkPrivilege {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445617), resourceCulture);
            }
        }
        
        public static string BackupException_MoveFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445781), resourceCulture);
            }
        }
        
        public static string BackupException_Notification_Location {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445810), resourceCulture);
            }
        }
        
        public static string BackupException_NotificationEMail {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445726), resourceCulture);
            }
        }
        
        public static string BackupException_NotificationEMailError {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445894), resourceCulture);
            }
        }
        
        public static string BackupException_NotificationSummary {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445941), resourceCulture);
            }
        }
        
        public static string BackupException_PostBackupCommandExitCode {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445855), resourceCulture);
            }
        }
        
        public static string BackupException_PostBackupCommandStart {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445007), resourceCulture);
            }
        }
        
        public static string BackupException_PreBackupCommandExitCode {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445050), resourceCulture);
            }
        }
        
        public static string BackupException_PreBackupCommandStart {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136444971), resourceCulture);
            }
        }
        
        public static string BackupException_ProcessFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445143), resourceCulture);
            }
        }
        
        public static string BackupException_RemoveBackupSet {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445177), resourceCulture);
            }
        }
        
        public static string BackupException_ReplaceFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445087), resourceCulture);
            }
        }
        
        public static string BackupException_ResumeAfterShutdown {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445249), resourceCulture);
            }
        }
        
        public static string BackupException_ScanDirectory {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445291), resourceCulture);
            }
        }
        
        public static string BackupException_ScanFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445199), resourceCulture);
            }
        }
        
        public static string BackupException_ScanFileEncoding {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445228), resourceCulture);
            }
        }
        
        public static string BackupException_SoftLinkFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445397), resourceCulture);
            }
        }
        
        public static string BackupException_SupportHardLink {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445430), resourceCulture);
            }
        }
        
        public static string BackupException_SupportJunction {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136445340), resourceCulture);
            }
        }
        
        public static string BackupException_SupportSymLink {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442434), resourceCulture);
            }
        }
        
        public static string BackupException_UpdateBackupSet {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442473), resourceCulture);
            }
        }
        
        public static string BackupException_ValidateSourceDuplicateName {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442383), resourceCulture);
            }
        }
        
        public static string BackupException_ValidateSourceName {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442561), resourceCulture);
            }
        }
        
        public static string BackupException_ValidateSourceNotEmpty {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442600), resourceCulture);
            }
        }
        
        public static string BackupException_ValidateSourceParentName {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442519), resourceCulture);
            }
        }
        
        public static string BackupException_ValidateTargetDuplicatePath {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442692), resourceCulture);
            }
        }
        
        public static string BackupException_ValidateTargetNotEmpty {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442742), resourceCulture);
            }
        }
        
        public static string BackupException_VerifyFileShred {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442661), resourceCulture);
            }
        }
        
        public static string BackupException_WrnBackupSetModified {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442827), resourceCulture);
            }
        }
        
        public static string BackupException_WrnCalculateChecksum {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442868), resourceCulture);
            }
        }
        
        public static string BackupException_WrnCannotSetCreationTimes {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442785), resourceCulture);
            }
        }
        
        public static string BackupException_WrnCopyFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136441937), resourceCulture);
            }
        }
        
        public static string BackupException_WrnJunctionRecorded {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136441971), resourceCulture);
            }
        }
        
        public static string BackupException_WrnLinkLimit {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136441885), resourceCulture);
            }
        }
        
        public static string BackupException_WrnLinkRecorded {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136441918), resourceCulture);
            }
        }
        
        public static string BackupException_WrnNoIndex {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442084), resourceCulture);
            }
        }
        
        public static string BackupException_WrnReplaceFile {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136441991), resourceCulture);
            }
        }
        
        public static string BackupException_WrnShadowCopyCreation {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442026), resourceCulture);
            }
        }
        
        public static string BackupException_WrnShadowCopyCreation_Location {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442198), resourceCulture);
            }
        }
        
        public static string BackupException_WrnShadowCopyNotSupported {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442125), resourceCulture);
            }
        }
        
        public static string BackupProcessorWorker_0 {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442173), resourceCulture);
            }
        }
        
        public static string BackupProcessorWorker_1 {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442331), resourceCulture);
            }
        }
        
        public static string BuildSummaryAndNotify {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442361), resourceCulture);
            }
        }
        
        public static string CheckDirectoriesExistsWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442261), resourceCulture);
            }
        }
        
        public static string CreateBackupTargetsWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442294), resourceCulture);
            }
        }
        
        public static string DeleteBackupSetWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443478), resourceCulture);
            }
        }
        
        public static string DeleteBackupTarget_0 {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443506), resourceCulture);
            }
        }
        
        public static string DeleteBackupTarget_1 {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443407), resourceCulture);
            }
        }
        
        public static string DeleteWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443432), resourceCulture);
            }
        }
        
        public static string DirectoryRole_source {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443453), resourceCulture);
            }
        }
        
        public static string DirectoryRole_target {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443606), resourceCulture);
            }
        }
        
        public static string FileRestoreWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443635), resourceCulture);
            }
        }
        
        public static string FileScanWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443531), resourceCulture);
            }
        }
        
        public static string FinishInitialization {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443550), resourceCulture);
            }
        }
        
        public static string FullBackupWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443579), resourceCulture);
            }
        }
        
        public static string FullRestoreWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443728), resourceCulture);
            }
        }
        
        public static string InitializeBackupWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443752), resourceCulture);
            }
        }
        
        public static string GardeNo_HardlinkBackup_Engine_Workers_FileMoveDetectionWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443655), resourceCulture);
            }
        }
        
        public static string PostProcessorWorker_0 {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443855), resourceCulture);
            }
        }
        
        public static string PostProcessorWorker_1 {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443883), resourceCulture);
            }
        }
        
        public static string PostRestoreProcessorWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443783), resourceCulture);
            }
        }
        
        public static string PrepareBackupSets {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443814), resourceCulture);
            }
        }
        
        public static string PrepareShadowCopy {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443838), resourceCulture);
            }
        }
        
        public static string ReleaseShadowCopy {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442966), resourceCulture);
            }
        }
        
        public static string RestoreProcessorWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442990), resourceCulture);
            }
        }
        
        public static string RunPreBackupCommand {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442893), resourceCulture);
            }
        }
        
        public static string ScanBackupWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442919), resourceCulture);
            }
        }
        
        public static string ScanRestoreWorker {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136442940), resourceCulture);
            }
        }
        
        public static string StartWatching {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443092), resourceCulture);
            }
        }
        
        public static string SubWorkerFailedException {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443112), resourceCulture);
            }
        }
        
        public static string SubWorkerFailedException_Location {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443017), resourceCulture);
            }
        }
        
        public static string TargetOfflineTimeout {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443057), resourceCulture);
            }
        }
        
        public static string TooMuchErrorsException {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443210), resourceCulture);
            }
        }
        
        public static string TooMuchErrorsException_Location {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443241), resourceCulture);
            }
        }
        
        public static string UnknownError {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443151), resourceCulture);
            }
        }
        
        public static string UnknownErrorNoException {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443168), resourceCulture);
            }
        }
        
        public static string UserCanceledException {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443198), resourceCulture);
            }
        }
        
        public static string ValidateBackupDefinition {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443354), resourceCulture);
            }
        }
        
        public static string WorkerAbortedException {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443387), resourceCulture);
            }
        }
        
        public static string WorkerAbortedException_Location {
            get {
                return ResourceManager.GetString(StringDecoder.Decode(136443286), resourceCulture);
            }
        }
    }
}
