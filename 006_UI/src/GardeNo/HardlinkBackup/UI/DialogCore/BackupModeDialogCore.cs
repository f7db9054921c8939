/*
 * Keeps the backup mode page's network profile tree in step with a flat selection collection, and
 * exposes the target-offline timeout as a number plus a unit. Each NetworkProfile carries its own
 * Selected flag, while selectedNetworkProfiles mirrors those flags as a collection for the view.
 * Changes from either side are compared by profile name and pushed across. Collection edits are
 * queued on the WPF dispatcher, and the insync flag stops them from echoing back. When a
 * definition is saved, unselected profiles are written into the options' forbidden-network set;
 * when one is loaded, they are read back from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Documents;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

using GardeNo.UI.Base;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using System.Collections.ObjectModel;
using GardeNo.Win32;
using GardeNo.Transfer;

using GardeNo.UI.Utilities;

using NetworkProfile = GardeNo.Win32.NetworkAdapterHelper.NetworkProfile;

namespace GardeNo.HardlinkBackup.UI.DialogCore {
    public class BackupModeDialogCore : AbstractFeature, IBackupModeHelp
	{
		private IBackupDefinitionEditor backupModel;
		/// <summary>
		/// Each resource is formatted with an empty number and trimmed, which leaves only the unit
		/// word. Index 0 is minutes, 1 is hours and 2 is days, matching the resolution codes used
		/// by GetTargetOfflineTimeout and SetTargetOfflineTimeout.
		/// </summary>
		public static readonly string[] OFFLINE_TIMEOUT_UNITS = new string[]{
			string.Format(GardeNo.UI.Resources.CommonResources.TimeSpan_Minutes, "").Trim(),
			string.Format(GardeNo.UI.Resources.CommonResources.TimeSpan_Hours, "").Trim(),
			string.Format(GardeNo.UI.Resources.CommonResources.TimeSpan_Days, "").Trim(),
		};
		
		/// <summary>
		/// The unit currently shown for the offline timeout, as an index into
		/// OFFLINE_TIMEOUT_UNITS. It is kept only here; the options store the timeout as a
		/// TimeSpan.
		/// </summary>
		private int offlineTimoutResolution = 0;
		
		/// <summary>
		/// The full profile list, which owns the authoritative Selected flags.
		/// </summary>
		private ObservableCollection<NetworkProfile> networkProfiles = new ObservableCollection<NetworkProfile>();
		/// <summary>
		/// The view's selection. It is compared with networkProfiles by Name, not by reference.
		/// </summary>
		private ObservableCollection<NetworkProfile> selectedNetworkProfiles = new ObservableCollection<NetworkProfile>();
		/// <summary>
		/// Set only while RemoveFromSeleced edits selectedNetworkProfiles, so that those edits do
		/// not run the CollectionChanged handler again.
		/// </summary>
		private bool insync = false;
		
		public BackupModeDialogCore()
		{
			this.selectedNetworkProfiles.CollectionChanged += SelectedNetworkProfiles_CollectionChanged;
		}
		/// <summary>
		/// Applies a selection made in the view to the profiles' Selected flags. A profile is
		/// skipped when its name's presence in the selection already agrees with its flag.
		/// </summary>
		private void SelectedNetworkProfiles_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (this.insync)
				return;
			
			var unselect = new List<NetworkProfile>();
			var select = new List<NetworkProfile>();
			
			var sel= new System.Collections.Generic.HashSet<string>(this.selectedNetworkProfiles.Select(np=>np.Name));
			foreach(var np in networkProfiles)
			{
				if (sel.Contains(np.Name) == np.Selected)
					continue;
				
				if (np.Selected)
				{
					unselect.Add(np);
				}
				else
				{
					select.Add(np);
				}
			}
			
			// first unselect
			foreach(var np in unselect)
			{
				np.Selected = false;
			}

			// now select
			foreach(var np in select)
			{
				np.Selected = true;
			}
			
			// Compares the two sides again after the flags have been set, and queues any remaining
			// difference back into the selection collection.
			this.SyncNetworkProfiles();
		}
		
		/// <summary>
		/// Pushes the profiles' Selected flags into selectedNetworkProfiles. A profile that is
		/// flagged but not in the selection is queued for adding; one that is in the selection but
		/// not flagged is queued for removal.
		/// </summary>
		private void SyncNetworkProfiles()
		{
			List<NetworkProfile> remove = new List<NetworkProfile>();
			List<NetworkProfile> add = new List<NetworkProfile>();
			
			var sel= new System.Collections.Generic.HashSet<string>(this.selectedNetworkProfiles.Select(np=>np.Name));
			foreach(var np in networkProfiles)
			{
				if (sel.Contains(np.Name) == np.Selected)
					continue;
				
				if (np.Selected == true)
				{ // wurde selected
					add.Add(np);
					
				}
				else
				{ // wird deselecetet
					remove.Add(np);

				}
			}
			
			// The edit is deferred to the dispatcher because this method can run inside
			// selectedNetworkProfiles' own CollectionChanged event, and modifying an
			// ObservableCollection during that event can throw an InvalidOperationException.
			if (remove.Count + add.Count > 0)
				System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<List<NetworkProfile>,List<NetworkProfile>>(this.RemoveFromSeleced), add, remove);
		}
		
		/// <summary>
		/// Runs later on the dispatcher and applies the queued removals first, then the additions.
		/// </summary>
		private void RemoveFromSeleced(List<NetworkProfile> add, List<NetworkProfile> remove)
		{
			if (this.insync)
				return;
			
			try {
				this.insync = true;
				
				foreach(var np in remove)
				{
					this.selectedNetworkProfiles.Remove(np);
				}
			
				// now select
				foreach(var np in add)
				{
					this.selectedNetworkProfiles.Add(np);
				}
				

			} finally {
				// Cleared in finally so that an exception cannot leave later view selections
				// ignored.
				this.insync = false;				
			}
		}

		/// <summary>
		/// Registers this object as the IBackupModeHelp service, wires the notifications, and fills
		/// both profile collections.
		/// </summary>
		protected override void Initialize()
		{
			this.ServiceLocator.RegisterService<IBackupModeHelp>(this);
			backupModel = this.ServiceLocator.GetService<IBackupDefinitionEditor>();
			
			// Subscribes to the options object current at initialization; the handler converts
			// model property names into this class's bindable names.
			BackupOptions.PropertyChanged += BackupOptions_PropertyChanged;
			
			// The license type can change while the dialog is open, so the advanced-options
			// binding is refreshed whenever the registration updates.
			Program.GetLicenseRegistry().AddUpdateRegistrationListener(()=>{this.FirePropertyChanged("IsAdvancedOptionsEnabled");});
			
			backupModel.AddFileStateHandler(this.BackupModel_MassUpdateOperation);
			
			this.networkProfiles.Clear();
			this.selectedNetworkProfiles.Clear();
			// Each Add to selectedNetworkProfiles raises the CollectionChanged handler. That
			// handler sets Selected on a just-added profile whose flag was false.
			foreach(var np in NetworkAdapterHelper.ListNetworkProfiles(BackupModePageResources.AllNetworks(), true, true))
			{
				networkProfiles.Add(np);
				selectedNetworkProfiles.Add(np);
			}
		
			SyncNetworkProfiles();
		}

		/// <summary>
		/// Called at the start and end of the editor's mass updates. Only the start of "Save" and
		/// the end of "Load" are acted on.
		/// </summary>
		private void BackupModel_MassUpdateOperation(string operation, bool start)
		{
			if (operation.Equals("Save") & start)
			{ // at the start of a save massupdate

				// Writes the profile state into the definition's own set before it is saved.
				this.SaveForbiddenNetworks(backupModel.BackupDefinition.BackupOptions.ForbiddenNetworks);
			}
			else if (operation.Equals("Load") && !start)
			{ // at the end of the load massupdate
				// Update networkProfiles
				foreach(var np in networkProfiles)
				{
					// Every flag is first reset to selected, so no state from a previously loaded
					// definition survives before the disallowed ones are cleared.
					np.Selected = true;
				}
				
				foreach(var np in networkProfiles)
				{
					if ( !backupModel.BackupDefinition.BackupOptions.IsNetworkAllowed(np.Name) )
						np.Selected = false;
				}
				
				this.SyncNetworkProfiles();
				
			}

		}
		
		/// <summary>
		/// Adds a profile's name to the set when the profile is unselected, has no selected child,
		/// and its parent either has a selected child or is the all-networks root; otherwise the
		/// name is removed. Example: a root of all networks with an unselected child "Home" that
		/// has no children gives {"Home"}. Names not in networkProfiles are left in the set
		/// untouched.
		/// </summary>
		private void SaveForbiddenNetworks(HashSet<string> forbiddenNetworks)
		{
			foreach(var np in networkProfiles)
			{
				if ( !np.Selected && !np.ChildSelected && np.Parent != null && (np.Parent.ChildSelected || np.Parent.Name.Equals (BackupModePageResources.AllNetworks())))
				{ // only add fully unselected,without childs Selected, but if Parent is  selected
					forbiddenNetworks.Add(np.Name);
				}
				else
				{
					forbiddenNetworks.Remove(np.Name);
				}
			}
		}

		/// <summary>
		/// Only the wait flag and the timeout are relayed; the timeout affects both the displayed
		/// number and its unit.
		/// </summary>
		private void BackupOptions_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(BackupOptionsTO.WaitForTargetOnline) :
					this.FirePropertyChanged(nameof(this.WaitForTargetOnline));
					break;
				case nameof(BackupOptionsTO.TargetOfflineTimeout) :
					this.FirePropertyChanged(nameof(this.OfflineTimeoutValue));
					this.FirePropertyChanged(nameof(this.OfflineTimeoutResolution));
					break;
			}
		}
		
		/// <summary>
		/// True for any license type other than the community license.
		/// </summary>
		public bool IsAdvancedOptionsEnabled{
			get {
				return !object.Equals(Program.GetLicenseRegistry().LicenseType, Program.CommunityLicense);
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
		
		public string WaitForTargetOnlineLabel
		{
			get
			{
				return this.WaitForTargetOnline ?
				BackupModePageResources.WaitForTargetToggleSwitchTrueContent() :
				BackupModePageResources.WaitForTargetToggleSwitchFalseContent();
			}
		}
		
		public bool WaitForTargetOnline
		{
			set
			{
				this.BackupOptions.WaitForTargetOnline = value;
				// Resets the unit to minutes through the OfflineTimeoutResolution setter. That
				// setter also rewrites the timeout, raising it to at least one minute.
				this.OfflineTimeoutResolution = 0;
				this.FirePropertyChanged(nameof(this.WaitForTargetOnlineLabel));
			}
			
			get
			{
				return this.BackupOptions.WaitForTargetOnline;
			}
		}
		
		/// <summary>
		/// The timeout in the current unit, truncated to a whole number. Example: 150 minutes read
		/// in hours gives 2.
		/// </summary>
		public int OfflineTimeoutValue
		{
			get
			{
				return GetTargetOfflineTimeout (this.offlineTimoutResolution);
			}
			
			set
			{
				SetTargetOfflineTimeout(value, this.offlineTimoutResolution);
				this.FirePropertyChanged(nameof(this.WaitForTargetOnlineLabel));
			}
		}

		public int OfflineTimeoutResolution
		{
			set
			{
				// The current timeout is converted into the new unit before the field changes,
				// because GetTargetOfflineTimeout takes the unit as a parameter.
				int val = GetTargetOfflineTimeout(value);
				
				// Example: 30 minutes switched to hours gives 0, which is raised to 1, so the
				// timeout becomes 60 minutes. Likewise, 90 minutes becomes 1 hour.
				val = val < 1 ? 1:val;
				
				this.offlineTimoutResolution = value;
				SetTargetOfflineTimeout(val, this.offlineTimoutResolution);
			}
			
			get
			{
				return this.offlineTimoutResolution;
			}
		}
		
		/// <summary>
		/// Resolution codes other than 1 and 2 are treated as minutes.
		/// </summary>
		private int GetTargetOfflineTimeout(int resolution)
		{
			switch (resolution)
			{
				case 0: // minutes
				default:
					return (int)this.BackupOptions.TargetOfflineTimeout.TotalMinutes;
				case 1: // hours
					return (int)this.BackupOptions.TargetOfflineTimeout.TotalHours;
				case 2: // days
					return (int)this.BackupOptions.TargetOfflineTimeout.TotalDays;
			}
		}
		
		private void SetTargetOfflineTimeout(int value, int resolution)
		{
			switch (resolution)
			{
				case 0: // minutes
				default:
					this.BackupOptions.TargetOfflineTimeout = TimeSpan.FromMinutes(value);
					break;
				case 1: // hours
					this.BackupOptions.TargetOfflineTimeout = TimeSpan.FromHours(value);
					break;
				case 2: // days
					this.BackupOptions.TargetOfflineTimeout = TimeSpan.FromDays(value);
					break;
			}

			this.FirePropertyChanged(nameof(this.OfflineTimeoutValue));
			this.FirePropertyChanged(nameof(this.OfflineTimeoutResolution));
		}

		public ObservableCollection<NetworkProfile> NetworkProfiles
		{
			get
			{
				return this.networkProfiles;
			}
		}
		
		public ObservableCollection<NetworkProfile> SelectedNetworkProfiles
		{
			get
			{
				return this.selectedNetworkProfiles;
			}
		}
		
		public string NetworkListText
		{
			get
			{
				return "ztets";
			}
		}
		
		
		/// <summary>
		/// Clears the list and re-adds the same profile objects, so bound views rebuild their
		/// items. The flags and selectedNetworkProfiles are left unchanged.
		/// </summary>
		public void RefreshNetworkProfiles()
		{
			List<NetworkProfile> selected = new List<NetworkProfile>();
			foreach(var np in this.networkProfiles)
			{
				selected.Add(np);
			}
			
			// Update Profiles
			this.networkProfiles.Clear();
			foreach(var np in selected)
			{
				this.networkProfiles.Add(np);
			}
		}

		
		/// <summary>
		/// Builds the page's summary text from a template filled with values from the options.
		/// </summary>
		public FlowDocument BackupModeDescription
		{
			get
			{
				var forbiddenNetworks = new HashSet<string>();
				// Uses a fresh set, so building the description never changes the definition's
				// forbidden networks.
				this.SaveForbiddenNetworks(forbiddenNetworks);
				
				TextVariableReplacer replacer = TextVariableReplacer.FromText(BackupModePageResources.BackupModeDescription(), BackupOptions);
				replacer["BackupMode"] = GardeNo.UI.Converter.EnumToStringConverter.ToString(BackupDefinition.BackupMode);
				replacer["FinishAction"] = GardeNo.UI.Converter.EnumToStringConverter.ToString(BackupOptions.FinishAction);
				
				replacer["InnerLinkBehaviour"] = GardeNo.UI.Converter.EnumToStringConverter.ToString(BackupOptions.InnerLinkBehaviour);
				replacer["OuterLinkBehaviour"] = GardeNo.UI.Converter.EnumToStringConverter.ToString(BackupOptions.OuterLinkBehaviour);
				replacer["IsDifferenLinkBehaviour"] = BackupOptions.InnerLinkBehaviour != BackupOptions.OuterLinkBehaviour;
				
				replacer["UseVolumneShadowCopies"] = GardeNo.UI.Converter.EnumToStringConverter.ToString(BackupOptions.UseVolumneShadowCopies);
				replacer["OfflineTimeout"] = BackupOptions.TargetOfflineTimeout.ToNiceString(true);
				
				replacer["HasForbiddenNetworks"] = forbiddenNetworks.Count > 0;
				// Lets the template choose between singular and plural wording.
				replacer["HasOneForbiddenNetwork"] = forbiddenNetworks.Count == 1;
				replacer["ForbiddenNetworks"] = forbiddenNetworks.ToString(", ", "\"{0}\"", GlobalStrings.LastEnumerationSeparator());
				
				return FlowDocumentHelper.BuildFromContentString(replacer.ReplacedText);
			}
		}
		
		
		
		
	}
}
