/*
 * Backs the backup options page. It turns nested option values into bindable labels and toggles,
 * and turns the big-file minimum size into editable text and back. After Initialize registers the
 * service and subscribes to the options' PropertyChanged, model property names are mapped to this
 * class's property names so dependent bindings refresh. The toggles are derived rather than
 * stored: a link name or naming rule that is not blank counts as on. Switching a toggle writes a
 * default value, or null.
 */
using System;
using System.ComponentModel;
using System.Windows.Documents;

using GardeNo.Utilities;

using GardeNo.UI.Base;
using GardeNo.UI.Utilities;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.States;
using GardeNo.HardlinkBackup.UI.TO;


namespace GardeNo.HardlinkBackup.UI.DialogCore {
		/// <summary>
		/// Registered as the IBackupOptionsHelp service so that other features can reach this
		/// page's logic.
		/// </summary>
		public class BackupOptionsDialogCore : AbstractFeature, IBackupOptionsHelp
	{
		private IBackupDefinitionEditor backupModel;
		
		public BackupOptionsDialogCore()
		{
		}
		
		// little hack because special "." syntax
		private static readonly string BIG_FILE_OPTIONS_IS_CHECKSUMONLY_FILES = string.Concat(HardlinkBackup.Engine.TO.BackupDefinition.BackupOptionsTO.BIG_FILE_OPTIONS_PROPERTY.PropertyName , ".IsChecksumOnlyFiles");

		/// <summary>
		/// Initialize must run before any property is read, because backupModel is only set here.
		/// </summary>
		protected override void Initialize()
		{
			this.ServiceLocator.RegisterService<IBackupOptionsHelp>(this);
			backupModel = this.ServiceLocator.GetService<IBackupDefinitionEditor>();
			
			backupModel.BackupDefinition.BackupOptions.PropertyChanged +=BackupOptionsPropertyChanged;
		}
		
		/// <summary>
		/// Each model property affects exactly one derived property, which is re-announced under
		/// its own name.
		/// </summary>
		private void BackupOptionsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals (BackupOptionsTO.INDEX_MODE_PROPERTY.PropertyName))
			{
				this.FirePropertyChanged(nameof(this.CalcChecksumsNoLabel));
			}
			
			// This matches only when a nested BigFileOptions change is reported under the dotted
			// name built in BIG_FILE_OPTIONS_IS_CHECKSUMONLY_FILES.
			if (e.PropertyName.Equals (BIG_FILE_OPTIONS_IS_CHECKSUMONLY_FILES))
			{
				this.FirePropertyChanged(nameof(this.CalcChecksumsForFilesLabel));
			}
			
			if (e.PropertyName.Equals (BackupOptionsTO.LATEST_BACKUPSET_LINK_NAME_PROPERTY.PropertyName))
			{
				this.FirePropertyChanged(nameof(this.CreateLatestBackupSetLink));
			}
			
			if (e.PropertyName.Equals (BackupOptionsTO.BACKUPSET_NAMING_RULE_PROPERTY.PropertyName))
			{
				this.FirePropertyChanged(nameof(this.HasCustomBackupSetNamingRule));
			}
		}
		
		public BackupDefinitionTO BackupDefinition
		{
			get
			{
				return backupModel.BackupDefinition;
			}
		}
		
		public BackupOptionsTO BackupOptions {
			get {
				return backupModel.BackupDefinition.BackupOptions;
			}
		}
		
		public string CalcChecksumsForFilesLabel
		{
			get
			{
				if (this.BackupOptions.BigFileOptions.IsChecksumOnlyFiles)
				{ // groessere dateien werden nur mit checksummen verglichen
					return BackupOptionsPageStrings.CalcChecksumsForFilesLabelTrue();
				}
				else
				{ // alle dateien werden mit checksummen verglichen
					return BackupOptionsPageStrings.CalcChecksumsForFilesLabelFalse();
				}
				
			}
		}
		
		public string CalcChecksumsNoLabel
		{
			get
			{
				if (this.BackupOptions.IndexMode == IndexMode.UseNoIndex)
				{
					return BackupOptionsPageStrings.CalcChecksumsNoNo();
				}
				else
				{
					return BackupOptionsPageStrings.CalcChecksumsNoMissing();
				}
			}
		}
		
		public string[] MinimumFilesSizes
		{
			get
			{
				return new string[]{
					"100 MB",
					"300MB ",
					"500 MB",
					"1 GB",
					"2 GB"
				};
			}
		}
		
		public string MinimumFileSize
		{
			
			get
			{
				// Formats the stored byte count back into unit text for display.
				return ByteUnitConverter.ConvertByteToByteUnitString(backupModel.BackupDefinition.BackupOptions.BigFileOptions.PartitionFilesMinSize);
			}
			
			// Splits the text at the position where ParseByteUnit finds the unit and parses the
			// number before it. Example: "500 MB" yields "500 " and unit MB; the trailing space is
			// accepted by double.TryParse. Empty text or an unparsable number falls back to
			// DEFAULT_PARTITION_FILE_SIZE.
			set
			{
				if ( !string.IsNullOrEmpty(value))
				{
					int index;
					var prefix = ByteUnitConverter.ParseByteUnit(value, out index);
					// No unit was found, so the whole text is taken as the number.
					if (index < 0)
						index = value.Length;
					
					double size;
					if (double.TryParse (value.Substring(0,index), out size) )
					{
						// The product is truncated to whole bytes by the cast to long.
						backupModel.BackupDefinition.BackupOptions.BigFileOptions.PartitionFilesMinSize = (long)ByteUnitConverter.ConvertByteUnitToByte(size, prefix);
					}
					else
					{
						backupModel.BackupDefinition.BackupOptions.BigFileOptions.PartitionFilesMinSize = BigFileOptionsTO.DEFAULT_PARTITION_FILE_SIZE;
					}
					
				}
				else
				{
					backupModel.BackupDefinition.BackupOptions.BigFileOptions.PartitionFilesMinSize = BigFileOptionsTO.DEFAULT_PARTITION_FILE_SIZE;
				}
			}
		}
		
		
		public bool CreateLatestBackupSetLink
		{
			get
			{
				return ! string.IsNullOrWhiteSpace(this.backupModel.BackupDefinition.BackupOptions.LatestBackupSetLinkName);
			}
			
			// Does nothing when the requested state already holds, so an existing custom link name
			// is not overwritten by the default.
			set
			{
				if (value == !string.IsNullOrWhiteSpace(this.backupModel.BackupDefinition.BackupOptions.LatestBackupSetLinkName))
					return ;
				
				if (value == true)
				{
					this.backupModel.BackupDefinition.BackupOptions.LatestBackupSetLinkName = BackupOptionsPageStrings.CreateLatestBackupSetNameDefault();
				}
				else
				{
					this.backupModel.BackupDefinition.BackupOptions.LatestBackupSetLinkName = null;
				}
			}
		}
		
		public bool HasCustomBackupSetNamingRule
		{
			get
			{
				return ! string.IsNullOrWhiteSpace(this.backupModel.BackupDefinition.BackupOptions.BackupSetNamingRule);
			}
			
			// Turning this on copies the global naming rule from OptionsTO.Instance; turning it
			// off clears the rule to null.
			set
			{
				if (value == !string.IsNullOrWhiteSpace(this.backupModel.BackupDefinition.BackupOptions.BackupSetNamingRule))
					return;
				
				if (value == true)
				{
					this.backupModel.BackupDefinition.BackupOptions.BackupSetNamingRule = OptionsTO.Instance.BackupSetNamingRule;
				}
				else
				{
					this.backupModel.BackupDefinition.BackupOptions.BackupSetNamingRule = null;
				}
			}
		}
		
		public FlowDocument BackupOptionsDescription
		{
			get
			{

				TextVariableReplacer replacer = TextVariableReplacer.FromText(BackupOptionsPageStrings.BackupOptionsDescription(), BackupOptions);
				// Lets the template resolve type names from the namespace and assembly of the
				// options type.
				replacer.TypeForName.AddUsing(BackupOptions.GetType().Namespace, BackupOptions.GetType().Assembly);
				// Uses the same formatted size text that the size field displays.
				replacer["PartitionFileSize"] = this.MinimumFileSize;
				replacer["IsMoveDetectionOn"] = BackupOptions.MoveDetectionMode != MoveDetectionMode.Off;
				replacer["MoveDetectionMode"] = GardeNo.UI.Converter.EnumToStringConverter.ToString(BackupOptions.MoveDetectionMode);
				replacer["HasCustomBackupSetNamingRule"] = this.HasCustomBackupSetNamingRule;
				
				return FlowDocumentHelper.BuildFromContentString(replacer.ReplacedText);
			}
		}
	}
}
