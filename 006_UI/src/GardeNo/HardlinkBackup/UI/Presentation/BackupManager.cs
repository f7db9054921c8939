/*
 * Coordinates a single backup profile at a time through a state machine held in CurrentBackupState
 * (None, Modifying, Executing, Finshed). Profiles are created or loaded into one shared
 * ModifyBackupTO, which is registered as a service so the editing pages work on the same object.
 * Backups and restores are started as session clients against the backup service, and those
 * clients post their events back to the UI dispatcher. When a run finishes, the summary is shown
 * and an optional exit handler is created. Every switch to another profile first goes through
 * ExitCurrentBackup. Command-line queues run on a worker thread that calls BackupInternal on the
 * UI thread, then blocks on _dialogTrigger until a finish handler fires it.
 */
namespace GardeNo.HardlinkBackup.UI.Presentation
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using GardeNo.HardlinkBackup.Engine.IO;
	using GardeNo.HardlinkBackup.Engine.Options;
	using GardeNo.HardlinkBackup.Engine.Service;
	using GardeNo.HardlinkBackup.Engine.Service.Client;
	using GardeNo.HardlinkBackup.Engine.TO;
	using GardeNo.HardlinkBackup.UI.DialogCore;
	using GardeNo.HardlinkBackup.UI.TO;
	using GardeNo.Logging;
	using GardeNo.Net;
	using GardeNo.Utilities;
	using GardeNo.Utilities.Extensions;
	using GardeNo.Threading;
	using GardeNo.Transfer;
	using GardeNo.UI.Base;
	using GardeNo.UI.Dialogs;
	using GardeNo.UI.Dialogs.MessageBox;
	using GardeNo.UI.Dialogs.Services;
	using GardeNo.UI.Utilities;
	using Microsoft.Win32;
	using GardeNo.Worker;
	using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

	public sealed partial class BackupManager : AbstractFeature, IBackupManager
	{
		/// <summary>
		/// Page navigation for the profile pages; the constructor also makes it the service
		/// locator.
		/// </summary>
		private readonly IPageController _pageController;

		/// <summary>
		/// Session client of the running backup or restore. It is set when a task starts or
		/// attaches, and is cleared by the finish handlers or by ExitCurrentBackup.
		/// AbortCurrentTask dereferences it whenever the state is Executing.
		/// </summary>
		private IWorkerSessionClient _workerSession;

		/// <summary>
		/// Raised with the profile path after a successful open, and again by EditAgain.
		/// </summary>
		public event System.Action<string> FileNameChanged;

		public event System.Action<string, string> NiceFileNameChanged;

		/// <summary>
		/// Raised with FileName once a backup or restore session has been started and connected to
		/// the progress view.
		/// </summary>
		public event System.Action<string> BackupStarted;

		/// <summary>
		/// Raised with the profile file name after the summary has been requested for a finished
		/// backup or restore.
		/// </summary>
		public event System.Action<string> BackupFinished;

		/// <summary>
		/// Raised by ExitCurrentBackup with the name of the profile that was just closed.
		/// </summary>
		public event System.Action<string> BackupModified;

		/// <summary>
		/// The one editable profile. FileName and NiceFileName read from it, and it stays the same
		/// instance for the whole lifetime of the manager.
		/// </summary>
		private readonly ModifyBackupTO _modifyBackup = new ModifyBackupTO();

		/// <summary>
		/// Drives which page ExecuteAction shows and which operations are allowed, for example
		/// ExecuteCurrentBackup only from Modifying and EditAgain only from Finshed.
		/// </summary>
		private BackupState _currentBackupState = BackupState.None;

		/// <summary>
		/// Hand-off between the UI thread and the command-line thread. RunCommandLine resets it
		/// before each file and waits on it, and the finish handlers fire it with true when the
		/// worker state is WorkAbortedByUser.
		/// </summary>
		private readonly Trigger<bool> _dialogTrigger = new Trigger<bool>();

		/// <summary>
		/// Exit handler created by the most recent finish handler, or null when that run used
		/// WaitForUser. RunCommandLine reuses it in scheduled runs.
		/// </summary>
		private ExitHandler _exitHandler = null;

		/// <summary>
		/// Re-entrancy guard: while an exit is in progress, nested calls to ExitCurrentBackup
		/// return true immediately.
		/// </summary>
		private bool _isExitingCurrentBackup = false;

		/// <summary>
		/// Registers this instance as IBackupManager and the shared profile as ModifyBackupTO, so
		/// services resolved from the page controller point back here. Leaving any profile page or
		/// the summary page refreshes the window title.
		/// </summary>
		public BackupManager(IPageController pageController)
		{
			ArgumentChecker.CheckNotNull<IPageController>(pageController, "pageController");
			this._pageController = pageController;
			base.ServiceLocator = pageController;
			this.IsScriptMode = false;
			base.ServiceLocator.RegisterService<IBackupManager>(this);
			base.ServiceLocator.RegisterService<ModifyBackupTO>(this._modifyBackup);
			pageController.OnPageSwitch += delegate(IPage from, object[] args, IPage to)
			{
				bool flag = from != null;
				if (flag)
				{
					// The same pages as _pagesToLookAt, plus SummaryPage.
					bool flag2 = from.PageName.Equals(BackupOverviewPage.NAME) || from.PageName.Equals(BackupOptionsPage.NAME) || from.PageName.Equals(SchedulingPage.NAME) || from.PageName.Equals(NotificationPage.NAME) || from.PageName.Equals(CleanUpPage.NAME) || from.PageName.Equals(SummaryPage.NAME);
					if (flag2)
					{
						this.UpdateTitle();
					}
				}
			};
		}

		/// <summary>
		/// Pages that ValidatePages checks, in this order, after the current page.
		/// </summary>
		private static readonly string[] _pagesToLookAt = new string[]
		{
			BackupOverviewPage.NAME,
			BackupOptionsPage.NAME,
			SchedulingPage.NAME,
			NotificationPage.NAME,
			CleanUpPage.NAME
		};

		/// <summary>
		/// Resolved from IMainWindowManagement on each call, so it reflects the current window
		/// rather than a cached value.
		/// </summary>
		private System.Windows.Window GetMainWindow()
		{
			System.Windows.Window mainWindow = this.ServiceLocator.GetService<IMainWindowManagement>().MainWindow;

			return mainWindow;

		}

		private bool IsUIDisplayed()
		{
			bool uIDisplayed = this.ServiceLocator.GetService<IMainWindowManagement>().IsUIDisplayed;

			return uIDisplayed;

		}

		/// <summary>
		/// When false, error and save prompts are suppressed. In ExitCurrentBackup this means
		/// modified changes are saved without asking.
		/// </summary>
		private bool IsUserInteractionAllowed()
		{
			bool userInteractionAllowed = this.ServiceLocator.GetService<IMainWindowManagement>().IsUserInteractionAllowed;

			return userInteractionAllowed;

		}

		public BackupState CurrentBackupState
		{
			get
			{
				BackupState result = this._currentBackupState;

				return result;

			}

			private set
			{
				// PropertyChanged fires only on a real change, so setting the same state twice
				// raises nothing.
				bool flag = this._currentBackupState == value;
				if (!flag)
				{
					this._currentBackupState = value;
					base.FirePropertyChanged("CurrentBackupState");
				}
			}

		}

		public string FileName
		{
			get
			{
				string result = this._modifyBackup.FileName;

				return result;

			}

		}

		public string NiceFileName
		{
			get
			{
				string result = this._modifyBackup.NiceFileName;

				return result;

			}

		}

		public bool IsScriptMode { get; private set; }

		/// <summary>
		/// The title is built from the profile's nice name and the page that is currently shown.
		/// </summary>
		private void UpdateTitle()
		{
			((ITitleService)base.ServiceLocator.GetService<ITitleService>()).UpdateTitle(this._modifyBackup.NiceFileName, this._pageController.CurrentPageName);
		}

		/// <summary>
		/// Returns false and keeps the current profile if the user cancels leaving it. Otherwise it
		/// creates an empty profile, enters Modifying and shows the overview page.
		/// </summary>
		public bool CreateNew()
		{
			bool flag = !ExitCurrentBackup(false);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				Logger.Info("Create new profile.", new object[0]);
				this._modifyBackup.CreateNew(null);
				this.CurrentBackupState = BackupState.Modifying;
				this._pageController.ShowPage(BackupOverviewPage.NAME, new object[0]);
				this.UpdateTitle();
				result = true;
			}
			return result;

		}

		/// <summary>
		/// The current profile is exited before the file dialog opens, so cancelling the dialog
		/// still leaves no profile loaded and returns false.
		/// </summary>
		public bool BrowseForOpen()
		{
			bool flag = !ExitCurrentBackup(false);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				OpenFileDialog openFileDialog = new OpenFileDialog();
				openFileDialog.DefaultExt = ".bdfx";
				openFileDialog.Filter = UIStrings.Strings.PROFILE_FILE_FILTER;
				// ShowDialog returns a nullable bool; a null result is treated the same as Cancel.
				bool flag2 = openFileDialog.ShowDialog(this.GetMainWindow()).GetValueOrDefault();
				if (flag2)
				{
					result = this.Open(openFileDialog.FileName);
				}
				else
				{
					result = false;
				}
			}
			return result;

		}

		public bool Open(string fileName)
		{
			bool result = this.OpenInternal(fileName, true);
			return result;

		}

		/// <summary>
		/// showOverview is false when attaching to a running session, so that the progress page the
		/// attach connects to is not replaced by the overview.
		/// </summary>
		private bool OpenInternal(string fileName, bool showOverview)
		{
			ArgumentChecker.CheckNotNull<string>(fileName, "fileName");
			bool flag = !ExitCurrentBackup(false);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				Logger.Info("Open '{0}'.", new object[] { fileName });
				bool flag2 = this._modifyBackup.Load(fileName);
				if (flag2)
				{
					((IScheduleManager)this.ServiceLocator.GetService<IScheduleManager>()).LoadFromScheduler();
					this.CurrentBackupState = BackupState.Modifying;
					bool flag3 = showOverview;
					if (flag3)
					{
						this._pageController.ShowPage(BackupOverviewPage.NAME, new object[0]);
					}
					this.UpdateTitle();
					bool flag4 = this.FileNameChanged != null;
					if (flag4)
					{
						// Raised with the path as passed in, not as normalised by Load.
						this.FileNameChanged(fileName);
					}
					result = true;
				}
				else
				{
					// A failed load clears script mode. In RunCommandLine, BackupInternal then
					// returns false and the next loop check sees IsScriptMode false, so the
					// remaining queued files are skipped.
					IsScriptMode = false;
					bool flag5 = IsUserInteractionAllowed();
					if (flag5)
					{
						Logger.Error("Can not load profile '{0}'.", new object[] { fileName });
						MessageBoxHelper.ShowErrorMessage(string.Format(UIStrings.Strings.MESSAGE_CAN_NOT_LOAD_PROFILE, fileName));
					}
					result = false;
				}
			}
			return result;

		}

		/// <summary>
		/// Re-shows the page that matches the current state. None does nothing, and any value
		/// outside the four states throws.
		/// </summary>
		public void ExecuteAction()
		{
			switch (this.CurrentBackupState)
			{
				case BackupState.None:
					break;
				case BackupState.Modifying:
					this._pageController.ShowPage(BackupOverviewPage.NAME, new object[0]);
					break;
				case BackupState.Executing:
					this._pageController.ShowPage(BackupProgressPage.NAME, new object[0]);
					break;
				case BackupState.Finshed:
					this._pageController.ShowPage(SummaryPage.NAME, new object[0]);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public bool Backup(string fileName)
		{
			// Runs a single profile with no custom backup name and its own finish action.
			bool result = this.BackupInternal(fileName, null, false);
			return result;

		}

		/// <summary>
		/// Opening the profile first exits any current one. PrepareExecute runs before the custom
		/// name is written to TargetBackupSet; ExecuteCurrentBackup calls PrepareExecute again
		/// later. For a queue of 3 files, RunCommandLine passes minimizeToTray as true, true,
		/// false, so only the last file keeps its configured finish action. The first two are
		/// forced to WaitForUser, and their finish handlers create no exit handler.
		/// </summary>
		private bool BackupInternal(string fileName, string customBackupName, bool minimizeToTray)
		{
			ArgumentChecker.CheckNotNull<string>(fileName, "fileName");
			bool flag = this.Open(fileName);
			bool result;
			if (flag)
			{
				bool flag2 = customBackupName != null;
				if (flag2)
				{
					this._modifyBackup.PrepareExecute();
					this._modifyBackup.TargetBackupSet.BackupName = customBackupName;
				}
				bool flag3 = minimizeToTray;
				if (flag3)
				{
					this._modifyBackup.BackupDefinition.BackupOptions.FinishAction = BackupFinishAction.WaitForUser;
				}
				result = this.ExecuteCurrentBackup();
			}
			else
			{
				result = false;
			}
			return result;

		}

		/// <summary>
		/// A null sessionId starts a new service session; a non-null one attaches to an existing
		/// session with that id. All client events are posted to the UI dispatcher with
		/// BeginInvoke, so the handlers below run on the UI thread.
		/// </summary>
		private BackupSessionClient CreateBackupSessionClient(string sessionId)
		{
			BackupSessionClient backupSessionClient;
			bool flag = sessionId == null;
			if (flag)
			{
				backupSessionClient = new BackupSessionClient(new ServiceFactoryDelegate<ISessionService>(ClientServiceAccessor.CreateSessionService));
			}
			else
			{
				backupSessionClient = new BackupSessionClient(new ServiceFactoryDelegate<ISessionService>(ClientServiceAccessor.CreateSessionService), sessionId);
			}
			backupSessionClient.DispatchAction = new DispatchDelegate(new DispatcherAction(Application.Current.Dispatcher).BeginInvoke);
			backupSessionClient.BackupRunDefinitionChanged += delegate(IBackupSession x)
			{
				BackupRunDefinitionTO backupRunDefinition = x.BackupRunDefinition;
				// Copies target backup sets index by index, up to the shorter of the two lists.
				// For example, 3 run targets and 2 profile targets copy only indices 0 and 1.
				for (int i = 0; i < Math.Min(backupRunDefinition.BackupTargets.Count, this._modifyBackup.BackupDefinition.BackupTargets.Count); i++)
				{
					((AbstractDeepTO)this._modifyBackup.BackupDefinition.BackupTargets[i].TargetBackupSetTO).CopyFrom(backupRunDefinition.BackupTargets[i].TargetBackupSetTO, null);
				}
			};
			backupSessionClient.WorkerStateChanged += new System.Action<IWorkerSession, WorkerState>(this.OnBackupWorkerSessionStateChanged);
			backupSessionClient.SessionDisconnected += new System.Action<ISession, Exception>(this.OnSessionDisconnected);
			// After a lost connection, the client uses the service checker to decide whether it
			// can reconnect.
			backupSessionClient.ReconnectAction = new System.Func<bool>(HardlinkBackupServiceChecker.Check);
			BackupSessionClient result = backupSessionClient;
			return result;

		}

		/// <summary>
		/// Mirrors CreateBackupSessionClient, but restore finish handling is attached inline and
		/// there is no run-definition sync.
		/// </summary>
		private RestoreSessionClient CreateRestoreSessionClient(string sessionId)
		{
			RestoreSessionClient restoreSessionClient;
			bool flag = sessionId == null;
			if (flag)
			{
				restoreSessionClient = new RestoreSessionClient(new ServiceFactoryDelegate<ISessionService>(ClientServiceAccessor.CreateSessionService));
			}
			else
			{
				restoreSessionClient = new RestoreSessionClient(new ServiceFactoryDelegate<ISessionService>(ClientServiceAccessor.CreateSessionService), sessionId);
			}
			restoreSessionClient.DispatchAction = new DispatchDelegate(new DispatcherAction(Application.Current.Dispatcher).BeginInvoke);
			restoreSessionClient.WorkerStateChanged += delegate(IWorkerSession x, WorkerState workerState)
			{
				WorkerState workerState2 = workerState;
				// Only the three terminal states end a restore; intermediate states are ignored.
				if (workerState2 == WorkerState.WorkFinished || workerState2 == WorkerState.WorkFinishedWithErrors || workerState2 == WorkerState.WorkAbortedByUser)
				{
					this.OnRestoreWorkerSessionTaskFinished((RestoreSessionClient)((object)x));
				}
			};
			restoreSessionClient.SessionDisconnected += new System.Action<ISession, Exception>(this.OnSessionDisconnected);
			restoreSessionClient.ReconnectAction = new System.Func<bool>(HardlinkBackupServiceChecker.Check);
			RestoreSessionClient result = restoreSessionClient;
			return result;

		}

		/// <summary>
		/// Allowed only from Modifying. In script mode, page validation is skipped entirely. The
		/// order matters: unsaved edits are saved and the run is prepared before the state becomes
		/// Executing and the session is created.
		/// </summary>
		public bool ExecuteCurrentBackup()
		{
			bool flag = this.CurrentBackupState != BackupState.Modifying;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				// The second operand is evaluated only outside script mode, so ValidatePages
				// always receives true here.
				bool flag2 = !this.IsScriptMode && !this.ValidatePages(!this.IsScriptMode);
				if (flag2)
				{
					result = false;
				}
				else
				{
					this._modifyBackup.SaveIfChanged();
					Logger.Info("Start backup '{0}':\r\n{1}", new object[] { this.FileName, this._modifyBackup.BackupDefinition.ToShortString() });
					this._modifyBackup.PrepareExecute();
					this.CurrentBackupState = BackupState.Executing;
					BackupSessionClient backupSessionClient = this.CreateBackupSessionClient(null);
					this._workerSession = backupSessionClient;
					BackupSettingsTO backupOptions;
					// A scheduled run whose profile carries its own settings uses those settings,
					// with user name and application location overwritten from the global options.
					// Every other run uses the global options.
					bool flag3 = HardlinkBackup.IsSchedule && this._modifyBackup.BackupDefinition.Scheduling.BackupSettings != null;
					if (flag3)
					{
						backupOptions = this._modifyBackup.BackupDefinition.Scheduling.BackupSettings;
						// This writes into the profile's own scheduling settings object, not into
						// a copy.
						backupOptions.BackupUserName = OptionsTO.Instance.BackupUserName;
						backupOptions.BackupApplicationLocation = OptionsTO.Instance.BackupApplicationLocation;
					}
					else
					{
						backupOptions = OptionsTO.Instance.GetAsBackupSettings();
					}
					backupSessionClient.ExecuteBackup(this._modifyBackup.BackupDefinition, backupOptions);
					// The progress view is connected only after ExecuteBackup has been called on
					// the client.
					base.ServiceLocator.GetService<IProgressView>().Connect(backupSessionClient);
					bool flag4 = this.BackupStarted != null;
					if (flag4)
					{
						this.BackupStarted(this.FileName);
					}
					result = true;
				}
			}
			return result;

		}

		/// <summary>
		/// Same gating as ExecuteCurrentBackup, but it does not save or prepare the profile, and it
		/// always uses the global options.
		/// </summary>
		public bool ExecuteRestore(BackupRestoreDefinitionTO restoreRunDefinition)
		{
			bool flag = this.CurrentBackupState != BackupState.Modifying;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				bool flag2 = !this.IsScriptMode && !this.ValidatePages(!this.IsScriptMode);
				if (flag2)
				{
					result = false;
				}
				else
				{
					Logger.Info("Start restore '{0}' to '{1}'.", new object[] { this.FileName, restoreRunDefinition.RestoreBackupSet.TargetDirectory });
					this.CurrentBackupState = BackupState.Executing;
					RestoreSessionClient restoreSessionClient = this.CreateRestoreSessionClient(null);
					this._workerSession = restoreSessionClient;
					BackupSettingsTO asBackupSettings = OptionsTO.Instance.GetAsBackupSettings();
					restoreSessionClient.ExecuteRestore(restoreRunDefinition, asBackupSettings);
					base.ServiceLocator.GetService<IProgressView>().Connect(restoreSessionClient);
					bool flag3 = this.BackupStarted != null;
					if (flag3)
					{
						this.BackupStarted(this.FileName);
					}
					result = true;
				}
			}
			return result;

		}

		/// <summary>
		/// Does nothing unless the state is Executing. The abort result arrives later through the
		/// session's worker-state events.
		/// </summary>
		public void AbortCurrentTask()
		{
			bool flag = this.CurrentBackupState == BackupState.Executing;
			if (flag)
			{
				this._workerSession.Abort(null);
			}
		}

		/// <summary>
		/// Only a disconnect that carries an exception is handled; a null exception is ignored.
		/// </summary>
		private void OnSessionDisconnected(ISession session, Exception exception)
		{
			bool flag = exception != null;
			if (flag)
			{
				// Read before ExitCurrentBackup, because exiting may dispose the session and set
				// _workerSession to null.
				Exception disconnectException = this._workerSession.DisconnectException;
				this.ExitCurrentBackup(true);
				Logger.Exception(exception, "Connection to backup service lost.", new object[0]);
				// Scheduled runs only log the lost connection; interactive runs also show the
				// error.
				bool flag2 = !HardlinkBackup.IsSchedule;
				if (flag2)
				{
					MessageBoxHelper.ShowErrorMessage(disconnectException, ServiceStrings.MESSAGE_CONNECTION_LOST, false);
				}
			}
		}

		/// <summary>
		/// Same index-wise copy of target backup sets as the handler attached in
		/// CreateBackupSessionClient, limited to the shorter list.
		/// </summary>
		private void OnModifyBackupSetChanged(IBackupSession session)
		{
			BackupRunDefinitionTO backupRunDefinition = session.BackupRunDefinition;
			for (int i = 0; i < Math.Min(backupRunDefinition.BackupTargets.Count, this._modifyBackup.BackupDefinition.BackupTargets.Count); i++)
			{
				((AbstractDeepTO)this._modifyBackup.BackupDefinition.BackupTargets[i].TargetBackupSetTO).CopyFrom(backupRunDefinition.BackupTargets[i].TargetBackupSetTO, null);
			}
		}

		/// <summary>
		/// Finish action and cancel permission are read before the session is disposed. Order:
		/// disconnect progress, show summary (state Finshed), raise BackupFinished, fire the
		/// trigger to wake a waiting command-line run, then release the session. Any finish action
		/// other than WaitForUser creates an exit handler, which may prompt only when both the
		/// session permits cancelling and interaction is allowed.
		/// </summary>
		private void OnBackupWorkerSessionTaskFinished(BackupSessionClient session)
		{
			ArgumentChecker.CheckNotNull<BackupSessionClient>(session, "session");
			BackupRunDefinitionTO backupRunDefinition = session.BackupRunDefinition;
			IProgressView service = base.ServiceLocator.GetService<IProgressView>();
			BackupFinishAction finishAction = session.BackupFinishAction;
			bool permissionCancelBackup = session.PermissionCancelBackup;
			service.Disconnect();
			this.ShowSummary(BackupOperation.Backup, backupRunDefinition.BackupDefinition, session.WorkerState, backupRunDefinition.TargetBackupSets, session.OverallBackupSummary, true);
			bool flag = this.BackupFinished != null;
			if (flag)
			{
				this.BackupFinished(this._modifyBackup.FileName);
			}
			// True only when the user aborted; RunCommandLine then stops the queue.
			this._dialogTrigger.Fire(session.WorkerState == WorkerState.WorkAbortedByUser);
			session.Disconnect();
			session.Dispose();
			this._workerSession = null;
			bool flag2 = finishAction != BackupFinishAction.WaitForUser;
			if (flag2)
			{
				ExitHandler exitHandler = new ExitHandler(this.GetMainWindow(), finishAction);
				Logger.Info("Created exit handler (action:{0}, minimized: {1}).", new object[] { exitHandler.FinishAction, exitHandler.MinimizedToTray });
				this._exitHandler = exitHandler;
				exitHandler.HandleFinish(permissionCancelBackup && this.IsUserInteractionAllowed());
			}
			else
			{
				this._exitHandler = null;
			}
		}

		/// <summary>
		/// Same sequence as the backup finish handler. The summary receives a one-element array
		/// holding the restore set.
		/// </summary>
		private void OnRestoreWorkerSessionTaskFinished(RestoreSessionClient session)
		{
			ArgumentChecker.CheckNotNull<RestoreSessionClient>(session, "session");
			IProgressView service = base.ServiceLocator.GetService<IProgressView>();
			BackupFinishAction finishAction = session.FinishAction;
			bool permissionCancelBackup = session.PermissionCancelBackup;
			service.Disconnect();
			this.ShowSummary(BackupOperation.Restore, session.RestoreDefinition.BackupDefinition, session.WorkerState, new BackupSetTO[]
			{
				session.RestoreDefinition.RestoreBackupSet
			}, session.OverallBackupSummary, true);
			bool flag = this.BackupFinished != null;
			if (flag)
			{
				this.BackupFinished(this._modifyBackup.FileName);
			}
			this._dialogTrigger.Fire(session.WorkerState == WorkerState.WorkAbortedByUser);
			session.Dispose();
			this._workerSession = null;
			bool flag2 = finishAction != BackupFinishAction.WaitForUser;
			if (flag2)
			{
				ExitHandler exitHandler = new ExitHandler(this.GetMainWindow(), finishAction);
				Logger.Info("Created exit handler (action:{0}, minimized: {1}).", new object[] { exitHandler.FinishAction, exitHandler.MinimizedToTray });
				this._exitHandler = exitHandler;
				exitHandler.HandleFinish(permissionCancelBackup && this.IsUserInteractionAllowed());
			}
			else
			{
				this._exitHandler = null;
			}
		}

		/// <summary>
		/// Attaches the UI to a session already running on the service. The current profile is
		/// exited and the session's profile is opened without showing the overview. Only Active
		/// sessions of backup or restore type are attached. For any other state or type, the
		/// profile stays loaded in Modifying and the method still returns true.
		/// </summary>
		public bool OnServerWorkerSessionStateChangedExternal(SessionInfoTO sessionInfo)
		{
			ArgumentChecker.CheckNotNull<SessionInfoTO>(sessionInfo, "sessionInfo");
			bool flag = !this.ExitCurrentBackup(false);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				bool flag2 = !this.OpenInternal(sessionInfo.Name, false);
				if (flag2)
				{
					result = false;
				}
				else
				{
					SessionState sessionState = sessionInfo.SessionState;
					switch (sessionState)
					{
						case SessionState.Active:
							{
								bool flag3 = sessionInfo.SessionType == typeof(IBackupSession);
								if (flag3)
								{
									Logger.Info("Attach to running backup '{0}'.", new object[] { this.FileName });
									this.CurrentBackupState = BackupState.Executing;
									BackupSessionClient backupSessionClient = this.CreateBackupSessionClient(sessionInfo.SessionId);
									this._workerSession = backupSessionClient;
									// PrepareExecute runs after the client is created but before
									// the progress view connects, matching the setup order used
									// when a backup is started locally.
									this._modifyBackup.PrepareExecute();
									base.ServiceLocator.GetService<IProgressView>().Connect(backupSessionClient);
								}
								else
								{
									bool flag4 = sessionInfo.SessionType == typeof(IRestoreSession);
									if (flag4)
									{
										Logger.Info("Attach to running restore '{0}'.", new object[] { this.FileName });
										this.CurrentBackupState = BackupState.Executing;
										RestoreSessionClient restoreSessionClient = this.CreateRestoreSessionClient(sessionInfo.SessionId);
										this._workerSession = restoreSessionClient;
										this._modifyBackup.PrepareExecute();
										base.ServiceLocator.GetService<IProgressView>().Connect(restoreSessionClient);
									}
								}
								break;
							}
					}
					result = true;
				}
			}
			return result;

		}

		/// <summary>
		/// Shows a combined summary for finished backup-set files without running anything, and is
		/// refused while a task is Executing. The first unreadable file, or a file without a
		/// summary, shows an error when allowed and returns false.
		/// </summary>
		public bool ShowSummaryExternal(params string[] fileNames)
		{
			ArgumentChecker.CheckNotNull<string[]>(fileNames, "fileNames");
			for (int i = 0; i < fileNames.Length; i++)
			{
				ArgumentChecker.CheckNotNull<string>(fileNames[i], "fileName" + i);
			}
			bool flag = this.CurrentBackupState == BackupState.Executing;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				BackupSetTO[] array = new BackupSetTO[fileNames.Length];
				// Aggregate state: any aborted set makes it WorkAbortedByUser. An error status
				// raises it to WorkFinishedWithErrors only while it is still WorkFinished, and
				// only if that set lists errors. For example, [BackupError with 2 errors,
				// BackupAborted] ends as WorkAbortedByUser, and [BackupAborted, BackupError] stays
				// WorkAbortedByUser.
				WorkerState workerState = WorkerState.WorkFinished;
				for (int i = 0; i < array.Length; i++)
				{
					try
					{
						array[i] = BackupSetTO.Read(fileNames[i], true, null);
					}
					catch (Exception)
					{
						bool flag2 = this.IsUserInteractionAllowed();
						if (flag2)
						{
							MessageBoxHelper.ShowErrorMessage(string.Format(UIStrings.Strings.MESSAGE_CAN_NOT_READ_FILE, fileNames[i]));
						}
						result = false;
						return result;
					}
					bool flag3 = array[i] == null || array[i].BackupSummary == null;
					if (flag3)
					{
						bool flag4 = this.IsUserInteractionAllowed();
						if (flag4)
						{
							MessageBoxHelper.ShowErrorMessage(string.Format(UIStrings.Strings.MESSAGE_FILE_CONTAINS_NO_SUMMARY, fileNames[i]));
						}
						result = false;
						return result;
					}
					BackupStatus backupStatus = array[i].BackupStatus;
					switch (backupStatus)
					{
						case BackupStatus.BackupAborted:
						case BackupStatus.RestoreAborted:
							workerState = WorkerState.WorkAbortedByUser;
							break;
						case BackupStatus.BackupError:
						case BackupStatus.RestoreError:
							{
								bool flag5 = workerState == WorkerState.WorkFinished;
								if (flag5)
								{
									workerState = ((array[i].BackupSummary.BackupErrorsAsArray.Length > 0) ? WorkerState.WorkFinishedWithErrors : WorkerState.WorkFinished);
								}
								break;
							}
					}
				}
				// Replaces the profile directly, without ExitCurrentBackup. The summary gets an
				// empty definition and no overall summary, and the progress view is left open.
				this._modifyBackup.CreateNew(UIStrings.Strings.CMD_LINE_BACKUP_ALL);
				this.ShowSummary(BackupOperation.Backup, new BackupDefinitionTO(), workerState, array, null, false);
				result = true;
			}
			return result;

		}

		/// <summary>
		/// When called off the UI thread, it re-posts itself with the same arguments through
		/// BeginInvoke and returns; a failure to post is only logged. On the UI thread it sets
		/// Finshed and hands off to the summary manager.
		/// </summary>
		private void ShowSummary(BackupOperation backupOperation, BackupDefinitionTO backupDefinition, WorkerState workerState, BackupSetTO[] targetBackupSets, BackupSummaryTO overallBackupSummary, bool closeProgress)
		{
			ArgumentChecker.CheckNotNull<BackupSetTO[]>(targetBackupSets, "targetBackupSets");
			bool flag = Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess();
			if (flag)
			{
				try
				{
					Application.Current.Dispatcher.BeginInvoke(new System.Action<BackupOperation, BackupDefinitionTO, WorkerState, BackupSetTO[], BackupSummaryTO, bool>(this.ShowSummary), new object[]
					{
						backupOperation,
						backupDefinition,
						workerState,
						targetBackupSets,
						overallBackupSummary,
						closeProgress
					});
				}
				catch (Exception exception)
				{
					Logger.Exception(exception, "Can not assign backup operation.", new object[0]);
				}
			}
			else
			{
				this.CurrentBackupState = BackupState.Finshed;
				Logger.Info("The following backup operations are finished:'{0}'", new object[] { targetBackupSets.Select((BackupSetTO x) =>
				{
					return x.TargetDirectory;
				}).ToString(", ", "'", null) });
				BackupOperation backupOperation2 = backupOperation;
				if (backupOperation2 != BackupOperation.Backup)
				{
					if (backupOperation2 != BackupOperation.Restore)
					{
						throw new ArgumentOutOfRangeException("backupOperation");
					}
					((ISummaryManager)base.ServiceLocator.GetService<ISummaryManager>()).ShowRestoreSummary(backupDefinition, workerState, targetBackupSets[0], overallBackupSummary, closeProgress);
				}
				else
				{
					((ISummaryManager)base.ServiceLocator.GetService<ISummaryManager>()).ShowSummary(backupDefinition, workerState, targetBackupSets, overallBackupSummary, closeProgress);
				}
			}
		}

		/// <summary>
		/// Allowed only from Finshed. It returns to editing the same profile and switches the
		/// profile to its result view after the overview page is shown.
		/// </summary>
		public bool EditAgain()
		{
			bool flag = this.CurrentBackupState != BackupState.Finshed;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				Logger.Info("Edit backup '{0}' again.", new object[] { this.FileName });
				this.CurrentBackupState = BackupState.Modifying;
				this._pageController.ShowPage(BackupOverviewPage.NAME, new object[0]);
				this._modifyBackup.SwitchToResultView();
				bool flag2 = this.FileNameChanged != null;
				if (flag2)
				{
					this.FileNameChanged(this._modifyBackup.FileName);
				}
				result = true;
			}
			return result;

		}

		/// <summary>
		/// Rejects a second queue while one is running. IsScriptMode is set before the thread
		/// starts, so a concurrent call is refused.
		/// </summary>
		public void AddToQueue(string[] files, string customBackupName = null)
		{
			bool isScriptMode = this.IsScriptMode;
			if (isScriptMode)
			{
				throw new IllegalStateException("Script mode already active.");
			}
			this.IsScriptMode = true;
			Thread.CurrentThread.StartSubThread<string[], string>("CommandLineRunner", new System.Action<string[], string>(this.RunCommandLine), files, customBackupName);
		}

		/// <summary>
		/// Runs on the CommandLineRunner thread. Each BackupInternal call is marshalled
		/// synchronously to the UI thread. After a started run, the thread blocks until a finish
		/// handler fires the trigger, then closes the profile on the UI thread before moving on to
		/// the next file.
		/// </summary>
		private void RunCommandLine(string[] fileNames, string customBackupName)
		{
			try
			{
				Dispatcher dispatcher = Application.Current.Dispatcher;
				ArgumentChecker.CheckNotNull<Dispatcher>(dispatcher, "dispatcher");
				for (int i = 0; i < fileNames.Length; i++)
				{
					// Clearing IsScriptMode, for example after a failed load, stops the queue
					// before the next file.
					bool flag = !this.IsScriptMode;
					if (flag)
					{
						break;
					}
					this._dialogTrigger.Reset();
					bool flag2 = (bool)dispatcher.Invoke(new System.Func<string, string, bool, bool>(this.BackupInternal), new object[]
					{
						fileNames[i],
						customBackupName,
						i < fileNames.Length - 1
					});
					if (flag2)
					{
						// A true result sets exit code 4 and skips the rest of the files.
						bool flag3 = this._dialogTrigger.WaitForTrigger(false);
						if (flag3)
						{
							HardlinkBackup.SetExitCode(4);
							break;
						}
						bool flag4 = !this.IsScriptMode;
						if (flag4)
						{
							break;
						}
						// If the finished profile cannot be closed, the thrown exception ends the
						// run through the catch below, which sets exit code 13.
						bool flag5 = !(bool)dispatcher.Invoke(new System.Func<bool>(this.IsScriptClosed), new object[0]);
						if (flag5)
						{
							throw new IllegalStateException("Script close not possible.");
						}
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Exception(exception, "Exception during script run.", new object[0]);
				HardlinkBackup.SetExitCode(13);
			}
			finally
			{
				// Script mode is always cleared, even after an exception, so AddToQueue can be
				// used again.
				this.IsScriptMode = false;
				// In scheduled runs some exit handler always completes the process. The last run's
				// handler is reused, and a DoNothing handler is created when there is none or the
				// reused one reports ExecutingScriptAction.
				bool flag6 = HardlinkBackup.IsSchedule;
				if (flag6)
				{
					ExitHandler exitHandler = this._exitHandler;
					bool flag7 = exitHandler != null;
					if (flag7)
					{
						exitHandler.HandleScriptActionInSchedule(true);
					}
					bool flag8 = exitHandler == null || exitHandler.ExecutingScriptAction;
					if (flag8)
					{
						Logger.Info("Create autonomous exit handler for script mode.", new object[0]);
						exitHandler = new ExitHandler(this.GetMainWindow(), BackupFinishAction.DoNothing);
						exitHandler.HandleFinish(false);
					}
				}
			}
		}

		/// <summary>
		/// With no file name yet, this falls through to the SaveAs dialog; otherwise it saves in
		/// place to the current path.
		/// </summary>
		public bool Save()
		{
			bool flag = !this.ValidatePages(true);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				bool flag2 = this.FileName == null;
				if (flag2)
				{
					result = this.SaveAs();
				}
				else
				{
					result = this.SaveAs(this.FileName);
				}
			}
			return result;

		}

		/// <summary>
		/// The current page is validated with isEdit. Each listed page is then checked quietly with
		/// false, and only a failing page is shown and checked again with isEdit. The method stops
		/// at the first page that still fails and leaves it displayed. For example, if the options
		/// page fails the quiet check, it is shown, and if it fails again, false is returned with
		/// that page on screen.
		/// </summary>
		private bool ValidatePages(bool isEdit)
		{
			bool flag = this._pageController.CurrentPage != null && !this._pageController.CurrentPage.ValidatePage(isEdit);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				int i = 0;
				while (i < BackupManager._pagesToLookAt.Length)
				{
					string pageName = BackupManager._pagesToLookAt[i];
					bool flag2 = !this._pageController.GetPage(pageName).ValidatePage(false);
					if (flag2)
					{
						this._pageController.ShowPage(pageName, new object[0]);
						bool flag3 = !this._pageController.GetPage(pageName).ValidatePage(isEdit);
						if (flag3)
						{
							result = false;
							return result;
						}
					}
					i++;
				}
				result = true;
			}
			return result;

		}

		/// <summary>
		/// The initial folder is the profile's parent folder, else the backup target folder. A
		/// folder that does not exist is replaced with null so the dialog falls back to its
		/// default.
		/// </summary>
		public bool SaveAs()
		{
			bool flag = !this.ValidatePages(true);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				SaveFileDialog saveFileDialog = new SaveFileDialog();
				saveFileDialog.DefaultExt = ".bdfx";
				saveFileDialog.Filter = UIStrings.Strings.PROFILE_FILE_FILTER;
				bool flag2 = !string.IsNullOrEmpty(this._modifyBackup.FileName);
				if (flag2)
				{
					saveFileDialog.InitialDirectory = PathUtilities.GetParentPath(this._modifyBackup.FileName, false);
				}
				else
				{
					bool flag3 = !string.IsNullOrEmpty(this._modifyBackup.BackupDefinition.TargetDirectory);
					if (flag3)
					{
						saveFileDialog.InitialDirectory = this._modifyBackup.BackupDefinition.TargetDirectory;
					}
				}
				bool flag4 = !FileSystem.Instance.DirectoryExists(saveFileDialog.InitialDirectory);
				if (flag4)
				{
					saveFileDialog.InitialDirectory = null;
				}
				bool flag5 = saveFileDialog.ShowDialog(this.GetMainWindow()).GetValueOrDefault();

				if (flag5)
				{
					result = this.SaveAs(saveFileDialog.FileName);
				}
				else
				{
					result = false;
				}
			}
			return result;

		}

		/// <summary>
		/// Closes the current profile as part of a script step and shows the home page; it returns
		/// false if the close was refused.
		/// </summary>
		public bool IsScriptClosed()
		{
			bool result = this.ExitCurrentBackup(true);
			return result;

		}

		/// <summary>
		/// Returns true when there is nothing to close or the profile was closed. It returns false
		/// when the user cancels, saving fails, or the profile's Close fails; in those cases the
		/// state is left unchanged.
		/// </summary>
		public bool ExitCurrentBackup(bool minimizeToTray)
		{
			bool flag = this._isExitingCurrentBackup;
			bool result;
			if (flag)
			{
				result = true;
			}
			else
			{
				bool result2;
				try
				{
					this._isExitingCurrentBackup = true;
					// Captured before Close, so BackupModified reports the profile being exited.
					string fileName = this.FileName;
					switch (this.CurrentBackupState)
					{
						case BackupState.None:
							result2 = true;
							return result2;
						case BackupState.Modifying:
						case BackupState.Finshed:
							{
								Logger.Info("Exit '{0}'.", new object[] { fileName });
								// Script mode never prompts and never saves. Without user
								// interaction the default Yes applies, so modified changes are
								// saved silently.
								bool flag3 = !this.IsScriptMode && this._modifyBackup.IsModified;
								if (flag3)
								{
									MessageBoxButton messageBoxButton = MessageBoxButton.Yes;
									bool flag4 = this.IsUserInteractionAllowed();
									if (flag4)
									{
										Logger.Info("Save modified changes of '{0}'.", new object[] { this.FileName });
										messageBoxButton = MessageBoxHelper.Show2ActionCancelMessage(MessageBoxType.Query, null, UIStrings.Strings.SAVE_MODIFIED_CONTENT_WARNING_TITLE, UIStrings.Strings.SAVE_MODIFIED_CONTENT_WARNING_QUESTION, UIStrings.Strings.SAVE_MODIFIED_CONTENT_WARNING_MESSAGE, new object[]
										{
											this.NiceFileName
										});
										bool flag5 = messageBoxButton == MessageBoxButton.Cancel;
										if (flag5)
										{
											result2 = false;
											return result2;
										}
									}
									bool flag6 = messageBoxButton == MessageBoxButton.Yes;
									if (flag6)
									{
										if (!this.Save())
										{
											result2 = false;
											return result2;
										}
									}
								}
								break;
							}
						case BackupState.Executing:
							{
								Logger.Info("Exit '{0}'.", new object[] { fileName });
								bool flag7 = false;
								// Outside script mode, the progress view may refuse the close. Its
								// out value tells whether the running task should be aborted.
								bool flag8 = !this.IsScriptMode && !this.ServiceLocator.GetService<IProgressView>().RequestCloseBackup(out flag7);
								if (flag8)
								{
									Logger.Info("Cancel closing backup '{0}'.", new object[] { this.FileName });
									result2 = false;
									return result2;
								}
								// A scheduled run only sets exit code 3 here and leaves the
								// session untouched.
								bool isSchedule = HardlinkBackup.IsSchedule;
								if (isSchedule)
								{
									Environment.ExitCode = 3;
									Logger.Info("Backup will be aborted.", new object[0]);
								}
								else
								{
									bool flag9 = flag7;
									if (flag9)
									{
										this.AbortCurrentTask();
									}
									else
									{
										// Closing without aborting detaches the UI from the
										// session and releases it, without telling the service to
										// stop.
										IProgressView service = this.ServiceLocator.GetService<IProgressView>();
										bool flag10 = this._workerSession != null;
										if (flag10)
										{
											service.Disconnect();
											this._workerSession.Dispose();
											this._workerSession = null;
											Environment.ExitCode = 3;
											Logger.Info("Backup will be aborted (Progress dialog was closed).", new object[0]);
										}
									}
								}
								break;
							}
						default:
							result2 = false;
							return result2;
					}
					bool flag11 = !this._modifyBackup.Close();
					if (flag11)
					{
						Logger.Warn("Close of '{0}' was aborted.", new object[] { this.FileName });
						result2 = false;
					}
					else
					{
						// State becomes None only after the profile's Close succeeds.
						this.CurrentBackupState = BackupState.None;
						bool flag12 = minimizeToTray;
						if (flag12)
						{
							Logger.Debug("Show home page.", new object[0]);
							this._pageController.ShowPage(HomePage.NAME, new object[0]);
						}
						bool flag13 = this.BackupModified != null;
						if (flag13)
						{
							this.BackupModified(fileName);
						}
						result2 = true;
					}
				}
				finally
				{
					// Cleared in finally, so early returns and exceptions do not leave the guard
					// set.
					this._isExitingCurrentBackup = false;
				}
				result = result2;
			}
			return result;

		}

		/// <summary>
		/// Only the three terminal worker states trigger finish handling. The sender is the
		/// BackupSessionClient this handler was attached to.
		/// </summary>
		private void OnBackupWorkerSessionStateChanged(IWorkerSession sender, WorkerState workerState)
		{
			WorkerState workerState2 = workerState;
			if (workerState2 == WorkerState.WorkFinished || workerState2 == WorkerState.WorkFinishedWithErrors || workerState2 == WorkerState.WorkAbortedByUser)
			{
				this.OnBackupWorkerSessionTaskFinished((BackupSessionClient)((object)sender));
			}
		}

		/// <summary>
		/// Same terminal-state filter as the backup handler, forwarding to the restore finish
		/// handler.
		/// </summary>
		private void OnRestoreWorkerSessionStateChanged(IWorkerSession sender, WorkerState workerState)
		{
			WorkerState workerState2 = workerState;
			if (workerState2 == WorkerState.WorkFinished || workerState2 == WorkerState.WorkFinishedWithErrors || workerState2 == WorkerState.WorkAbortedByUser)
			{
				this.OnRestoreWorkerSessionTaskFinished((RestoreSessionClient)((object)sender));
			}
		}
	}
}
