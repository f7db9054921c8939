using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Logging;
using GardeNo.States;
using GardeNo.UI.Base;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

public sealed class BackupDefinitionFeature : AbstractFeature, IBackupDefinitionEditor
{
	#region events

	private event Action<string, bool> OnDirtynessChanged;

	public void AddFileStateHandler(Action<string, bool> handler)
	{
		OnDirtynessChanged += handler;
	}

	public void RemoveFileStateHandler(Action<string, bool> handler)
	{
		OnDirtynessChanged -= handler;
	}

	#endregion

	private BackupDefinitionTO m__commitedBackupDefinition = null;
	private readonly BackupRunDefinitionTO m__BackupRunDefinition = new BackupRunDefinitionTO();
	private readonly ObservableCollection<BackupSetTO> m__ExistingBackupSets = new ObservableCollection<BackupSetTO>();
	private readonly BackupSetDirectoryNameHelper m__BackupSetDirectoryNameHelper = new BackupSetDirectoryNameHelper(OptionsTO.Instance.BackupSetNamingRule);
	private bool m__CurrentlyLoading = false;
	private readonly DispatcherTrigger m__BackupSetsRefreshingFinished = new DispatcherTrigger();
	private readonly GardeNo.States.MutableBooleanState m__BackupSetsRefreshingState = new GardeNo.States.MutableBooleanState(false);

	private static readonly string[] COMMON_DEFAULT_EMAIL_SUBJECTS = NotificationPageResources.NotificationEMailDefaultSubjectReplaceChecksums().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
	private static readonly string[] COMMON_DEFAULT_EMAIL_MESSAGES = NotificationPageResources.NotificationEMailDefaultTextReplaceChecksums().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

	public BackupDefinitionFeature()
	{
		m__BackupRunDefinition.PropertyChanged += (sender, e) =>
		{
			switch (e.PropertyName)
			{
				case "BackupDefinition.TargetDirectories":
				case "BackupDefinition.BackupMode":

					// refresh all sets
					ReloadExistingBackupSets();

					break;

				case "BackupTargets.[0].BackupSet.BackupName":

					// Keep sync with other backup set
					for (int i = 1; i < m__BackupRunDefinition.BackupTargets.Count; ++i)
					{
						m__BackupRunDefinition.BackupTargets[i].TargetBackupSetTO.BackupName
								= m__BackupRunDefinition.BackupTargets[0].TargetBackupSetTO.BackupName;
					}

					// Because of a variable backup name we need to recalculate all backup names
					RefreshBackupSets();

					break;
			}
		};
		m__BackupSetsRefreshingFinished.Fire(null);
	}

	#region Properties

	public string FileName => BackupDefinition.FileName;

	public string NiceFileName => FileName == null ? GlobalStrings.NewFileName() : PathUtilities.GetFileName(FileName, false);

	public BackupDefinitionTO BackupDefinition => m__BackupRunDefinition.BackupDefinition;

	public BackupRunDefinitionTO BackupRunDefinition => m__BackupRunDefinition;

	public ObservableCollection<BackupSetTO> ExistingBackupSets => m__ExistingBackupSets;

	public void ReloadExistingBackupSets()
	{
		if (m__CurrentlyLoading)
		{
			return;
		}

		// wait till current loading finished
		m__BackupSetsRefreshingFinished.WaitForTrigger(false);
		m__BackupSetsRefreshingFinished.Reset();
		m__BackupSetsRefreshingState.SetValue(true);

		// create a map of backup sets which are already loaded
		Dictionary<string, BackupSetTO> oldBackupSets = new Dictionary<string, BackupSetTO>();
		foreach (BackupSetTO backupSetTO in m__ExistingBackupSets)
		{
			if (!oldBackupSets.ContainsKey(backupSetTO.TargetDirectory))
			{
				oldBackupSets.Add(backupSetTO.TargetDirectory, backupSetTO);
			}
		}

		// Create the targets but ignore existing backup sets because we load them asynchronously
		m__BackupRunDefinition.RefreshBackupTargetsAsync(
				() => RefreshBackupSets(oldBackupSets, true),
				true, null);
	}

	public IBooleanState IsRefreshingBackupSetsState => m__BackupSetsRefreshingState;

	public void WaitTillRefreshingBackupSetsFinished()
	{
		m__BackupSetsRefreshingFinished.WaitForTrigger(false);
	}

	private void OnBackupDirtyChanged(string source, bool isStarting)
	{
		if (OnDirtynessChanged != null)
		{
			OnDirtynessChanged(source, isStarting);
		}
	}

	private void RefreshBackupSets(Dictionary<string, BackupSetTO> oldBackupSets, bool isAsynchronously)
	{
		if (Application.Current == null || Application.Current.Dispatcher.InvokeIfNeeded(RefreshBackupSets, oldBackupSets, isAsynchronously))
		{
			return;
		}

		if (isAsynchronously)
		{
			OnBackupDirtyChanged("RefreshBackupSets", true);
			m__ExistingBackupSets.Clear();
		}

		// collect all backup sets by all targets
		foreach (BackupTargetTO backupTarget in m__BackupRunDefinition.BackupTargets)
		{
			// mark backup sets for release and deletion
			backupTarget.MarkNewestBackupSetsAsUsed(OptionsTO.Instance.MarkBackupSetCount, BackupDefinition.BackupMode);
			backupTarget.MarkBrokenBackupSetsForDeletion(BackupDefinition.BackupMode);

			// add to all backup sets and take over current selection
			foreach (BackupSetTO backupSet in backupTarget.ExistingBackupSets)
			{
				if (oldBackupSets.ContainsKey(backupSet.TargetDirectory))
				{
					BackupSetTO oldBackupSet = oldBackupSets[backupSet.TargetDirectory];
					if (oldBackupSet.Marked == MarkMode.Marked)
					{
						backupSet.Marked = MarkMode.Marked;
					}
					if (oldBackupSet.MarkedForDeletion == MarkMode.Marked)
					{
						backupSet.MarkedForDeletion = MarkMode.Marked;
					}
				}
				if (isAsynchronously)
				{
					m__ExistingBackupSets.Add(backupSet);
				}
			}
		}

		// show the targets
		RefreshBackupSets();

		if (isAsynchronously)
		{
			OnBackupDirtyChanged("RefreshBackupSets", false);
		}

		FirePropertyChanged("TargetBackupSet");
		FirePropertyChanged("TargetBackupSet2");
		FirePropertyChanged("BackupName");

		m__BackupSetsRefreshingFinished.Fire(null);
		m__BackupSetsRefreshingState.SetValue(false);
	}

	public BackupSetDirectoryNameHelper NameHelper => m__BackupSetDirectoryNameHelper;


	public void RefreshBackupSets()
	{
		if (BackupDefinition.BackupOptions.BackupSetNamingRule != null)
		{
			m__BackupSetDirectoryNameHelper.BackupNamePattern = m__BackupRunDefinition.BackupDefinition.BackupOptions.BackupSetNamingRule;
		}
		else
		{
			m__BackupSetDirectoryNameHelper.BackupNamePattern = OptionsTO.Instance.BackupSetNamingRule;
		}
		m__BackupRunDefinition.UpdateBackupTargetDirectories(m__BackupSetDirectoryNameHelper.CalculateBackupDirectoryName);
	}

	/// <summary>
	/// Readies the run definition for a run: waits for the backup set refresh, lines the targets up with
	/// the definition's target directories and names the new backup sets.
	/// </summary>
	public void PrepareBackupRunDefinition()
	{
		WaitTillRefreshingBackupSetsFinished();
		PrepareBackupRunDefinition(m__BackupRunDefinition, m__BackupSetDirectoryNameHelper, OptionsTO.Instance.BackupSetNamingRule);
	}

	/// <summary>
	/// One target per target directory, each with its new backup set named by the definition's naming rule
	/// (or the program's default rule).
	/// </summary>
	public static void PrepareBackupRunDefinition(BackupRunDefinitionTO runDefinition, BackupSetDirectoryNameHelper nameHelper, string defaultNamingRule)
	{
		runDefinition.UpdateBackupTargets();
		nameHelper.BackupNamePattern = runDefinition.BackupDefinition.BackupOptions.BackupSetNamingRule ?? defaultNamingRule;
		runDefinition.UpdateBackupTargetDirectories(nameHelper.CalculateBackupDirectoryName);
	}

	public BackupSetTO TargetBackupSet => m__BackupRunDefinition.BackupTargets.Count > 0 ? m__BackupRunDefinition.BackupTargets[0].TargetBackupSetTO : null;

	public BackupSetTO TargetBackupSet2 => m__BackupRunDefinition.BackupTargets.Count > 1 ? m__BackupRunDefinition.BackupTargets[1].TargetBackupSetTO : null;

	public bool HasSecondBackupTarget
	{
		get { return BackupDefinition.TargetDirectoryCount > 1; }
		set
		{
			BackupDefinition.TargetDirectoryCount = value ? 2 : 1;
			FirePropertyChanged("HasSecondBackupTarget");
		}
	}

	public int GetTargetNumber(string targetDirectory)
	{
		if (!HasSecondBackupTarget)
		{
			// error checking is senseless because it does not matter
			return 0;
		}
		if (String.IsNullOrWhiteSpace(targetDirectory))
		{
			return 0;
		}

		if (BackupDefinition.TargetDirectoryAbsolute == null
				|| PathUtilities.GetSuffixedPathName(targetDirectory).StartsWith(PathUtilities.GetSuffixedPathName(BackupDefinition.TargetDirectoryAbsolute)))
		{
			return 1;
		}
		return 2;
	}

	/// <summary>
	/// Swaps the first and the second target directory, so a backup goes to the second when the first is offline.
	/// </summary>
	public void SwitchOfflineTarget()
	{
		string[] targets = BackupDefinition.TargetDirectories;
		if (targets.Length > 1)
		{
			BackupDefinition.TargetDirectories = new[] { targets[1], targets[0] }.Concat(targets.Skip(2)).ToArray();
		}
	}

	public bool HasChangedSinceLastSave
	{
		get
		{
			OnBackupDirtyChanged("UpdateBeforeSave", true);
			try
			{
				return !m__BackupRunDefinition.BackupDefinition.Equals(m__commitedBackupDefinition);
			}
			finally
			{
				OnBackupDirtyChanged("UpdateBeforeSave", false);
			}
		}
	}

	/// <summary>
	/// Create a new backup definition
	/// </summary>
	/// <param name="fileName">The filename to save backup definition to</param>
	public void NewBackupDefinition(string fileName = null)
	{
		Logger.Info("Creating a new BackupDefinition");

		m__CurrentlyLoading = true;
		OnBackupDirtyChanged("New", true);
		try
		{
			WaitTillRefreshingBackupSetsFinished();

			m__ExistingBackupSets.Clear();

			m__commitedBackupDefinition = new BackupDefinitionTO();
			CorrectToLicense(m__commitedBackupDefinition);
			if (fileName != null)
			{
				m__commitedBackupDefinition.FileName = fileName;
			}

			// reset working copy to avoid memory leaks
			BackupRunDefinition.BackupDefinition.CopyFrom(m__commitedBackupDefinition);
			foreach (BackupTargetTO backupTarget in BackupRunDefinition.BackupTargets)
			{
				backupTarget.TargetBackupSetTO.BackupName = null;
			}
			// set basic options
			m__commitedBackupDefinition = BackupDefinitionTO.Parse(BackupRunDefinition.BackupDefinition.ToString());
			if (fileName != null)
			{
				m__commitedBackupDefinition.FileName = fileName;
			}
			CorrectToLicense(m__commitedBackupDefinition);
			FirePropertyChanged("BackupDefinition");

			FirePropertyChanged("TargetBackupSet");
			FirePropertyChanged("TargetBackupSet2");
			FirePropertyChanged("HasSecondBackupTarget");
			FirePropertyChanged("BackupName");
		}
		finally
		{
			m__CurrentlyLoading = false;
			OnBackupDirtyChanged("New", false);
		}

		ReloadExistingBackupSets();
	}

	/// <summary>
	/// Load a backup definition from file
	/// </summary>
	/// <param name="fileName">The filename to load backup definition from</param>
	public bool LoadBackupDefinition(string fileName)
	{
		Logger.Info("Loading a BackupDefinition from file \"{0}\"", fileName);

		ArgumentChecker.CheckNotNull(fileName, "fileName");

		m__CurrentlyLoading = true;
		OnBackupDirtyChanged("Load", true);
		try
		{
			WaitTillRefreshingBackupSetsFinished();

			// This is the backup definition which will fire the correct property events
			BackupDefinitionTO fileBackupDefinition = BackupDefinitionTO.Read(fileName);
			if (fileBackupDefinition == null)
			{
				return false;
			}
			CorrectToLicense(fileBackupDefinition);

			// Take over the new one as the new validated
			m__commitedBackupDefinition = fileBackupDefinition;
			// clear the backup sets because we need to load them again
			m__ExistingBackupSets.Clear();

			// reset working copy to avoid memory leaks
			BackupRunDefinition.BackupDefinition.CopyFrom(m__commitedBackupDefinition);
			foreach (BackupTargetTO backupTarget in BackupRunDefinition.BackupTargets)
			{
				backupTarget.TargetBackupSetTO.BackupName = null;
			}
			// Set the backup to a backup definition again which will keep the file open till the next load
			m__commitedBackupDefinition = BackupDefinitionTO.Read(fileName);
			CorrectToLicense(m__commitedBackupDefinition);

			ClearDefaultNotificationTexts(BackupRunDefinition.BackupDefinition);

			FirePropertyChanged("BackupDefinition");

			FirePropertyChanged("TargetBackupSet");
			FirePropertyChanged("TargetBackupSet2");
			FirePropertyChanged("HasSecondBackupTarget");
			FirePropertyChanged("BackupName");
		}
		finally
		{
			m__CurrentlyLoading = false;
			OnBackupDirtyChanged("Load", false);
		}

		ReloadExistingBackupSets();
		return true;
	}

	public static void ClearDefaultNotificationTexts(BackupDefinitionTO backupDefinition)
	{
		if (backupDefinition.Notifications.NotificationMode == NotificationMode.SendMail)
		{
			string subjectChecksum = String.IsNullOrEmpty(backupDefinition.Notifications.NotificationEMailSubject)
					? null : backupDefinition.Notifications.NotificationEMailSubject.FilterOutWhiteSpaces().ToChecksumString();
			string messageChecksum = String.IsNullOrEmpty(backupDefinition.Notifications.NotificationEMailMessage)
					? null : backupDefinition.Notifications.NotificationEMailMessage.FilterOutWhiteSpaces().ToChecksumString();

			if (!String.IsNullOrEmpty(subjectChecksum) && COMMON_DEFAULT_EMAIL_SUBJECTS.Any(e => e.Equals(subjectChecksum)))
			{
				backupDefinition.Notifications.NotificationEMailSubject = NotificationPageResources.NotificationEMailDefaultSubject();
			}
			if (!String.IsNullOrEmpty(messageChecksum) && COMMON_DEFAULT_EMAIL_MESSAGES.Any(e => e.Equals(messageChecksum)))
			{
				backupDefinition.Notifications.NotificationEMailMessage = NotificationPageResources.NotificationEMailDefaultText();
			}
		}
	}

	public static void EnforceLicenseLimits(BackupDefinitionTO backupDefinition)
	{
		CorrectToLicense(backupDefinition);
	}

	private static void CorrectToLicense(BackupDefinitionTO backupDefinition)
	{
		if (Program.GetLicenseRegistry().LicenseType.Order < Program.EnterpriseLicense.Order)
		{
			if (backupDefinition.TargetDirectoryCount > 1)
			{
				backupDefinition.TargetDirectoryCount = 1;
			}
			if (Program.GetLicenseRegistry().LicenseType.Order < Program.ProfessionalLicense.Order)
			{
				// clean up and notification options are only available since the professional license
				backupDefinition.CleanUpRules.Clear();
				backupDefinition.CleanUpRules.RemoveOldBackupsIfNoSpace = false;
				backupDefinition.Notifications.NotificationEMailTo = new string[] { };
				backupDefinition.Notifications.NotificationEMailCc = new string[] { };
				backupDefinition.Notifications.NotificationEMailSubject = null;
				backupDefinition.Notifications.NotificationEMailMessage = null;
				// mail is not available, so we need to fall back to something different than mail
				if (backupDefinition.Notifications.NotificationMode == NotificationMode.SendMail)
				{
					backupDefinition.Notifications.NotificationMode = NotificationMode.None;
				}


				// pre/post process backup command
				backupDefinition.BackupOptions.MoveDetectionMode = MoveDetectionMode.Off;
				backupDefinition.BackupOptions.IsPreBackupCommandEnabled = false;
				backupDefinition.BackupOptions.IsPostBackupCommandEnabled = false;
				// shadow copy is only supported since the professional license
				backupDefinition.BackupOptions.UseVolumneShadowCopies = false;
				// wait for target is only supported since the professional license
				backupDefinition.BackupOptions.WaitForTargetOnline = false;
				// partitioning is not supported below the professional license
				backupDefinition.BackupOptions.BigFileOptions.IsPartitionFiles = false;
			}
		}
	}

	/// <summary>
	/// Save a backup definition to file
	/// </summary>
	/// <param name="fileName">The filename to save backup definition to</param>
	public void SaveBackupDefinition(string fileName)
	{
		Logger.Info("Saving a BackupDefinition to file \"{0}\"", fileName);

		ArgumentChecker.CheckNotNull(fileName, "fileName");

		OnBackupDirtyChanged("Save", true);
		try
		{
			BackupDefinition.Write(fileName);

			// Take over the new one as the new validated
			BackupDefinitionTO fileBackupDefinition = BackupDefinitionTO.Read(fileName);
			m__commitedBackupDefinition = fileBackupDefinition;
		}
		finally
		{
			OnBackupDirtyChanged("Save", false);
		}
	}

	/// <summary>
	/// Close current backup definition
	/// </summary>
	public bool CloseBackupDefinition()
	{
		Logger.Info("Closing current BackupDefinition");

		m__CurrentlyLoading = true;
		try
		{
			// We never loaded a file
			m__commitedBackupDefinition = null;

			// reset working copy to avoid memory leaks
			m__ExistingBackupSets.Clear();
			m__BackupRunDefinition.Clear();
		}
		finally
		{
			m__CurrentlyLoading = false;
		}

		return true;
	}
	#endregion
}
