/*
 * Backs the backup overview page. It offers sorted views over the definition's source directories
 * and the existing backup sets, a count text for the sets, and whether another source directory
 * may be added. Initialize must run first: it fetches the editor service, creates both views with
 * custom comparers, and subscribes to the editor's refresh state so that the count text updates
 * when a refresh starts or ends.
 */
using System;
using System.Collections.Generic;

using System.Windows.Data;
using System.Linq.Expressions;

using GardeNo.States;

using GardeNo.UI.Base;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

using GardeNo.HardlinkBackup.UI.TO;


namespace GardeNo.HardlinkBackup.UI.DialogCore {
	/// <summary>
	/// interactions for the <see cref="BackupOverview"/> window.
	/// </summary>
	
	public class BackupOverviewDialogCore : AbstractFeature
	{
		IBackupDefinitionEditor backupModel;
		
		public BackupOverviewDialogCore()
		{
		}
		
		protected override void Initialize()
		{
			backupModel = this.ServiceLocator.GetService<IBackupDefinitionEditor>();
			
			backupModel.IsRefreshingBackupSetsState.StateChanged += new BooleanStateChangedHandler(IsRefreshingBackupSetsStateStateChanged);
			

			// The views wrap the live collections, so items added to the model appear here in
			// comparer order.
			this.sourceDirectoriesView = new ListCollectionView(backupModel.BackupDefinition.SourceDirectories);
			this.sourceDirectoriesView.CustomSort = new SourceDirectoryTO.Comparer ();
			
			this.backupSetsView = new ListCollectionView(backupModel.ExistingBackupSets);
			this.backupSetsView.CustomSort = new BackupSetTO.Comparer ();
			
		}
		
		ListCollectionView backupSetsView;
		ListCollectionView sourceDirectoriesView;
		
		/// <summary>
		/// Re-announces AllowAddSourceDirectory, whose inputs are not watched by this class.
		/// </summary>
		public void Load()
		{
			this.FirePropertyChanged(nameof(this.AllowAddSourceDirectory));
		}

		private void IsRefreshingBackupSetsStateStateChanged(IBooleanState sender)
		{
			this.FirePropertyChanged(nameof(this.ExistingBackupSetsCount));
		}
		
		
		public IBackupDefinitionEditor BackupModel
		{
			get
			{
				return backupModel;
			}
		}
		
		/// <summary>
		/// Shows the "refresh running" text only while no sets are known yet and a refresh is in
		/// progress. Otherwise it shows the count with group separators, for example 1234 as
		/// "1,234" in an English culture.
		/// </summary>
		public string ExistingBackupSetsCount
		{
			get
			{
				if (backupModel.ExistingBackupSets.Count <= 0 && backupModel.IsRefreshingBackupSetsState.Value)
				{
					return BackupOverviewPageResources.RefreshRunning();
				}
				
				return backupModel.ExistingBackupSets.Count.ToString("N0");
			}
		}
		
		
		
		/// <summary>
		/// False only in Mirror mode with exactly one source directory whose name is empty. In
		/// Mirror mode with one named directory it stays true.
		/// </summary>
		public bool AllowAddSourceDirectory
		{
			get
			{
				return !(backupModel.BackupDefinition.BackupMode == BackupMode.Mirror && this.BackupModel.BackupDefinition.SourceDirectories.Count == 1) || !string.IsNullOrEmpty(this.BackupModel.BackupDefinition.SourceDirectories[0].Name);
			}
		}
		
		
		public ListCollectionView BackupSetsView{
			get
			{
				return this.backupSetsView;
			}
		}
		
		public ListCollectionView SourceDirectoriesView{
			get
			{
				return this.sourceDirectoriesView;
			}
		}
		
		
		/// <summary>
		/// Removing and re-adding raises collection notifications, so the sorted view places the
		/// item again. Because Remove ignores an item that is absent, this also works for a new
		/// directory.
		/// </summary>
		public void SourceDirectoryUpdated(SourceDirectoryTO sourceDirectory, bool isNewDir)
		{
			this.BackupModel.BackupDefinition.SourceDirectories.Remove(sourceDirectory);
			this.BackupModel.BackupDefinition.SourceDirectories.Add(sourceDirectory);// ensure gui update
			this.FirePropertyChanged(nameof(this.AllowAddSourceDirectory));
		}
	}
}
