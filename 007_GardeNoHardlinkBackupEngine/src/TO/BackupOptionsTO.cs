using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using LinkTraversalBehaviour = GardeNo.HardlinkBackup.Engine.FileVariant.LinkTraversalBehaviour;

namespace GardeNo.HardlinkBackup.Engine.TO {
	/// <summary>
	/// A transfer object class containing options about what files to back up and how.
	/// </summary>
	[Serializable]
	[DataContract]
	[XmlRoot(ElementName="options")]
	public class BackupOptionsTO : AbstractDeepTO, IEquatable<BackupOptionsTO> {

		public static readonly TimeSpan MINIMUM_TARGET_OFFLINE_TIMEOUT = TimeSpan.FromMinutes(5);
		public static readonly TimeSpan DEFAULT_TARGET_OFFLINE_TIMEOUT = TimeSpan.FromHours(8);

		public static readonly PropertyDefinition COPY_ALL_META_DATA_PROPERTY = PropertyDefinition.Register<bool,BackupOptionsTO>("CopyAllMetaData", false);
		public static readonly PropertyDefinition COPY_SECURITY_INFORMATION_PROPERTY = PropertyDefinition.Register<bool,BackupOptionsTO>("CopyAllSecurityInformation", false);
		public static readonly PropertyDefinition USE_VOLUMNE_SHADOW_COPIES_PROPERTY = PropertyDefinition.Register<bool,BackupOptionsTO>("UseVolumneShadowCopies", true);
		public static readonly PropertyDefinition INDEX_MODE_PROPERTY = PropertyDefinition.Register<IndexMode,BackupOptionsTO>("IndexMode", IndexMode.UseAndCreateIndex);
		public static readonly PropertyDefinition MOVE_DETECTION_MODE_PROPERTY = PropertyDefinition.Register<MoveDetectionMode,BackupOptionsTO>("MoveDetectionMode", MoveDetectionMode.Off);
		public static readonly PropertyDefinition DUPLICATE_DETECTION_PROPERTY = PropertyDefinition.Register<bool,BackupOptionsTO>("DuplicateDetection", false);
		public static readonly PropertyDefinition RECALC_MISSING_CHECKSUMS_PROPERTY = PropertyDefinition.Register<bool,BackupOptionsTO>("RecalcMissingChecksums", false);
		public static readonly PropertyDefinition TARGET_OFFLINE_TIMEOUT_PROPERTY = PropertyDefinition.Register<TimeSpan,BackupOptionsTO>("TargetOfflineTimeout", MINIMUM_TARGET_OFFLINE_TIMEOUT, "WaitForTargetOnline");
		public static readonly PropertyDefinition FINISH_ACTION_PROPERTY = PropertyDefinition.Register<BackupFinishAction,BackupOptionsTO>("FinishAction", BackupFinishAction.Nothing);
		public static readonly PropertyDefinition PRE_BACKUP_COMMAND_PROPERTY = PropertyDefinition.Register<string,BackupOptionsTO>("PreBackupCommand", null, "PreBackupCommandExe", "PreBackupCommandArgs", "IsPreBackupCommandEnabled");
		public static readonly PropertyDefinition POST_BACKUP_COMMAND_PROPERTY = PropertyDefinition.Register<string,BackupOptionsTO>("PostBackupCommand", null, "PostBackupCommandExe", "PostBackupCommandArgs", "IsPostBackupCommandEnabled");
		public static readonly PropertyDefinition INNER_LINK_BEHAVIOUR_PROPERTY = PropertyDefinition.Register<LinkTraversalBehaviour,BackupOptionsTO>("InnerLinkBehaviour", LinkTraversalBehaviour.Splice);
		public static readonly PropertyDefinition OUTER_LINK_BEHAVIOUR_PROPERTY = PropertyDefinition.Register<LinkTraversalBehaviour,BackupOptionsTO>("OuterLinkBehaviour", LinkTraversalBehaviour.Splice);
		public static readonly PropertyDefinition BACKUPSET_NAMING_RULE_PROPERTY = PropertyDefinition.Register<string,BackupOptionsTO>("BackupSetNamingRule", null);
		public static readonly PropertyDefinition LATEST_BACKUPSET_LINK_NAME_PROPERTY = PropertyDefinition.Register<string,BackupOptionsTO>("LatestBackupSetLinkName", null);
		public static readonly PropertyDefinition VERIFY_MODE_PROPERTY = PropertyDefinition.Register<VerifyMode,BackupOptionsTO>("VerifyMode", GardeNo.HardlinkBackup.Engine.TO.VerifyMode.None);
		public static readonly PropertyDefinition FORBIDDEN_NETWORKS_PROPERTY = PropertyDefinition.Register<HashSet<string>,BackupOptionsTO>("ForbiddenNetworks", ()=>new HashSet<string>());
		public static readonly PropertyDefinition BIG_FILE_OPTIONS_PROPERTY = PropertyDefinition.Register<BigFileOptionsTO,BackupOptionsTO>("BigFileOptions", ()=>new BigFileOptionsTO());


		/// <summary>
		/// Constructor.
		/// </summary>
		public BackupOptionsTO() {
		}

		/// <summary>
		/// Whether or not to copy all metadata to new files created during backup.
		/// </summary>
		[XmlAttribute("copyAllMetaData")]
		[DataMember]
		public bool CopyAllMetaData {
			get { return this.GetPropertyValue<bool>(COPY_ALL_META_DATA_PROPERTY); }
			set { this.SetPropertyValue(COPY_ALL_META_DATA_PROPERTY, value); }
		}

		/// <summary>
		/// Whether or not to copy all security information to new files created during backup.
		/// </summary>
		[DataMember]
		[XmlAttribute("copySecurity")]
		public bool CopySecurityInformation {
			get { return this.GetPropertyValue<bool>(COPY_SECURITY_INFORMATION_PROPERTY); }
			set { this.SetPropertyValue(COPY_SECURITY_INFORMATION_PROPERTY, value); }
		}

		/// <summary>
		/// Whether or not to use volumn shadow copies.
		/// </summary>
		[DataMember]
		[XmlAttribute("useVolumneShadowCopies")]
		public bool UseVolumneShadowCopies {
			get { return this.GetPropertyValue<bool>(USE_VOLUMNE_SHADOW_COPIES_PROPERTY); }
			set { this.SetPropertyValue(USE_VOLUMNE_SHADOW_COPIES_PROPERTY, value); }
		}

		/// <summary>
		/// How to handle index files.
		/// </summary>
		[XmlAttribute("indexMode")]
		[DataMember]
		public IndexMode IndexMode {
			get { return this.GetPropertyValue<IndexMode>(INDEX_MODE_PROPERTY); }
			set { this.SetPropertyValue(INDEX_MODE_PROPERTY, value); }
		}

		/// <summary>
		/// How to handle move detection. Default ist "Off".
		/// </summary>
		[DataMember]
		[XmlAttribute("moveDetection")]
		public MoveDetectionMode MoveDetectionMode {
			get { return this.GetPropertyValue<MoveDetectionMode>(MOVE_DETECTION_MODE_PROPERTY); }
			set {
				this.SetPropertyValue(MOVE_DETECTION_MODE_PROPERTY, value);
				if (value == HardlinkBackup.Engine.TO.MoveDetectionMode.Off) {
					this.DuplicateDetection = false;
				}
			}
		}

		/// <summary>
		/// Whether or not to use duplicate detection. Default is false.
		/// </summary>
		[XmlAttribute("duplicateDetection")]
		[DataMember]
		public bool DuplicateDetection {
			get { return this.GetPropertyValue<bool>(DUPLICATE_DETECTION_PROPERTY); }
			set { this.SetPropertyValue(DUPLICATE_DETECTION_PROPERTY, value); }
		}

		/// <summary>
		/// Whether or not to recalc missing checksums. Default is false.
		/// </summary>
		[XmlAttribute("recalcChecksums")]
		[DataMember]
		public bool RecalcMissingChecksums {
			get { return this.GetPropertyValue<bool>(RECALC_MISSING_CHECKSUMS_PROPERTY); }
			set { this.SetPropertyValue(RECALC_MISSING_CHECKSUMS_PROPERTY, value); }
		}

		/// <summary>
		/// How to verify after backup. Default is "None".
		/// </summary>
		[DataMember]
		[XmlAttribute("verify")]
		public VerifyMode VerifyMode {
			get { return this.GetPropertyValue<VerifyMode>(VERIFY_MODE_PROPERTY); }
			set { this.SetPropertyValue(VERIFY_MODE_PROPERTY, value); }
		}

		/// <summary>
		/// How long to wait for target (USB drive) to become online. Default is MIN.
		/// </summary>
		[XmlIgnore]
		[DataMember]
		public TimeSpan TargetOfflineTimeout {
			get { return this.GetPropertyValue<TimeSpan>(TARGET_OFFLINE_TIMEOUT_PROPERTY); }
			set { this.SetPropertyValue(TARGET_OFFLINE_TIMEOUT_PROPERTY, value); }
		}

		/// <summary>
		/// Helper, which holds the <see cref="TargetOfflineTimeout"/> as Minutes.
		/// </summary>
		[XmlAttribute("targetOfflineTimeout")]
		public int TargetOfflineTimeoutMinutes {
			get { return (int) (this.TargetOfflineTimeout.TotalMinutes); }
			set { this.TargetOfflineTimeout = TimeSpan.FromMinutes(value); }
		}

		/// <summary>
		/// Helper of <see cref="TargetOfflineTimeout"/>, whether or not to wait to the target (USB drive) to become online.
		/// </summary>
		[XmlIgnore]
		public bool WaitForTargetOnline {
			get {
				var span = TargetOfflineTimeout;
				if (span == TimeSpan.MinValue)
					return false;
				return span.Subtract(MINIMUM_TARGET_OFFLINE_TIMEOUT).Ticks > 0;
			}
			set {
				if (value) {
					if (this.TargetOfflineTimeout.Equals(MINIMUM_TARGET_OFFLINE_TIMEOUT))
						this.TargetOfflineTimeout = DEFAULT_TARGET_OFFLINE_TIMEOUT;
				} else {
					this.TargetOfflineTimeout = MINIMUM_TARGET_OFFLINE_TIMEOUT;
				}
			}
		}

		/// <summary>
		/// What to do when backup is finished. Default is "Nothing".
		/// </summary>
		[DataMember]
		[XmlAttribute("finishAction")]
		public BackupFinishAction FinishAction {
			get { return this.GetPropertyValue<BackupFinishAction>(FINISH_ACTION_PROPERTY); }
			set { this.SetPropertyValue(FINISH_ACTION_PROPERTY, value); }
		}

		/// <summary>
		/// A command line to execute before backup.
		/// </summary>
		[XmlAttribute("preBackupCommand")]
		[DataMember]
		public string PreBackupCommand {
			get { return this.GetPropertyValue<string>(PRE_BACKUP_COMMAND_PROPERTY); }
			set { this.SetPropertyValue(PRE_BACKUP_COMMAND_PROPERTY, value); }
		}

		/// <summary>
		/// The executable to execute before backup.
		/// </summary>
		[XmlIgnore]
		public string PreBackupCommandExe {
			get { return SplitCommand(PreBackupCommand)[0]; }
		}

		/// <summary>
		/// The arguments to use for pre backup command.
		/// </summary>
		[XmlIgnore]
		public string PreBackupCommandArgs {
			get { return SplitCommand(PreBackupCommand)[1]; }
		}

		/// <summary>
		/// A command line, to execute after backup.
		/// </summary>
		[DataMember]
		[XmlAttribute("postBackupCommand")]
		public string PostBackupCommand {
			get { return this.GetPropertyValue<string>(POST_BACKUP_COMMAND_PROPERTY); }
			set { this.SetPropertyValue(POST_BACKUP_COMMAND_PROPERTY, value); }
		}

		/// <summary>
		/// The executable to execute after backup.
		/// </summary>
		[XmlIgnore]
		public string PostBackupCommandExe {
			get { return SplitCommand(PostBackupCommand)[0]; }
		}

		/// <summary>
		/// The arguments to use for post backup command.
		/// </summary>
		[XmlIgnore]
		public string PostBackupCommandArgs {
			get { return SplitCommand(PostBackupCommand)[ 1]; }
		}

		public static string[] SplitCommand(string command) {
			var ret = new string[2];
			if (command != null) {
				var cmdLine = command.Trim();
				var i = cmdLine.FindOutsideBraces(0, " \t");
				ret[1] = i > 0 ? cmdLine.Substring(i + 1).Trim() : null;
				ret[0] = i > 0 ? cmdLine.Substring(0, i) : cmdLine;
			}
			return ret;
		}

		/// <summary>
		/// Helper, whether or not a (<see cref="PreBackupCommand"/>) is enabled.
		/// </summary>
		[XmlIgnore]
		public bool IsPreBackupCommandEnabled {
			get {
				return this.PreBackupCommand != null;
			}
			set {
				this.PreBackupCommand = value ? string.Empty : null;
			}
		}

		/// <summary>
		/// Helper, whether or not a (<see cref="PostBackupCommand"/>) is enabled.
		/// </summary>
		[XmlIgnore]
		public bool IsPostBackupCommandEnabled {
			get {
				return this.PostBackupCommand != null;
			}
			set {
				this.PostBackupCommand = value ? string.Empty : null;
			}
		}

		/// <summary>
		/// Link traversing behaviour for links that lead to location on the same volume as the backup set root directory. Default ist "Splice".
		/// </summary>
		[DataMember]
		[XmlAttribute("innerLinks")]
		public LinkTraversalBehaviour InnerLinkBehaviour {
			get { return this.GetPropertyValue<LinkTraversalBehaviour>(INNER_LINK_BEHAVIOUR_PROPERTY); }
			set { this.SetPropertyValue(INNER_LINK_BEHAVIOUR_PROPERTY, value); }
		}

		/// <summary>
		/// Link traversing behaviour for links that lead to location on a different volume as the backup set root directory. Default ist "Splice".
		/// </summary>
		[DataMember]
		[XmlAttribute("outerLinks")]
		public LinkTraversalBehaviour OuterLinkBehaviour {
			get { return this.GetPropertyValue<LinkTraversalBehaviour>(OUTER_LINK_BEHAVIOUR_PROPERTY); }
			set { this.SetPropertyValue(OUTER_LINK_BEHAVIOUR_PROPERTY, value); }
		}

		/// <summary>
		/// The naming rule string to use for backup sets.
		/// 
		/// Characters that are not allowed in a name ( " * \ / < > | ? ) are filtered out.
		/// </summary>
		[XmlElement("backupSetNamingRule")]
		[DataMember]
		public string BackupSetNamingRule {
			get { return this.GetPropertyValue<string>(BACKUPSET_NAMING_RULE_PROPERTY); }
			set { this.SetPropertyValue(BACKUPSET_NAMING_RULE_PROPERTY, value.FilterOut("\"*\\/<>|?")); }
		}

		/// <summary>
		/// The name to use for a link to the latest completed backup set (e.g. ".last").
		/// </summary>
		[XmlAttribute("latestBackupSetLinkName")]
		[DataMember]
		public string LatestBackupSetLinkName {
			get { return this.GetPropertyValue<string>(LATEST_BACKUPSET_LINK_NAME_PROPERTY); }
			set { this.SetPropertyValue(LATEST_BACKUPSET_LINK_NAME_PROPERTY, value.FilterOut("&#x/\\:;0())[]-+*%!")); }
		}

		/// <summary>
		/// An array of strings, which contains networks, which are not "allowed" to backup.
		/// If networks are found in the list, they must be removed from this list to "allow"
		/// to makup.
		/// 
		/// Note: Use <see cref="ForbiddenNetworks"/> for internal operation.
		/// </summary>
		[XmlArray(ElementName="networksForbidden", IsNullable=true)]
		[XmlArrayItem(ElementName="network", Type=typeof(string))]
		public string[] ForbiddenNetworksAsArray {
			get { return this.ForbiddenNetworks.ToArray(); }
			set {
				this.ForbiddenNetworks.Clear();
				foreach (var item in value)
					this.ForbiddenNetworks.Add(item);
			}
		}

		/// <summary>
		/// Networks, which are not okay to backup. 
		/// </summary>
		[XmlIgnore]
		[DataMember]
		public HashSet<string> ForbiddenNetworks {
			get { return this.GetPropertyValue<HashSet<string>>(FORBIDDEN_NETWORKS_PROPERTY); }
			set {
				ArgumentChecker.CheckNotNull(value, "ForbiddenNetworks");
				this.SetPropertyValue(FORBIDDEN_NETWORKS_PROPERTY, value);
			}
		}

		/// <summary>
		/// Whether or not a network with a given name is allowed to backup or not.
		/// </summary>
		/// <param name="networkName">The network name.</param>
		/// <returns>True if network is allowed, false otherwise.</returns>
		public bool IsNetworkAllowed(string networkName) {
			ArgumentChecker.CheckNotNull(networkName, "networkName");
			return !this.ForbiddenNetworks.Contains(networkName);
		}

		/// <summary>
		/// Optional options for handling big files.
		/// </summary>
		[XmlElement("bigFileOptions")]
		[DataMember]
		public BigFileOptionsTO BigFileOptions {
			get { return this.GetPropertyValue<BigFileOptionsTO>(BIG_FILE_OPTIONS_PROPERTY); }
			set { this.SetPropertyValue(BIG_FILE_OPTIONS_PROPERTY, value); }
		}

		public bool Equals(BackupOptionsTO other) {
			return base.Equals(other);
		}
	}
}
