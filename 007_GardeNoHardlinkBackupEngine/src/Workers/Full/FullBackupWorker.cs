/*
 * Runs a full backup to one or more targets, each handled by a worker group in
 * mBackupTargetWorkerGroups whose index matches the target's index in
 * BackupRunDefinition.BackupTargets. Initialize gives every target a summary that shares the
 * overall start time. The step methods run next: the pre-backup command, then preparing backup
 * sets, which reloads and marks existing sets, names the new target directories, feeds the file
 * scanner and gives each target a range of variant indices. Then comes the notice to
 * TargetBackupSetChangedEvent subscribers, then summaries and notification. SaveState and
 * RestoreState carry the run definition, settings and backup set across an interrupted run.
 * Finalize writes per-target statistics, clears caches, runs the post-backup command and closes
 * the set loggers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.HardlinkBackup.Engine.Workers.Init;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileInfo;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.States;
using GardeNo.Transfer;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.Worker.Statistics;
using GardeNo.Worker.WorkItem;
using Microsoft.Win32;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full
{
	using Resources = GardeNo.HardlinkBackup.Engine.Properties.Resources;

	public partial class FullBackupWorker : AbstractFullWorker
	{
		public FullBackupWorker(FileSystem fileSystem) : base(fileSystem)
		{
		}

		/// <summary>
		/// Read-only access to the run definition; every step reads its options, targets and
		/// notification settings through this property.
		/// </summary>
		public BackupRunDefinitionTO BackupRunDefinition
		{
			get
			{
				return this.mBackupRunDefinition;
			}
		}

		/// <summary>
		/// Raised with a target index and that target's backup set: by OnBackupSetsPrepared once
		/// per target, and by DoBuildSummaries after each group's set is updated.
		/// </summary>
		public event Action<int, BackupSetTO> TargetBackupSetChangedEvent;

		/// <summary>
		/// After base initialization this logs the start line with the backup mode in lower case,
		/// the overall start time and the assembly version.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
			base.Logger.Info(Resources.FullBackup_Info_Start, new object[]
			{
				this.mBackupRunDefinition.BackupDefinition.BackupMode.ToString().ToLowerInvariant(),
				this.OverallBackupSummary.StartTime.ToString("yyyy-MM-dd HH:mm:ss"),
				AssemblyHelper.GetAssemblyVersionAsString(AssemblyHelper.GetAssembly())
			});
			// Each target gets its summary here with the overall start time, so the per-target
			// durations computed later in WriteBackupStatistics all measure from the same moment.
			// Targets with an offline watcher also get the file scan worker added to the watcher's
			// Workers collection.
			for (int i = 0; i < this.mBackupTargetWorkerGroups.Length; i++)
			{
				this.mBackupTargetWorkerGroups[i].BackupTarget.TargetBackupSetTO.CreateSummary();
				this.mBackupTargetWorkerGroups[i].BackupTarget.TargetBackupSetTO.BackupSummary.StartTime = this.OverallBackupSummary.StartTime;
				if (this.mBackupTargetWorkerGroups[i].HasTargetOfflineWatcher)
				{
					this.mBackupTargetWorkerGroups[i].TargetOfflineWatcher.Workers.Add(this.mFileScanWorker, null);
				}
			}
		}

		/// <summary>
		/// The three keys written here must match the keys RestoreState reads back.
		/// </summary>
		protected override void SaveState(WorkerSerialState serialState)
		{
			base.SaveState(serialState);
			serialState.AddValue("BackupRunDefinition", this.mBackupRunDefinition);
			serialState.AddValue("BackupSettings", this.BackupSettings);
			serialState.AddValue("BackupSet", base.Common.BackupSet);
		}

		/// <summary>
		/// The impersonator is set before Configure, so the file system already carries the
		/// scheduled user's identity when configuration runs. The saved backup set is applied after
		/// Configure, and base.RestoreState runs last.
		/// </summary>
		protected override void RestoreState(WorkerSerialState serialState)
		{
			BackupRunDefinitionTO backupRunDefinition = serialState.GetValue<BackupRunDefinitionTO>("BackupRunDefinition");
			BackupSettingsTO backupSettings = serialState.GetValue<BackupSettingsTO>("BackupSettings");
			// Impersonation is set up only when both a user name and an encrypted password were
			// stored; otherwise the file system keeps whatever impersonator it already has.
			if (backupRunDefinition.BackupDefinition.Scheduling.UserName != null && backupRunDefinition.BackupDefinition.Scheduling.PasswordEncrypted != null)
			{
				this.FileSystem.Impersonator = new Impersonator(backupRunDefinition.BackupDefinition.Scheduling.UserName, backupRunDefinition.BackupDefinition.Scheduling.Password);
			}
			this.Configure(base.LocalSessionsServiceLocator, backupRunDefinition, backupSettings, true);
			// The saved set's state is applied to the instance that Common holds after Configure;
			// the object itself is not replaced.
			base.Common.BackupSet.CopyFrom(serialState.GetValue<BackupSetTO>("BackupSet"), null);
			base.RestoreState(serialState);
		}

		/// <summary>
		/// The pre-backup command worker is looked up by the same name as
		/// TASKID_RUN_PRE_BACKUP_COMMAND and aborted first. The scan worker comes next, then the
		/// regular child workers.
		/// </summary>
		public override void Abort(string reason = null)
		{
			base.Workers["RunPreBackupCommand"].Abort(reason);
			this.mPrepareWorkItemWorker.Abort(reason);
			this.AbortRegularChilds(reason);
		}

		/// <summary>
		/// Returns the exit code of the command. When no impersonator is set, the null-conditional
		/// gives a null resource and the using block disposes nothing, so the command runs under
		/// the current identity. The two privileges stay enabled only while the command runs.
		/// </summary>
		private uint doRunCommandAsUser(string command)
		{
			uint result;
			using (this.FileSystem.Impersonator?.Impersonate())
			{
				using (new PrivilegeEnabler(new Privilege[]
				{
					Privilege.AssignPrimaryToken,
					Privilege.IncreaseQuota
				}))
				{
					result = ProcessUtilities.RunCommandAsUser(command, true);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns true both when the command is disabled and when it exits with code 0; every
		/// failure is thrown as a BackupException. Progress total is 1, consumed entirely by the
		/// single task.
		/// </summary>
		private bool RunPreBackupCommand(IDelegateWorker worker)
		{
			if (this.BackupRunDefinition.BackupDefinition.BackupOptions.IsPreBackupCommandEnabled)
			{
				worker.ProgressCalculator.TotalWork = 1L;
				IWorkTask workTask = worker.ProgressCalculator.RecordTask("RunPreBackupCommand", 1L, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
				string command = this.BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommand;
				uint exitCode;
				try
				{
					base.Logger.Info(Resources.BackupJob_PreBackupCommand_Run, new object[]
					{
						command
					});
					exitCode = this.doRunCommandAsUser(command);
					base.Logger.Info(Resources.BackupJob_PreBackupCommand_RunInfo, new object[]
					{
						exitCode
					});
					workTask.Finish();
				}
				catch (Exception innerException)
				{
					// The progress task is cancelled before the exception is wrapped, so progress
					// does not show the step as finished.
					workTask.Cancel();
					throw new BackupException(Resources.BackupJob_PreBackupCommand_RunException, command, null, this.BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommand, null, innerException);
				}
				// The exit code is checked outside the try block, so this BackupException is not
				// caught and wrapped again as a run failure.
				if (exitCode != 0U)
				{
					throw new BackupException(Resources.BackupJob_PreBackupCommand_RunException_ReturnCode, command, null, this.BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommand, exitCode);
				}
			}
			return true;
		}

		/// <summary>
		/// The progress weight is 10 plus 100 per target: 70 in the reload loop, 20 in the duration
		/// loop and 10 in the variant loop, plus 10 after the scanner is fed. With two targets the
		/// task totals 210.
		/// </summary>
		private bool DoPrepareBackupSets(IDelegateWorker worker)
		{
			base.Logger.Info(Resources.FullBackup_Info_PrepareBackupSets, new object[0]);
			IWorkTask workTask = worker.ProgressCalculator.RecordTask("PrepareBackupSets", 10 + 100 * this.mBackupTargetWorkerGroups.Length, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
			// Reloading sets and naming directories touch the target file systems, so they run
			// under the scheduled user's identity; the rest of the method does not.
			using (this.FileSystem.Impersonator?.Impersonate())
			{
				this.BackupRunDefinition.UpdateBackupTargets();
				foreach (BackupTargetTO backupTargetTO in this.BackupRunDefinition.BackupTargets)
				{
					// Only targets without non-cached existing sets are reloaded and marked:
					// newest sets as used, broken ones for deletion, and sets to keep by the
					// clean-up rules against the current clock, not the run start time. The 70
					// progress units are counted either way.
					if (!backupTargetTO.HasNonCachedExistingBackupSets)
					{
						backupTargetTO.ReloadExistingBackupSets(this.BackupRunDefinition.BackupDefinition.BackupMode, this.FileSystem, false, null, false);
						backupTargetTO.MarkNewestBackupSetsAsUsed(this.BackupSettings.MarkBackupSetCount, this.BackupRunDefinition.BackupDefinition.BackupMode);
						backupTargetTO.MarkBrokenBackupSetsForDeletion(this.BackupRunDefinition.BackupDefinition.BackupMode);
						CleanUpRulesMarker.MarkBackupSetsToKeep(DateTime.Now, this.BackupRunDefinition.BackupDefinition.CleanUpRules, backupTargetTO.ExistingBackupSets);
					}
					workTask.Worked(70L);
				}
				BackupSetDirectoryNameHelper backupSetDirectoryNameHelper;
				// The definition's own naming rule takes precedence; the settings' rule applies
				// only when the definition has none.
				if (this.BackupRunDefinition.BackupDefinition.BackupOptions.BackupSetNamingRule != null)
				{
					backupSetDirectoryNameHelper = new BackupSetDirectoryNameHelper(this.BackupRunDefinition.BackupDefinition.BackupOptions.BackupSetNamingRule);
				}
				else
				{
					backupSetDirectoryNameHelper = new BackupSetDirectoryNameHelper(this.BackupSettings.BackupSetNamingRule);
				}
				backupSetDirectoryNameHelper.CultureInfo = base.UserCulture;
				// New target directory names are computed from the run's StartTime with the user's
				// culture, passing each new set and the existing sets to the name helper.
				this.BackupRunDefinition.UpdateBackupTargetDirectories(new Func<BackupSetTO, BackupSetTO[], string>(backupSetDirectoryNameHelper.CalculateBackupDirectoryName), this.StartTime);
			}
			List<BackupSetTO> allMarkedBackupSets = new List<BackupSetTO>();
			// For each target, the marked sets are collected for the log line and the scanner.
			// They are also handed to every file backup processor of that target's main prepare
			// worker, to compute typical durations. Processors of other types are skipped.
			for (int i = 0; i < this.mBackupTargetWorkerGroups.Length; i++)
			{
				BackupSetTO[] markedBackupSets = this.mBackupTargetWorkerGroups[i].BackupTarget.MarkedBackupSets;
				allMarkedBackupSets.AddRange(markedBackupSets);
				foreach (WorkItemProcessor<BackupWorkItemContainer, BackupWorkItem> workItemProcessor in ((BackupWorkItemProcessorWorker)this.mPrepareWorkItemWorker.GetMainWorker(i)).WorkItemProcessors)
				{
					AbstractFileBackupWorkItemProcessor abstractFileBackupWorkItemProcessor = workItemProcessor as AbstractFileBackupWorkItemProcessor;
					if (abstractFileBackupWorkItemProcessor != null)
					{
						abstractFileBackupWorkItemProcessor.CalculateTypicalDurations(markedBackupSets);
					}
				}
				workTask.Worked(20L);
			}
			base.Logger.Info(Resources.BackupJob_Info_BackupTargets, new object[]
			{
				allMarkedBackupSets.ToString((BackupSetTO s) => string.Format("<{0}>", s.TargetDirectory), Resources.BackupJob_Info_BackupTargetsList_Item_Separator, Resources.BackupJob_Info_BackupTargetsList_Header)
			});
			// In DataStore mode the scanner gets no existing sets; otherwise it gets the marked
			// sets of all targets combined.
			this.mFileScanWorker.ExistingBackupSets = ((this.BackupRunDefinition.BackupDefinition.BackupMode == BackupMode.DataStore) ? null : allMarkedBackupSets.ToArray());
			foreach (SourceDirectoryTO sourceDirectoryTO in this.BackupRunDefinition.BackupDefinition.SourceDirectories)
			{
				this.mFileScanWorker.CreateBaseEntry(sourceDirectoryTO.Name, sourceDirectoryTO.Filter, sourceDirectoryTO.EffectivePath);
			}
			workTask.Worked(10L);
			// Targets get consecutive, non-overlapping variant index ranges starting at 1, each as
			// long as its marked set count. Example: three marked sets on target 0 give start 1
			// and length 3, and two on target 1 give start 4 and length 2. A third target would
			// start at 6.
			int variantStartIndex = 1;
			for (int j = 0; j < this.mBackupTargetWorkerGroups.Length; j++)
			{
				this.mBackupTargetWorkerGroups[j].BackupWorkItemContainer.BackupWorkItemCalculator.VariantStartIndex = variantStartIndex;
				this.mBackupTargetWorkerGroups[j].BackupWorkItemContainer.BackupWorkItemCalculator.VariantIndexLength = this.mBackupTargetWorkerGroups[j].BackupTarget.MarkedBackupSets.Length;
				base.Logger.Debug(Resources.FullBackup_DebugVariantsCalculator, new object[]
				{
					this.mBackupTargetWorkerGroups[j].BackupTarget.TargetBackupSetTO.TargetDirectory,
					this.mBackupTargetWorkerGroups[j].BackupWorkItemContainer.BackupWorkItemCalculator.VariantStartIndex,
					this.mBackupTargetWorkerGroups[j].BackupWorkItemContainer.BackupWorkItemCalculator.VariantIndexLength
				});
				variantStartIndex += this.mBackupTargetWorkerGroups[j].BackupWorkItemContainer.BackupWorkItemCalculator.VariantIndexLength;
				workTask.Worked(10L);
			}
			return true;
		}

		/// <summary>
		/// Announces each target's new backup set to subscribers once directories are named. It
		/// iterates the run definition's targets rather than the worker groups, and always returns
		/// true.
		/// </summary>
		private bool OnBackupSetsPrepared(IDelegateWorker worker)
		{
			if (this.TargetBackupSetChangedEvent != null)
			{
				for (int i = 0; i < this.BackupRunDefinition.BackupTargets.Count; i++)
				{
					this.TargetBackupSetChangedEvent(i, this.BackupRunDefinition.BackupTargets[i].TargetBackupSetTO);
				}
			}
			return true;
		}

		/// <summary>
		/// Mirrors RunPreBackupCommand but records no progress task. Finalize calls it and turns
		/// any exception into a warning.
		/// </summary>
		private bool RunPostBackupCommand()
		{
			if (this.BackupRunDefinition.BackupDefinition.BackupOptions.IsPostBackupCommandEnabled)
			{
				string command = this.BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommand;
				uint exitCode;
				try
				{
					base.Logger.Info(Resources.BackupJob_PostBackupCommand_Run, new object[]
					{
						command
					});
					exitCode = this.doRunCommandAsUser(command);
					base.Logger.Info(Resources.BackupJob_PostBackupCommand_RunInfo, new object[]
					{
						exitCode
					});
				}
				catch (Exception innerException)
				{
					throw new BackupException(Resources.BackupJob_PostBackupCommand_RunException, command, null, this.BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommand, null, innerException);
				}
				// As with the pre-backup command, a nonzero exit code is thrown outside the try so
				// it is not rewrapped.
				if (exitCode != 0U)
				{
					throw new BackupException(Resources.BackupJob_PostBackupCommand_RunException_ReturnCode, command, null, this.BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommand, exitCode);
				}
			}
			return true;
		}

		/// <summary>
		/// Progress total is 11 plus 2 per target: 1 for the overall summary, 10 for notification,
		/// and one per target in each of the two DoBuildSummaries passes. Three targets give 17.
		/// </summary>
		public bool BuildSummaryAndNotify(IDelegateWorker worker)
		{
			worker.ProgressCalculator.TotalWork = 11 + 2 * this.mBackupTargetWorkerGroups.Length;
			DateTime now = DateTime.Now;
			// A previous state of Failed means this run was restored after a failure;
			// DoNotification treats that as a failed run.
			bool isAbortedRestored = base.PreviousWorkerState == WorkerState.Failed;
			IWorkTask workTask = worker.ProgressCalculator.RecordTask("BuildOverallSummary", 1L, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
			// Statistics are cleared and then rebuilt from every child worker status, so building
			// the summary again does not count operations twice.
			this.OverallBackupSummary.OperationStatistics.Clear();
			this.OverallBackupSummary.EndTime = now;
			foreach (WorkerStatus workerStatus in base.QueryStatusInfo<WorkerStatus>().FindChildStatus(null, true))
			{
				this.OverallBackupSummary.OperationStatistics.Add(workerStatus.OperationStatistics, null);
			}
			this.OverallBackupSummary.UpdateFrom(base.ErrorProtocol, false, null);
			workTask.Finish();
			// Summaries are built before notification and again after it. The second pass then
			// picks up a warning that a failed notification adds to the error protocol.
			this.DoBuildSummaries(worker, now, false);
			workTask = worker.ProgressCalculator.RecordTask("SendNotification", 10L, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
			try
			{
				// Sets a reminder for the definition's file name at the current time, with a fixed
				// receiver and title and the not-correctly-finished message text. A failure here,
				// or in DoNotification, becomes only a warning, and the method still returns true.
				IRemindersSession service = this.LocalSessionsServiceLocator.GetService<IRemindersSession>();
				string fileName = this.mBackupRunDefinition.BackupDefinition.FileName;
				DateTime dateTime = DateTime.Now;
				service.SetReminder(fileName, dateTime, new MessageTO
				{
					CreationTime = DateTime.Now,
					Receivers = new string[]
					{
						"HardlinkBackup Operator"
					},
					Title = "Sicherungsauftrag fehlgeschlagen",
					Text = Resources.BackupRunNotCorrectlyFinished_EMail_Message
				});
				this.DoNotification(isAbortedRestored, this.OverallBackupSummary, worker);
				workTask.Finish();
			}
			catch (Exception ex)
			{
				workTask.Cancel();
				base.ErrorProtocol.AddGeneral(ErrorSeverity.Warning, ex);
			}
			this.DoBuildSummaries(worker, now, false);
			return true;
		}

		/// <summary>
		/// The overall summary is refreshed from the error protocol first. Then each group's backup
		/// set is updated from the end time, error protocol and common state, and subscribers are
		/// told about it. Both callers pass false for forceStatisticsUpdate.
		/// </summary>
		private void DoBuildSummaries(IDelegateWorker worker, DateTime endTime, bool forceStatisticsUpdate)
		{
			this.OverallBackupSummary.UpdateFrom(base.ErrorProtocol, true, null);
			IWorkTask workTask = worker.ProgressCalculator.RecordTask("BuildSummaries", this.mBackupTargetWorkerGroups.Length, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
			for (int i = 0; i < this.mBackupTargetWorkerGroups.Length; i++)
			{
				BackupTargetWorkerGroup backupTargetWorkerGroup = this.mBackupTargetWorkerGroups[i];
				// The progress task is tagged with the target directory being processed, so
				// progress shows which target is summarized.
				workTask["BackupTarget"] = backupTargetWorkerGroup.BackupTarget.TargetDirectory;
				base.Logger.Debug(FullBackupWorker_Resources.DoBuildSummariesCreatingFor, new object[]
				{
					backupTargetWorkerGroup.BackupTarget.TargetDirectory
				});
				backupTargetWorkerGroup.UpdateBackupSet(endTime, base.ErrorProtocol, base.Common, forceStatisticsUpdate);
				Action<int, BackupSetTO> targetBackupSetChangedEvent = this.TargetBackupSetChangedEvent;
				if (targetBackupSetChangedEvent != null)
				{
					targetBackupSetChangedEvent(i, backupTargetWorkerGroup.BackupSet);
				}
				workTask.Worked(1L);
			}
			workTask.Finish();
		}

		/// <summary>
		/// Decides whether to notify from the configured cause, then how from the configured mode.
		/// Always notifies every time. OnlyIfErrorsOccured notifies on a run restored after failure
		/// or an error count above zero. OnlyIfFailed notifies only on a restored failed run. Any
		/// other cause leaves notify false.
		/// </summary>
		private void DoNotification(bool isAbortedRestored, BackupSummaryTO overallBackupSummary, IDelegateWorker worker)
		{
			BackupSetTO[] backupSetTOs = (from bt in this.BackupRunDefinition.BackupTargets
			select bt.TargetBackupSetTO).ToArray<BackupSetTO>();
			bool notify = false;
			switch (this.BackupRunDefinition.BackupDefinition.Notifications.NotificationCause)
			{
			case NotificationCause.Always:
				notify = true;
				break;
			case NotificationCause.OnlyIfErrorsOccured:
				notify = (isAbortedRestored || overallBackupSummary.ErrorCount > 0);
				break;
			case NotificationCause.OnlyIfFailed:
				notify = isAbortedRestored;
				break;
			}
			if (!notify)
			{
				return;
			}
			switch (this.BackupRunDefinition.BackupDefinition.Notifications.NotificationMode)
			{
			case NotificationMode.None:
				break;
			case NotificationMode.ShowSummary:
				worker.Logger.Info(Resources.BackupJob_Info_Registry, new object[0]);
				try
				{
					string[] backupTargetLocations = (from bt in backupSetTOs
					select bt.TargetDirectory).ToArray<string>();
					string userSid;
					using (this.FileSystem.Impersonator?.Impersonate())
					{
						// The SID is read while impersonating, so the Run entry lands under the
						// scheduled user's hive in HKEY_USERS rather than the service account's.
						// The registry write itself happens after impersonation ends.
						userSid = WindowsIdentity.GetCurrent().User.Value;
					}
					// OpenSubKey returns null when the key does not exist; the resulting exception
					// is caught below and rethrown as a notification BackupException.
					RegistryKey registryKey = Registry.Users.OpenSubKey(userSid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
					// The target directories, each in quotes, are joined with the list separator and
					// passed as the start arguments. The value name is the application's file name, so a later
					// run overwrites the earlier entry instead of adding a second one.
					registryKey.SetValue(base.BackupSettings.BackupApplicationLocation.GetFileName(false), string.Format(Resources.BackupJob_Info_Registry_Start, base.BackupSettings.BackupApplicationLocation, backupTargetLocations.ToString(Resources.BackupJob_Info_BackupTargetsList_Item_Separator, "\"{0}\"", null)));
					registryKey.Close();
				}
				catch (Exception innerException)
				{
					throw new BackupException(Resources.BackupException_Notification, ServiceErrorMessageResources.BackupException_Notification_Location, base.BackupSettings.BackupUserName, base.BackupSettings.BackupUserName, null, innerException);
				}
				break;
			case NotificationMode.SendMail:
			{
				worker.Logger.Info(Resources.BackupJob_Info_EMail, new object[]
				{
					this.BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailTo.ToString(Resources.BackupJob_Info_EMail_Receiver_Separator_Sent, Resources.BackupJob_Info_EMail_Receiver_Separator_Generic, null)
				});
				INotificationSession service = this.LocalSessionsServiceLocator.GetService<INotificationSession>();
				// Without an e-mail configuration for the backup user no message helper is built,
				// and the run fails with a notification-not-possible exception instead of sending.
				BackupMessageHelper backupMessageHelper = service.GetEMailConfiguration(base.BackupSettings.BackupUserName, true) == null ? null : new BackupMessageHelper(this.BackupRunDefinition.BackupDefinition, backupSetTOs, overallBackupSummary)
				{
					BackupUser = base.BackupSettings.BackupUserName,
					Culture = base.UserCulture
				};
				if (backupMessageHelper == null)
				{
					throw new BackupException(Resources.BackupNotificationHelper_NotificationNotPossible, ServiceErrorMessageResources.BackupException_Notification_Location, base.BackupSettings.BackupUserName, this.BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailToAsString, null);
				}
				// Subject and body are produced from the definition's templates by the helper,
				// with the user's culture, and sent as HTML.
				MessageTO messageTO = new MessageTO
				{
					Sender = base.BackupSettings.BackupUserName,
					Title = backupMessageHelper.GenerateMessage(this.BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailSubject),
					Text = backupMessageHelper.GenerateMessage(this.BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailMessage),
					TextFormat = MessageTO.MessageTextFormat.Html
				};
				// The To list is added under the e-mail protocol and the Cc list under the CC
				// protocol.
				messageTO.AddReceivers(MessageTO.PROTOCOL_EMAIL, this.BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailTo);
				messageTO.AddReceivers(MessageTO.PROTOCOL_EMAILCC, this.BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailCc);
				service.SendMessage(messageTO);
				break;
			}
			default:
				return;
			}
		}

		/// <summary>
		/// Order matters here: statistics are written into each set's logger before the loggers are
		/// flushed and closed. The post-backup command runs after the statistics, so its failure
		/// reaches the overall summary but not the per-target log lines. Standby is allowed again
		/// at the very end.
		/// </summary>
		protected override void Finalize(bool failed)
		{
			base.Logger.Info(Resources.FullBackup_Info_Finish, new object[0]);
			base.Finalize(failed);
			if (this.mFreeMemoryWatcher != null)
			{
				this.mFreeMemoryWatcher.StopWatching();
			}
			for (int i = 0; i < this.mBackupTargetWorkerGroups.Length; i++)
			{
				this.WriteBackupStatistics(i);
			}
			for (int j = 0; j < this.mBackupTargetWorkerGroups.Length; j++)
			{
				// The cache is cleared only when the target is reachable, meaning no offline
				// watcher or a watcher that reports online; any exception from clearing is
				// ignored.
				if (!this.mBackupTargetWorkerGroups[j].HasTargetOfflineWatcher || this.mBackupTargetWorkerGroups[j].TargetOfflineWatcher.IsOnline)
				{
					try
					{
						this.mBackupTargetWorkerGroups[j].BackupSet.ClearCache(this.FileSystem);
					}
					catch
					{
					}
				}
				if (this.mBackupTargetWorkerGroups[j].HasTargetOfflineWatcher)
				{
					this.mBackupTargetWorkerGroups[j].TargetOfflineWatcher.StopWatching();
				}
				this.mBackupTargetWorkerGroups[j].BackupSet.FlushLogger();
			}
			// A failing post-backup command does not fail the run. It is logged, added as a
			// warning, and the overall summary is refreshed so its warning count includes it.
			if (this.BackupRunDefinition.BackupDefinition.BackupOptions.IsPostBackupCommandEnabled)
			{
				try
				{
					this.RunPostBackupCommand();
				}
				catch (Exception ex)
				{
					base.Logger.Exception(ex, FullBackupWorker_Resources.FinalizePostBackupCommandIssuedAnError, new object[0]);
					base.ErrorProtocol.AddWarning(ex);
					this.OverallBackupSummary.UpdateFrom(base.ErrorProtocol, true, null);
				}
			}
			// Set loggers are closed in a separate pass after they were flushed and the
			// post-backup command has run.
			for (int k = 0; k < this.mBackupTargetWorkerGroups.Length; k++)
			{
				this.mBackupTargetWorkerGroups[k].BackupSet.CloseLogger();
			}
			base.SessionLogManager.Dispose();
			SystemUtilities.SetAllowStandbyInCurrentThread(true);
		}

		/// <summary>
		/// Writes a closing report into the target's own backup set log: times, per-operation
		/// counts and sizes, error and warning counts, and a final status line.
		/// </summary>
		private void WriteBackupStatistics(int targetIndex)
		{
			OperationStatisticsTO operationStatistics = this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.OperationStatistics;
			ILogger logger = this.mBackupTargetWorkerGroups[targetIndex].BackupSet.Logger;
			if (logger == null)
			{
				// the run ended before the target set (and its log) was created
				return;
			}
			DateTime endTime = this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.EndTime;
			TimeSpan duration = endTime.Subtract(this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.StartTime);
			// The invariant culture is set on the current thread, so the dates and numbers in
			// these log lines do not depend on the user's locale.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
			// A target without an offline watcher counts as never offline.
			TimeSpan offlineTime = this.mBackupTargetWorkerGroups[targetIndex].HasTargetOfflineWatcher ? this.mBackupTargetWorkerGroups[targetIndex].TargetOfflineWatcher.OfflineTime : TimeSpan.Zero;
			logger.Info(Resources.BackupJob_Info_Finished, new object[0]);
			// A run that starts and ends on the same date uses the from-to message. One that
			// crosses midnight, for example 23:50 to 00:10, uses the start-from message.
			string message = (this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.StartTime.Date == this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.EndTime.Date) ? Resources.BackupJob_Info_FinishedFromTo : Resources.BackupJob_Info_StartFrom;
			DateTime startTime = this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.StartTime;
			endTime = this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.EndTime;
			// Offline time is mentioned only when it exceeds MINIMUM_TARGET_OFFLINE_TIMEOUT;
			// otherwise an empty string fills that argument.
			logger.Info(message, new object[]
			{
				startTime,
				endTime,
				duration.ToNiceString(true, null),
				(offlineTime.CompareTo(BackupOptionsTO.MINIMUM_TARGET_OFFLINE_TIMEOUT) <= 0) ? string.Empty : string.Format(Resources.BackupJob_Info_TargetOfflineTime, offlineTime.ToNiceString(true, null))
			});
			// The count variable is reused for each category, and a category is logged only when
			// its count is above zero. Counts above 1 pick the plural word; a count of 1 picks the
			// singular.
			ulong copiedFileCount = operationStatistics.GetCopiedFileCount();
			if (copiedFileCount > 0UL)
			{
				string arg = (copiedFileCount > 1UL) ? Resources.BackupJob_Info_Multiple : Resources.BackupJob_Info_Single;
				logger.Info(Resources.BackupJob_Info_Copied, new object[]
				{
					copiedFileCount,
					operationStatistics.GetCopiedFileSize().ConvertByteToByteUnitString(true, null),
					arg
				});
			}
			copiedFileCount = operationStatistics.GetShreddedFileCount();
			if (copiedFileCount > 0UL)
			{
				string arg2 = (copiedFileCount > 1UL) ? Resources.BackupJob_Info_Multiple : Resources.BackupJob_Info_Single;
				// Besides the shredded file count and size, this line reports the total of all
				// shred operations and separate counts for copy by hash, by content and by
				// attribute.
				logger.Info(Resources.BackupJob_Info_Shredded, new object[]
				{
					copiedFileCount,
					operationStatistics.GetCount(BackupOperationExtension.ALL_SHREDS_OPERATIONS),
					operationStatistics.GetCount("CopyByHash"),
					operationStatistics.GetCount("CopyByContent"),
					operationStatistics.GetCount("CopyByAttribute"),
					operationStatistics.GetShreddedFileSize().ConvertByteToByteUnitString(true, null),
					arg2
				});
			}
			copiedFileCount = operationStatistics.GetLinkedFileCount();
			if (copiedFileCount > 0UL)
			{
				string arg3 = (copiedFileCount > 1UL) ? Resources.BackupJob_Info_Multiple : Resources.BackupJob_Info_Single;
				logger.Info(Resources.BackupJob_Info_Linked, new object[]
				{
					copiedFileCount,
					operationStatistics.GetLinkedFileSize().ConvertByteToByteUnitString(true, null),
					arg3
				});
			}
			copiedFileCount = operationStatistics.GetMovedFileCount();
			if (copiedFileCount > 0UL)
			{
				string arg4 = (copiedFileCount > 1UL) ? Resources.BackupJob_Info_Multiple : Resources.BackupJob_Info_Single;
				logger.Info(Resources.BackupJob_Info_Moved, new object[]
				{
					copiedFileCount,
					operationStatistics.GetMovedFileSize().ConvertByteToByteUnitString(true, null),
					arg4
				});
			}
			copiedFileCount = operationStatistics.GetDeletedFileCount();
			if (copiedFileCount > 0UL)
			{
				string arg5 = (copiedFileCount > 1UL) ? Resources.BackupJob_Info_Multiple : Resources.BackupJob_Info_Single;
				logger.Info(Resources.BackupJob_Info_Deleted, new object[]
				{
					copiedFileCount,
					operationStatistics.GetDeletedFileSize().ConvertByteToByteUnitString(true, null),
					arg5
				});
			}
			// The processed line is always written, even for zero files; a count of 0 picks the
			// singular word here.
			copiedFileCount = operationStatistics.GetProcessedFileCount();
			string arg6 = (copiedFileCount > 1UL) ? Resources.BackupJob_Info_Multiple : Resources.BackupJob_Info_Single;
			logger.Info(Resources.BackupJob_Info_Processed, new object[]
			{
				copiedFileCount,
				operationStatistics.GetProcessedFileSize().ConvertByteToByteUnitString(true, null),
				operationStatistics.GetProcessedDirectoryCount(),
				arg6
			});
			logger.Info(Resources.BackupJob_Info_Errors, new object[]
			{
				this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.ErrorCount,
				this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.WarningCount
			});
			// Exactly one final status line is written. A failed backup processor takes
			// precedence, then errors, then warnings, and only a run with none of these is
			// reported as successful.
			if (this.mBackupTargetWorkerGroups[targetIndex].BackupProcessorWorker.WorkerState.IsFailed())
			{
				logger.Info(Resources.BackupJob_Info_Failed, new object[]
				{
					this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.ErrorCount
				});
				return;
			}
			if (this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.ErrorCount > 0)
			{
				logger.Info(Resources.BackupJob_Info_FinishedWithErrors, new object[]
				{
					this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.ErrorCount
				});
				return;
			}
			if (this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.WarningCount > 0)
			{
				logger.Info(Resources.BackupJob_Info_FinishedWithWarnings, new object[]
				{
					this.BackupRunDefinition.BackupTargets[targetIndex].TargetBackupSetTO.BackupSummary.WarningCount
				});
				return;
			}
			logger.Info(Resources.BackupJob_Info_FinishedSuccessfully, new object[0]);
		}

		/// <summary>
		/// Task ids used for progress records; the pre-backup id also names the child worker that
		/// Abort looks up.
		/// </summary>
		public const string TASKID_RUN_PRE_BACKUP_COMMAND = "RunPreBackupCommand";

		public const string TASKID_RUN_POST_BACKUP_COMMAND = "RunPostBackupCommand";

		public const string TASKID_PREPARE_BACKUP_SETS = "PrepareBackupSets";

		public const string TASKID_SEND_NOTIFICATION = "SendNotification";

		public const string TASKID_BUILD_OVERALL_SUMMARY = "BuildOverallSummary";

		public const string TASKID_BUILD_SUMMARIES = "BuildSummaries";

		public const string DELETE_WORKER = "DeleteWorker";

		/// <summary>
		/// One group per target, indexed in step with BackupRunDefinition.BackupTargets.
		/// </summary>
		private BackupTargetWorkerGroup[] mBackupTargetWorkerGroups;

		private FileScanWorker mFileScanWorker;

		/// <summary>
		/// Provides, through GetMainWorker(i), the backup work item processor worker for target i.
		/// </summary>
		private ScanBackupWorker mPrepareWorkItemWorker;

		private ShadowCopyWorker mShadowCopyWorker;

		/// <summary>
		/// May be null; Finalize stops it only when present.
		/// </summary>
		private FreeMemoryWatcher mFreeMemoryWatcher;

		private BackupRunDefinitionTO mBackupRunDefinition;
	}
}
