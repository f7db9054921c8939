/*
 * Drives one backup definition document through its life in the UI: creating, opening, saving and
 * closing it, and running a backup or restore through session clients that talk to a separate
 * worker service. One state value moves from None to Modifying to Executing to Finshed and back to
 * None, and most public methods check it first and return false when it does not match. Every open
 * path first calls CloseBackupFile(false), which may ask to save changes or may detach from a
 * running session. When a session reaches a Disposing state, its callback disconnects the progress
 * runner, shows the summary page, fires cancelBackup and may start a post-action timer.
 * ExecuteScript runs a list of definition files on a background thread that marshals each
 * open-and-run onto the UI dispatcher and waits on cancelBackup between files.
 */
using System;
using System.ServiceModel;
using System.Windows;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.HardlinkBackup.UI.Presentation;
using GardeNo.Utilities;
using GardeNo.UI.Base;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;
using Microsoft.Win32;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Threading;
using GardeNo.Transfer;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.Worker;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;
using GardeNo.HardlinkBackup.Engine.Options;
using System.Threading;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities.Extensions;
using System.Linq;
using Application = System.Windows.Application;
using BackupOperation = GardeNo.HardlinkBackup.UI.DialogCore.BackupOperation;

/// <summary>
/// Handles the backup feature.
/// </summary>
public sealed partial class BackupController : AbstractFeature, IBackupController
{
    // Fields
    #region __Fields__
    private readonly IPageController pageController;
    /// <summary>
    /// The one active worker session, backup or restore. It is set when a run starts or a running
    /// session is attached, and cleared when the session closes or is detached; StopBackup and
    /// CloseBackupFile act on it.
    /// </summary>
    private IWorkerSessionClient sessionClient;
    /// <summary>
    /// The document model for the open definition. The constructor registers this same instance as
    /// a service, so pages edit the data this controller saves and runs.
    /// </summary>
    private readonly IBackupDefinitionEditor documentModel = new BackupDefinitionFeature();
    /// <summary>
    /// Changed only through the CurrentBackupState setter, so every real change raises a property
    /// change notification.
    /// </summary>
    private BackupState currentBackupState = BackupState.None;
    /// <summary>
    /// Signals the script-mode thread that a run has ended. It is fired with true when the session
    /// ended aborted and false otherwise, and reset before each file of a batch.
    /// </summary>
    private readonly Trigger<bool> cancelBackup = new Trigger<bool>();
    /// <summary>
    /// The latest post-action handler, or null when the last finished run had no finish action. The
    /// script thread reads it in its finally block to decide whether it must close the application
    /// itself.
    /// </summary>
    private BackupFinishHandler postActionTimer = null;
    #endregion

    // Constructors
    #region __Constructors__

    /// <summary>
    /// Initializes a new BackupController instance.
    /// </summary>
    public BackupController(IPageController pageController)
    {
        ArgumentChecker.CheckNotNull(pageController, "pageController");
        
        this.pageController = pageController;

        // The page controller also acts as the service locator, so the two registrations below
        // make this controller and the document model reachable from any page.
        ServiceLocator = pageController;
        this.IsScriptMode = false;
        this.ServiceLocator.RegisterService<IBackupController>(this);
        this.ServiceLocator.RegisterService<IBackupDefinitionEditor>(documentModel);
        
        // Leaving certain pages refreshes the window title; see PageSwitched.
        pageController.OnPageSwitch += PageSwitched;
    }
    #endregion

    // Constants
    #region __Constants__
    private static readonly string[] PAGES_TO_VALIDATE = new string[] { BackupOverviewPage.NAME, BackupOptionsPage.NAME, SchedulingPage.NAME, NotificationPage.NAME, CleanUpPage.NAME };
    #endregion

    // Events
    #region __Events__
    /// <summary>
    /// Fires after a backup file has been created.
    /// </summary>
    private event Action<string, string> BackupFileCreated;
    /// <summary>
    /// Fires after a backup file has been loaded.
    /// </summary>
    private event Action<string> BackupFileLoaded;
    /// <summary>
    /// Fires after a backup was started.
    /// </summary>
    private event Action<string> BackupStarted;
    /// <summary>
    /// Fires after a backup was completed.
    /// </summary>
    private event Action<string> BackupFinished;
    /// <summary>
    /// Fires after a backup file was closed.
    /// </summary>
    private event Action<string> BackupClosed;

    /// <summary>
    /// These add/remove pairs wrap private events, so outside code can subscribe but cannot raise
    /// them. Each handler receives the affected file name.
    /// </summary>
    public void AddBackupFileLoadedHandler(Action<string> handler)
    {
        BackupFileLoaded += handler;
    }

    public void RemoveBackupFileLoadedHandler(Action<string> handler)
    {
        BackupFileLoaded -= handler;
    }

    /// <summary>
    /// Created handlers receive two names: the file name before the save, which is null for a
    /// never-saved document, and the name just written.
    /// </summary>
    public void AddBackupFileCreatedHandler(Action<string, string> handler)
    {
        BackupFileCreated += handler;
    }

    public void RemoveBackupFileCreatedHandler(Action<string, string> handler)
    {
        BackupFileCreated -= handler;
    }

    public void AddBackupStartedHandler(Action<string> handler)
    {
        BackupStarted += handler;
    }

    public void RemoveBackupStartedHandler(Action<string> handler)
    {
        BackupStarted -= handler;
    }

    public void AddBackupFinishedHandler(Action<string> handler)
    {
        BackupFinished += handler;
    }

    public void RemoveBackupFinishedHandler(Action<string> handler)
    {
        BackupFinished -= handler;
    }

    public void AddBackupClosedHandler(Action<string> handler)
    {
        BackupClosed += handler;
    }

    public void RemoveBackupClosedHandler(Action<string> handler)
    {
        BackupClosed -= handler;
    }
    #endregion

    // Internal Properties
    #region __Internals__
    private System.Windows.Window MainWindow => ServiceLocator.GetService<IApplicationShell>().MainWindow;

    private bool IsUIDisplayed => ServiceLocator.GetService<IApplicationShell>().IsUIDisplayed;

    private bool IsUserInteractionAllowed => ServiceLocator.GetService<IApplicationShell>().IsUserInteractionAllowed;
    #endregion

    // Properties
    #region __Properties__

    public BackupState CurrentBackupState
    {
        get { return currentBackupState; }
        private set
        {
            // An equal value returns early, so no redundant change notification is raised.
            if (currentBackupState == value)
            {
                return;
            }

            currentBackupState = value;
            FirePropertyChanged("CurrentBackupState");
        }
    }

    /// <summary>
    /// String representation of the currently opened file.
    /// </summary>
    public string FileName { get { return documentModel.FileName; } }

    public string NiceFileName => documentModel.NiceFileName;

    /// <summary>
    /// True only while an ExecuteScript batch runs. While it is set, the page validation and the
    /// unsaved-changes prompt are skipped. Clearing it makes the batch thread stop at its next
    /// check.
    /// </summary>
    public bool IsScriptMode { get; private set; }
    #endregion

    // Event Handling
    #region __EventHandling__

    private void PageSwitched(IPage from, object[] args, IPage to)
    {
        // from is null when no page was shown before.
        if (from != null)
        {
            // Leaving any editor page or the summary page refreshes the title, so it shows the
            // document's current display name together with the page now shown.
            if (from.PageName.Equals(BackupOverviewPage.NAME) || from.PageName.Equals(BackupOptionsPage.NAME) || from.PageName.Equals(SchedulingPage.NAME) || from.PageName.Equals(NotificationPage.NAME) || from.PageName.Equals(CleanUpPage.NAME) || from.PageName.Equals(SummaryPage.NAME))
            {
                UpdateTitle();
            }
        }
    }

    private void UpdateTitle()
    {
        // The title combines the document's display name with the name of the current page.
        ServiceLocator.GetService<ITitleService>().UpdateTitle(documentModel.NiceFileName, pageController.CurrentPageName);
    }
    #endregion

    // Service Methods
    #region __ServiceMethods__

    /// <summary>
    /// Creates a new backup file.
    /// </summary>
    public bool NewBackupFile()
    {
        // close old document
        if (CloseBackupFile(false) == false)
        {
            // The user cancelled the close, or the save it asked for failed, so the open document
            // stays as it is.
            return false;
        }

        Logger.Info("Creating new backup definition.");

        // create new document
        documentModel.NewBackupDefinition(null);

        // set state
        CurrentBackupState = BackupState.Modifying;

        // display page
        pageController.ShowPage(BackupOverviewPage.NAME);

        // update title
        UpdateTitle();

        return true;
    }

    /// <summary>
    /// Opens a backup file.
    /// </summary>
    public bool OpenBackupFile()
    {
        // close old document
        if (CloseBackupFile(false) == false)
        {
            return false;
        }

        // request file name from user
        OpenFileDialog openFileDlg = new OpenFileDialog();
        // The dialog appends this extension when the user types a name without one.
        openFileDlg.DefaultExt = "hbd";
        openFileDlg.Filter = GlobalStrings.BackupDefinitionFileFilter();

        // ShowDialog yields false when the user cancels, so nothing is opened and the method
        // returns false. The previous document has already been closed at this point.
        if (openFileDlg.ShowDialog(MainWindow).Value)
        {
            // The document is already closed here, so the inner CloseBackupFile finds state None
            // and returns true at once.
            return OpenBackupFile(openFileDlg.FileName);
        }

        return false;
    }

    /// <summary>
    /// Opens the backup file.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    public bool OpenBackupFile(string fileName)
    {
        // The public overload always switches to the overview page after a successful load.
        return this.OpenBackupFile(fileName, true);
    }

    /// <summary>
    /// setFocus false is used by ConnectSession, so attaching to a running session does not first
    /// show the overview page.
    /// </summary>
    private bool OpenBackupFile(string fileName, bool setFocus)
    {
        // valid
        ArgumentChecker.CheckNotNull(fileName, "fileName");

        // close old document
        if (CloseBackupFile(false) == false)
        {
            return false;
        }

        Logger.Info("Loading \"{0}\"", fileName);

        // On success the state becomes Modifying, the title is updated and BackupFileLoaded fires
        // with the path given by the caller.
        if (documentModel.LoadBackupDefinition(fileName))
        {
            // The schedule editor is refreshed from the scheduler once the definition has loaded.
            ServiceLocator.GetService<IScheduleEditor>().LoadFromScheduler();
            
            CurrentBackupState = BackupState.Modifying;

            // activate page
            if (setFocus)
            {
                pageController.ShowPage(BackupOverviewPage.NAME);
            }

            // update title
            UpdateTitle();

            // fire event
            if (BackupFileLoaded != null)
            {
                BackupFileLoaded(fileName);
            }

            return true;
        }
        else
        {
            // A failed load also ends script mode. The batch thread then returns at its next
            // IsScriptMode check instead of trying the remaining files.
            IsScriptMode = false;
            // Without user interaction the failure is neither logged nor shown; the caller only
            // gets false.
            if(IsUserInteractionAllowed)
            {
                Logger.Error("Could not load backup definition \"{0}\"", fileName);
                MessageBoxHelper.ShowErrorMessage(string.Format(GlobalStrings.ErrorCouldNotLoadBackupDefinition(), fileName));
            }

            return false;
        }
    }

    /// <summary>
    /// Shows the page that matches the current state. None leaves the current page in place, and
    /// any value outside the enum throws.
    /// </summary>
    public void ShowCurrentBackupPage()
    {
        switch (this.CurrentBackupState)
        {
            case BackupState.None:
                break;
            case BackupState.Modifying:
                this.pageController.ShowPage(BackupOverviewPage.NAME);
                break;
            case BackupState.Executing:
                // switch to the progress page of dispatcher
                this.pageController.ShowPage(BackupProgressPage.NAME);
                break;
            case BackupState.Finshed:
                this.pageController.ShowPage(SummaryPage.NAME);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public bool OpenBackupFileAndExecuteBackup(string fileName)
    {
        // The public entry uses no backup set name and keeps the definition's own finish action.
        return OpenBackupFileAndExecuteBackup(fileName, null, false);
    }

    /// <summary>
    /// The batch thread calls this through the dispatcher. It passes a backup set name only for the
    /// last file, and sets overrideBackupFinishAction for every file but the last. A configured
    /// finish action therefore only takes effect after the final file.
    /// </summary>
    private bool OpenBackupFileAndExecuteBackup(string fileName, string backupSetName, bool overrideBackupFinishAction)
    {
        // valid
        ArgumentChecker.CheckNotNull(fileName, "fileName");

        // open backup file
        bool loadResult = OpenBackupFile(fileName);
        if (loadResult)
        {
            // should we update the backup set name
            if (backupSetName != null)
            {
                // The run definition is prepared first so that TargetBackupSet is available to
                // rename. ExecuteBackup prepares the run definition again before starting.
                documentModel.PrepareBackupRunDefinition();
                documentModel.TargetBackupSet.BackupName = backupSetName;
            }

            // should we override the settings
            if (overrideBackupFinishAction)
            {
                // Clears the loaded definition's finish action, so OnBackupSessionClosed starts no
                // post-action timer for this run.
                documentModel.BackupDefinition.BackupOptions.FinishAction = BackupFinishAction.Nothing;
            }

            // execute backup
            return ExecuteBackup();
        }

        // The load failed; OpenBackupFile has already reported it and may have cleared script
        // mode.
        return false;
    }

    /// <summary>
    /// A null sessionId creates a client for a new session, while a non-null id attaches to an
    /// existing session, as ConnectSession does. Callbacks are posted through BeginInvoke on the
    /// application dispatcher, so the handlers run later on the UI thread.
    /// </summary>
    private BackupSessionClient GetBackupSessionClient(string sessionId)
    {
        BackupSessionClient access;

        if (sessionId == null)
        {
            access = new BackupSessionClient(ClientServiceAccessor.CreateSessionService);
        }
        else
        {
            access = new BackupSessionClient(ClientServiceAccessor.CreateSessionService, sessionId);
        }

        access.DispatchAction = new DispatcherAction(Application.Current.Dispatcher).BeginInvoke;
        // Only backup clients receive run-definition updates; restore clients do not subscribe to
        // them.
        access.BackupRunDefinitionChanged += OnBackupRunDefinitionChanged;
        // The three Disposing states mark the end of a session, and each one routes to
        // OnBackupSessionClosed for cleanup. All other states are ignored.
        access.WorkerStateChanged += (IWorkerSession session, WorkerState state) => {

            switch (state)
            {
                case WorkerState.Disposing_Error:
                case WorkerState.Disposing_Aborted:
                case WorkerState.Disposing_Success:
                    this.OnBackupSessionClosed((BackupSessionClient)session);
                    break;
            }
        };
        access.SessionDisconnected += this.OnSessionDisconnected;
        // Gives the client a way to start the service again when it needs to reconnect.
        access.ReconnectAction = ServiceStartup.TryStartService;
        return access;
    }

    /// <summary>
    /// Built like the backup client, but without a run-definition handler; completion goes through
    /// OnRestoreSessionWorkerStateChanged.
    /// </summary>
    private RestoreSessionClient GetRestoreSessionClient(string sessionId)
    {
        RestoreSessionClient access;

        if (sessionId == null)
        {
            access = new RestoreSessionClient(ClientServiceAccessor.CreateSessionService);
        }
        else
        {
            access = new RestoreSessionClient(ClientServiceAccessor.CreateSessionService, sessionId);
        }

        access.DispatchAction = new DispatcherAction(Application.Current.Dispatcher).BeginInvoke;
        access.WorkerStateChanged += this.OnRestoreSessionWorkerStateChanged;
        access.SessionDisconnected += this.OnSessionDisconnected;
        access.ReconnectAction = ServiceStartup.TryStartService;
        return access;
    }

    /// <summary>
    /// Executes the backup.
    /// </summary>
    public bool ExecuteBackup()
    {
        // A run can only start from Modifying. In None, Executing or Finshed the method returns
        // false and changes nothing.
        if (CurrentBackupState != BackupState.Modifying)
        {
            return false;
        }

        // Script mode skips page validation entirely. In interactive use the pages are validated
        // with messages shown.
        if (IsScriptMode == false && ValidatePages(IsScriptMode == false) == false)
        {
            return false;
        }

        // The backup sets are refreshed before the run definition is prepared from the document.
        documentModel.RefreshBackupSets();

        Logger.Info("Executing backup definition \"{0}\" ({1})", FileName, documentModel.BackupDefinition.ToShortString());

        documentModel.PrepareBackupRunDefinition();

        // set state
        CurrentBackupState = BackupState.Executing;

        // create backup client
        BackupSessionClient backupClient = GetBackupSessionClient(null);

        // set connection
        sessionClient = backupClient;

        // set backup settings
        BackupSettingsTO backupSettings;
        // In suppressed mode, when the definition carries scheduling settings, those settings are
        // used. Their user name, application location and culture are overwritten from the current
        // options. In every other case the current options are converted into settings.
        if(Program.GetSuppressed() && documentModel.BackupDefinition.Scheduling.BackupSettings != null)
        {
            backupSettings = documentModel.BackupDefinition.Scheduling.BackupSettings;
            backupSettings.BackupUserName = OptionsTO.Instance.BackupUserName;
            backupSettings.BackupApplicationLocation = OptionsTO.Instance.BackupApplicationLocation;
            backupSettings.UserCulture = OptionsTO.Instance.UserCulture;
        }
        else
        {
            backupSettings = OptionsTO.Instance.GetAsBackupSettings();
        }

        // execute backup
        backupClient.ExecuteBackup(documentModel.BackupRunDefinition, backupSettings);

        // The progress runner is connected after the run has been requested and is disconnected
        // again in OnBackupSessionClosed.
        ServiceLocator.GetService<IBackupRunner>().Connect(backupClient);

        // fire event
        if (BackupStarted != null)
        {
            BackupStarted(FileName);
        }

        return true;
    }

    /// <summary>
    /// Executes the backup restore.
    /// </summary>
    public bool ExecuteRestore(BackupRestoreDefinitionTO restoreDefinition)
    {
        // Uses the same state gate and validation as ExecuteBackup, but skips the backup set
        // refresh and the run-definition preparation. It always takes its settings from the
        // current options.
        if (CurrentBackupState != BackupState.Modifying)
        {
            return false;
        }

        if (IsScriptMode == false && ValidatePages(IsScriptMode == false) == false)
        {
            return false;
        }

        // restoreDefinition is dereferenced here, so a null argument throws after the state check.
        Logger.Info("Restoring backup definition \"{0}\" from backup set \"{1}\"", FileName, restoreDefinition.RestoreBackupSet.TargetDirectory);

        // set state
        CurrentBackupState = BackupState.Executing;

        // create backup client
        RestoreSessionClient restoreClient = GetRestoreSessionClient(null);

        // set connection
        sessionClient = restoreClient;

        // set backup settings
        BackupSettingsTO backupSettings = OptionsTO.Instance.GetAsBackupSettings();

        // execute restore
        restoreClient.ExecuteRestore(restoreDefinition, backupSettings);

        ServiceLocator.GetService<IBackupRunner>().Connect(restoreClient);

        // fire event
        if (BackupStarted != null)
        {
            BackupStarted(FileName);
        }

        return true;
    }

    /// <summary>
    /// Starts the backup of the open definition.
    /// </summary>
    public bool Start() => ExecuteBackup();

    /// <summary>
    /// Closes the open definition and returns to the home page.
    /// </summary>
    public void Reset() => CloseBackupFile(true);

    public bool IsBackupRunning() => CurrentBackupState == BackupState.Executing;

    /// <summary>
    /// Aborts the back.
    /// </summary>
    public void StopBackup()
    {
        // Acts only while Executing. The session's end then arrives through the worker state
        // callback, which performs the cleanup.
        if (CurrentBackupState == BackupState.Executing)
        {
            sessionClient.Abort(null);
        }
    }

    /// <summary>
    /// Only a disconnect that carries an exception is handled; a null exception is ignored.
    /// </summary>
    private void OnSessionDisconnected(ISession session, Exception exception)
    {
        if(exception != null)
        {
            // The state is still Executing here, so the close takes the running-session branch of
            // CloseBackupFile before the error is logged and shown.
            CloseBackupFile(true);

            // log
            Logger.Exception(exception, "An fatal error occurred while executing backup:");

            // show process error, fall back to normal backup page
            if (!Program.GetSuppressed())
            {
                // Silent mode only logs the error and shows no message box.
                MessageBoxHelper.ShowErrorMessage(exception, ErrorMessages.GetResourceManager(), false);
            }
        }
    }

    private void OnBackupRunDefinitionChanged(IBackupSession session)
    {
        // special target backup set updating when session stared remotely
        // we will lose the real target backup set connection
        // hence we need to update the BackupRunDefinition representing the
        // resulting target backup set of the session

        BackupRunDefinitionTO remoteBackupDefinition = session.BackupRunDefinition;

        // Copies pairwise up to the shorter list. For example, with 3 remote targets and 2 local
        // ones, only indexes 0 and 1 are updated and the third remote target is not added.
        for (int i = 0; i < Math.Min(remoteBackupDefinition.BackupTargets.Count, documentModel.BackupRunDefinition.BackupTargets.Count); i++)
        {
            // we need to copy target backup set instance, because self use the same reference
            // for updating and this way should be safe (but not necessarily add new target backup sets)
            // use full copy with recursion, because also the storage TO and further objects could change (new timestamps, new statistics result etc.)
            documentModel.BackupRunDefinition.BackupTargets[i].TargetBackupSetTO.CopyFrom(remoteBackupDefinition.BackupTargets[i].TargetBackupSetTO, null);
        }
    }

    /// <summary>
    /// Reads what it needs from the session before disconnecting it. It then disconnects the
    /// progress runner, shows the summary, raises BackupFinished, wakes any waiting batch thread,
    /// disposes the session, and finally handles the finish action.
    /// </summary>
    private void OnBackupSessionClosed(BackupSessionClient backupSession)
    {
        ArgumentChecker.CheckNotNull(backupSession, "backupSession");

        BackupRunDefinitionTO backupRunDefinition = backupSession.BackupRunDefinition;
        IBackupRunner progress = ServiceLocator.GetService<IBackupRunner>();

        // read finish action before the session is disconnected
        BackupFinishAction backupFinishAction = backupSession.BackupFinishAction;
        // The finish action runs in its permission-dependent form only when the session grants
        // this permission and user interaction is currently allowed.
        bool hasUIPermission = backupSession.PermissionCancelBackup;

        // close connection
        progress.Disconnect();

        // show summary
        ShowSummary(BackupOperation.Backup, backupRunDefinition.BackupDefinition, backupSession.WorkerState, backupRunDefinition.TargetBackupSets, backupSession.OverallBackupSummary, true);

        // fire event
        if (BackupFinished != null)
        {
            BackupFinished(documentModel.FileName);
        }

        // Wakes the batch thread. A true value (aborted) stops the batch, while success or errors
        // let it go on to the next file.
        cancelBackup.Fire(backupSession.WorkerState == WorkerState.Disposing_Aborted);

        // destroy connection
        backupSession.Disconnect();
        backupSession.Dispose();
        // Cleared so that a later StopBackup or close does not use the disposed client.
        sessionClient = null;

        if (backupFinishAction != BackupFinishAction.Nothing)
        {
            BackupFinishHandler timer = new BackupFinishHandler(MainWindow, backupFinishAction);
            // The arguments are numbered out of order: {1} is the action name and {0} is the
            // delay, so the name appears first in the message.
            Logger.Info("Start post backup action \"{1}\" in {0} seconds.", timer.GetFinishActionDelay(), timer.GetFinishActionName());

            // Kept so the batch thread can tell this handler to close the application after its
            // action.
            postActionTimer = timer;

            // start timer, consider whether execute depends on permission settings and that backup execution was during user interaction
            timer.ExecuteFinishAction(hasUIPermission && IsUserInteractionAllowed);
        }
        else
        {
            // A null value tells the batch thread that no post action is pending.
            postActionTimer = null;
        }
    }

    /// <summary>
    /// Mirrors OnBackupSessionClosed for a restore. The summary receives the restored backup set
    /// wrapped in a one-element array, and the session is disposed without a separate Disconnect
    /// call.
    /// </summary>
    private void OnRestoreSessionClosed(RestoreSessionClient restoreSession)
    {
        ArgumentChecker.CheckNotNull(restoreSession, "restoreSession");

        IBackupRunner progress = ServiceLocator.GetService<IBackupRunner>();

        // read finish action before the session is disconnected
        BackupFinishAction backupFinishAction = restoreSession.FinishAction;
        bool hasUIPermission = restoreSession.PermissionCancelBackup;

        // close connection
        progress.Disconnect();

        // show summary
        ShowSummary(BackupOperation.Restore, restoreSession.RestoreDefinition.BackupDefinition, restoreSession.WorkerState, new BackupSetTO[] { restoreSession.RestoreDefinition.RestoreBackupSet }, restoreSession.OverallBackupSummary, true);

        // fire event
        if (BackupFinished != null)
        {
            BackupFinished(documentModel.FileName);
        }

        cancelBackup.Fire(restoreSession.WorkerState == WorkerState.Disposing_Aborted);

        // destroy connection
        restoreSession.Dispose();
        sessionClient = null;

        if (backupFinishAction != BackupFinishAction.Nothing)
        {
            BackupFinishHandler timer = new BackupFinishHandler(MainWindow, backupFinishAction);
            Logger.Info("Start post restore action \"{1}\" in {0} seconds.", timer.GetFinishActionDelay(), timer.GetFinishActionName());

            postActionTimer = timer;

            // start timer, consider whether execute depends on permission settings and that backup execution was during user interaction
            timer.ExecuteFinishAction(hasUIPermission && IsUserInteractionAllowed);
        }
        else
        {
            postActionTimer = null;
        }
    }

    /// <summary>
    /// Connects to a backup session.
    /// </summary>
    /// <param name="sessionInfo">The session info.</param>
    public bool ConnectSession(SessionInfoTO sessionInfo)
    {
        ArgumentChecker.CheckNotNull(sessionInfo, "sessionInfo");

        // close old document
        if (this.CloseBackupFile(false) == false)
        {
            return false;
        }

        // open file
        if (this.OpenBackupFile(sessionInfo.Name, false) == false)
        {
            // Opens the definition named in the session info without switching page, leaving it in
            // Modifying.
            return false;
        }

        // for running sessions
        // -> connect session, update state, update pages, go to dispatcher
        // -> if we receive a disconnect event, close backup file, update state, go to normal backup page

        switch (sessionInfo.SessionState)
        {
            // An executing session is attached by comparing its type to the service interface,
            // which picks a backup or restore client. Any other type leaves the file open in
            // Modifying.
            case SessionState.Executing:
                if (sessionInfo.SessionType == typeof(IBackupSession))
                {
                    Logger.Info("Connecting to executing backup definition \"{0}\"", FileName);

                    this.CurrentBackupState = BackupState.Executing;

                    BackupSessionClient backupSessionClient = this.GetBackupSessionClient(sessionInfo.SessionId);

                    this.sessionClient = backupSessionClient;

                    // The run definition is prepared from the freshly loaded file, so
                    // OnBackupRunDefinitionChanged has local targets to copy into.
                    this.documentModel.PrepareBackupRunDefinition();
                    ServiceLocator.GetService<IBackupRunner>().Connect(backupSessionClient);
                }
                else if (sessionInfo.SessionType == typeof(IRestoreSession))
                {
                    Logger.Info("Connecting to restoring backup definition \"{0}\"", FileName);

                    this.CurrentBackupState = BackupState.Executing;

                    RestoreSessionClient restoreSessionClient = this.GetRestoreSessionClient(sessionInfo.SessionId);

                    this.sessionClient = restoreSessionClient;

                    this.documentModel.PrepareBackupRunDefinition();
                    ServiceLocator.GetService<IBackupRunner>().Connect(restoreSessionClient);
                }
                break;
            // Sessions in these states are not attached. The file stays open for editing and the
            // method still returns true.
            case SessionState.Init:
            case SessionState.Terminated:
            case SessionState.Disposing:
                // ignore this sessions (probably a too old lock that was not cleared)
                break;
        }

        return true;
    }

    /// <summary>
    /// Shows the summary of the given backup sets.
    /// </summary>
    /// <param name="backupSetDirectories">The backup set directories.</param>
    public bool ShowBackupSetsSummary(params string[] backupSetDirectories)
    {
        ArgumentChecker.CheckNotNull(backupSetDirectories, "backupSetDirectories");
        for (int i = 0; i < backupSetDirectories.Length; i++)
        {
            // The index is put into the argument name, so the error points to the null entry.
            ArgumentChecker.CheckNotNull(backupSetDirectories[i], "backupSetDirectories[" + i.ToString() + "]");
        }

        // we don't want to modify during backup execution
        if (CurrentBackupState == BackupState.Executing)
        {
            // Returns false while a run is executing, before any backup set is read.
            return false;
        }

        BackupSetTO[] backupSets = new BackupSetTO[backupSetDirectories.Length];

        // The overall state starts at success and only moves away from it. InProgress or Created
        // sets Aborted, even over an earlier Error. CompletedWithErrors or Failed sets Error only
        // while the state is still success and that set's summary lists errors. Example: [Failed
        // with 2 errors, InProgress] gives Error, then Aborted. [InProgress, Failed] stays
        // Aborted.
        WorkerState overallState = WorkerState.Disposing_Success;

        // get backup target sets
        for (int i = 0; i < backupSets.Length; i++)
        {
            try
            {
                // Any read failure shows a message when interaction is allowed and returns false.
                // Sets read before it are dropped.
                backupSets[i] = BackupSetTO.Read(backupSetDirectories[i], true, null);
            }
            catch(Exception)
            {
                if(IsUserInteractionAllowed)
                {
                    MessageBoxHelper.ShowErrorMessage(string.Format(GlobalStrings.ErrorCouldNotLoadBackupSet(), backupSetDirectories[i]));
                }

                return false;
            }

            // A set without a summary cannot be shown, so the whole request fails.
            if(backupSets[i] == null || backupSets[i].BackupSummary == null)
            {
                if(IsUserInteractionAllowed)
                {
                    MessageBoxHelper.ShowErrorMessage(string.Format(GlobalStrings.ErrorNoBackupSummaryFound(), backupSetDirectories[i]));
                }
                
                return false;
            }

            switch (backupSets[i].BackupStatus)
            {
                case BackupStatus.InProgress:
                case BackupStatus.Created:
                    overallState = WorkerState.Disposing_Aborted;
                    break;
                case BackupStatus.CompletedWithErrors:
                case BackupStatus.Failed:
                    if(overallState == WorkerState.Disposing_Success)
                    {
                        // A Failed or CompletedWithErrors set whose summary lists no errors still
                        // counts as success.
                        overallState = (backupSets[i].BackupSummary.BackupErrorsAsArray.Length == 0) ? WorkerState.Disposing_Success : WorkerState.Disposing_Error;
                    }
                    break;
            }
        }

        // The document model is replaced by a new definition carrying the summary title before the
        // summary is shown.
        documentModel.NewBackupDefinition(GlobalStrings.BackupSummaryTitle());

        // The summary gets an empty definition and no overall summary, and shows no delete notice.
        ShowSummary(BackupOperation.Backup, new BackupDefinitionTO(), overallState, backupSets, null, false);

        return true;
    }
    
    /// <summary>
    /// Shows the backup summary.
    /// </summary>
    /// <param name="backupDefinition">The backup definition.</param>
    /// <param name="backupSets">The backup sets.</param>
    /// <param name="showDeleteNotice">if set to <c>true</c> [show delete notice].</param>
    private void ShowSummary(BackupOperation backupOperation, BackupDefinitionTO backupDefinition, WorkerState overallState, BackupSetTO[] backupSets, BackupSummaryTO overallBackupSummary, bool showDeleteNotice)
    {
        ArgumentChecker.CheckNotNull(backupSets, "backupSets");

        // Called off the UI thread, the method reposts itself with the same arguments through
        // BeginInvoke and returns. The work then runs later on the UI thread. Failures while
        // posting are only logged.
        if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
        {
            try
            {
                // invoke delayed
                Application.Current.Dispatcher.BeginInvoke(new Action<BackupOperation, BackupDefinitionTO, WorkerState, BackupSetTO[], BackupSummaryTO, bool>(this.ShowSummary), backupOperation, backupDefinition, overallState, backupSets, overallBackupSummary, showDeleteNotice);
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error on invoking ShowSummary delayed.");
            }
        }
        else
        {
            // Finshed is set before the page switch. ReopenBackupFile accepts only this state.
            CurrentBackupState = BackupState.Finshed;

            // Logs the target directories quoted and joined with commas.
            Logger.Info("Showing backup summary for backup sets {0}", backupSets.Select(bs => bs.TargetDirectory).ToString(",", "\"{0}\""));

            // swith page
            switch (backupOperation)
            {
                case BackupOperation.Backup:
                    ServiceLocator.GetService<ISummaryView>().ShowSummary(backupDefinition, overallState, backupSets, overallBackupSummary, showDeleteNotice);
                    break;
                case BackupOperation.Restore:
                    // A restore summary uses only the first set; OnRestoreSessionClosed always
                    // passes exactly one.
                    ServiceLocator.GetService<ISummaryView>().ShowRestoreSummary(backupDefinition, overallState, backupSets[0], overallBackupSummary, showDeleteNotice);
                    break;
                case BackupOperation.None:
                default:
                    // None and any unknown operation throw.
                    throw new ArgumentOutOfRangeException("#=qSPPavbvdLlV3ISYESc1CiGCDjKzbUX33hQded7FzB7Y=");
            }
        }
    }

    /// <summary>
    /// Reopens the backup file.
    /// </summary>
    public bool ReopenBackupFile()
    {
        // check call
        if (CurrentBackupState != BackupState.Finshed)
        {
            // Only a finished run can be reopened; every other state returns false.
            return false;
        }

        Logger.Info("Reopen \"{0}\"", FileName);

        CurrentBackupState = BackupState.Modifying;

        // activate page
        pageController.ShowPage(BackupOverviewPage.NAME);

        // After a run the existing backup sets are reloaded, so the editor pages show the new
        // state on disk.
        documentModel.ReloadExistingBackupSets();

        // fire event
        if (BackupFileLoaded != null)
        {
            BackupFileLoaded(documentModel.FileName);
        }

        return true;
    }

    /// <summary>
    /// Execute backups in non gui mode.
    /// </summary>
    /// <param name="backupFileNames">The backup file names.</param>
    /// <param name="targetBackupSetNameForLast">The target backup set name for the last backup file name.</param>
    public void ExecuteScript(string[] backupFileNames, string targetBackupSetNameForLast = null)
    {
        // Only one batch can run at a time; a second call throws.
        if (this.IsScriptMode)
        {
            throw new IllegalStateException("Currently executing a batch process already!");
        }

        this.IsScriptMode = true;
        // Hands the file list and backup set name to ExecuteNonGuiControlMethod on a separate
        // thread and returns without waiting.
        ThreadExtension.StartSubThread<string[], string>(Thread.CurrentThread, "BatchExecuteControlThread", this.ExecuteNonGuiControlMethod, backupFileNames, targetBackupSetNameForLast);
    }

    private void ExecuteNonGuiControlMethod(string[] paramFileNames, string paramTargetBackupSetName)
    {
        try
        {
            // Captured so that UI work can be marshalled with Invoke, which blocks this thread
            // until the UI call returns.
            System.Windows.Threading.Dispatcher dispatcher = Application.Current.Dispatcher;

            ArgumentChecker.CheckNotNull(dispatcher, "Application.Current.Dispatcher");

            for (int i = 0; i < paramFileNames.Length; i++)
            {
                // IsScriptMode can change when this application should be closed, so be careful here
                if(this.IsScriptMode == false)
                {
                    // application is closed or backup should be halted
                    return;
                }

                // Reset before each file, so the wait below sees only this run's signal and not
                // one left from an earlier file.
                this.cancelBackup.Reset();

                // For files [a, b, c] and set name N, the calls are a(null, true), b(null, true),
                // c(N, false). A false result means the file did not load or the run did not
                // start, so the wait is skipped and the loop moves on.
                if ((bool)dispatcher.Invoke(new Func<string, string, bool, bool>(this.OpenBackupFileAndExecuteBackup), paramFileNames[i], i == paramFileNames.Length - 1 ? paramTargetBackupSetName : null, i < paramFileNames.Length - 1))
                {
                    // wait for execution finished
                    bool cancel = this.cancelBackup.WaitForTrigger(false);
                    
                    // An aborted run sets exit code 4 and stops the batch; the remaining files are
                    // not run.
                    if (cancel)
                    {
                        // cancel backup
                        Program.SetExitCode(4);
                        break;
                    }

                    if(this.IsScriptMode == false)
                    {
                        // application should close, halting or user closed the application
                        return;
                    }

                    // close backup file
                    if (!dispatcher.Invoke(new Func<bool>(this.CloseBackupFile)))
                    {
                        // The throw is caught below, which logs it and sets exit code 13.
                        throw new IllegalStateException("Could not close backup.");
                    }
                }
            }
        }
        catch (Exception e)
        {
            Logger.Exception(e, "An error occurred while executing batch mode:");

            Program.SetExitCode(13);
        }
        finally
        {
            // Cleared on every path, so a new batch can start and the IsScriptMode checks in other
            // methods go back to interactive behaviour.
            this.IsScriptMode = false;

            // The application closes itself at the end of a batch only in suppressed mode.
            if(Program.GetSuppressed())
            {
                // get post action
                BackupFinishHandler actionTimer = this.postActionTimer;

                // A pending finish action is told to close the application once it has run.
                if (actionTimer != null)
                {
                    // stop timer
                    actionTimer.SetCloseAfterAction(true);
                }

                // check whether post action is already done
                if (actionTimer == null || actionTimer.IsActionDone())
                {
                    // manually close application
                    Logger.Info("Close application");
                    // If no action was started, or the started one has already finished, a Close
                    // action is created and run at once with false.
                    actionTimer = new BackupFinishHandler(this.MainWindow, BackupFinishAction.Close);
                    actionTimer.ExecuteFinishAction(false);
                }
            }
        }
    }

    /// <summary>
    /// Saves the backup file.
    /// </summary>
    public bool SaveBackupFile()
    {
        // Pages are validated with messages shown first. A document that was never saved then goes
        // through the Save As dialog.
        if(ValidatePages(true) == false)
        {
            return false;
        }

        if (FileName == null)
        {
            return SaveAsBackupFile();
        }
        else
        {
            return SaveAsBackupFile(FileName);
        }
    }

    /// <summary>
    /// Writes the backup definition to the file and hands its scheduling to the service.
    /// </summary>
    private bool SaveAsBackupFile(string fileName)
    {
        // The old name is captured before the save changes FileName, so BackupFileCreated receives
        // both names. The old name is null for a never-saved document.
        string oldFileName = FileName;
        try
        {
            // The definition file is written before the schedule. If the scheduler step throws,
            // the file stays written but the method still returns false.
            documentModel.SaveBackupDefinition(fileName);
            ServiceLocator.GetService<IScheduleEditor>().SaveToScheduler(fileName);
        }
        catch (Exception e)
        {
            Logger.Exception(e, "Could not save backup definition \"{0}\"", fileName);
            if (IsUserInteractionAllowed)
            {
                MessageBoxHelper.ShowErrorMessage(e, ErrorMessages.GetResourceManager(), false);
            }
            return false;
        }

        UpdateTitle();
        BackupFileCreated?.Invoke(oldFileName, fileName);
        return true;
    }

    /// <summary>
    /// The current page is checked first, with messages as requested. Then each listed page is
    /// checked silently, and only a failing page is shown and checked again with messages. The
    /// first page that still fails stops the check.
    /// </summary>
    private bool ValidatePages(bool showMessage)
    {
        if (pageController.CurrentPage != null && pageController.CurrentPage.ValidatePage(showMessage) == false)
        {
            return false;
        }

        foreach (string pageName in PAGES_TO_VALIDATE)
        {
            // validate without message
            if (pageController.GetPage(pageName).ValidatePage(false) == false)
            {
                // show page
                pageController.ShowPage(pageName);

                // validate with message
                if (pageController.GetPage(pageName).ValidatePage(showMessage) == false)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Saves the backup file under a new name.
    /// </summary>
    public bool SaveAsBackupFile()
    {
        if (ValidatePages(true) == false)
        {
            return false;
        }

        SaveFileDialog saveFileDlg = new SaveFileDialog();
        saveFileDlg.DefaultExt = "hbd";
        saveFileDlg.Filter = GlobalStrings.BackupDefinitionFileFilter();
        // The initial folder is the current file's folder, or else the definition's target
        // directory. A folder that does not exist is replaced by null, so the dialog picks its
        // own.
        if(string.IsNullOrEmpty(documentModel.FileName) == false)
        {
            saveFileDlg.InitialDirectory = PathUtilities.GetParentPath(documentModel.FileName, false);
        }
        else if(string.IsNullOrEmpty(documentModel.BackupDefinition.TargetDirectory) == false)
        {
            saveFileDlg.InitialDirectory = documentModel.BackupDefinition.TargetDirectory;
        }

        // check initial directory
        if(FileSystem.Instance.DirectoryExists(saveFileDlg.InitialDirectory) == false)
        {
            saveFileDlg.InitialDirectory = null;
        }

        if (saveFileDlg.ShowDialog(MainWindow).Value)
        {
            return SaveAsBackupFile(saveFileDlg.FileName);
        }

        return false;
    }

    /// <summary>
    /// Closes the backup file.
    /// </summary>
    public bool CloseBackupFile()
    {
        // The public no-argument close returns to the home page. The batch thread calls it through
        // the dispatcher after each finished run.
        return this.CloseBackupFile(true);
    }

    /// <summary>
    /// Guards against re-entry: a close requested while another close is running returns true at
    /// once and does nothing. The flag is cleared in the finally block.
    /// </summary>
    private bool isClosing = false;

    /// <summary>
    /// Closes the backup file.
    /// </summary>
    /// <param name="showMainPage">if set to <c>true</c> [show main page].</param>
    public bool CloseBackupFile(bool showMainPage)
    {
        if (this.isClosing)
        {
            // already in progress
            return true;
        }

        try
        {
            this.isClosing = true;

            // Captured before the model is closed, so BackupClosed reports the file that was open.
            string beforeClosingFilename = this.FileName;

            // check if we need to cancel/stop current running operation
            switch (this.CurrentBackupState)
            {
                case BackupState.None:
                    // With nothing open the method returns true, with no page switch and no event.
                    return true;
                case BackupState.Modifying:
                case BackupState.Finshed:
                    Logger.Info("Closing current backup \"{0}\"", beforeClosingFilename);
                    // The prompt appears only outside script mode and only when there are unsaved
                    // changes. The result defaults to Action, so when interaction is not allowed
                    // the changes are saved without asking.
                    if(this.IsScriptMode == false && this.documentModel.HasChangedSinceLastSave)
                    {
                        // ask whether to save file
                        MessageBoxButton result = MessageBoxButton.Action;

                        if (IsUserInteractionAllowed)
                        {
                            Logger.Info("Detected changes in current backup \"{0}\" - ask user to continue.", this.FileName);

                            result = MessageBoxHelper.Show2ActionCancelMessage(
                                MessageBoxType.Question,
                                null,
                                GlobalStrings.QuestionUnsavedChangesOnClose(),
                                GlobalStrings.QuestionUnsavedChangesOnCloseSave(),
                                GlobalStrings.QuestionUnsavedChangesOnCloseDiscard(),
                                this.NiceFileName);

                            if (result == MessageBoxButton.Cancel)
                            {
                                return false;
                            }
                        }

                        // A failed save, including failed validation or a cancelled Save As dialog
                        // for a new document, stops the close.
                        if (result == MessageBoxButton.Action)
                        {
                            // save backup
                            if (SaveBackupFile() == false)
                            {
                                return false;
                            }
                        }
                    }
                    break;
                case BackupState.Executing:
                    Logger.Info("Closing current backup \"{0}\"", beforeClosingFilename);

                    bool requestedCancel = false;
                    // Outside script mode the progress runner asks the user. Its out value tells
                    // whether the user chose to cancel the run. Script mode skips the question and
                    // leaves requestedCancel false.
                    if(this.IsScriptMode == false && !ServiceLocator.GetService<IBackupRunner>().RequestCloseBackup(out requestedCancel))
                    {
                        Logger.Info("Cannot close current running backup \"{0}\" (user denied abort)", this.FileName);
                        return false;
                    }
                    else
                    {
                        // abort backup
                        if (Program.GetSuppressed())
                        {
                            // In silent mode the process exit code is set to 3 and the session is
                            // left as it is.
                            Environment.ExitCode = 3;
                            Logger.Info("Closing backup while running in silent mode.");
                        }
                        else if (requestedCancel)
                        {
                            // Aborts the run; the session's own close callback follows later.
                            this.StopBackup();
                        }
                        else
                        {
                            // Otherwise the controller detaches from the running session without
                            // aborting it, disposes its client and sets exit code 3.
                            IBackupRunner progress = this.ServiceLocator.GetService<IBackupRunner>();

                            // close running session
                            if (this.sessionClient != null)
                            {
                                progress.Disconnect();
                                this.sessionClient.Dispose();
                                this.sessionClient = null;

                                // user continue working
                                Environment.ExitCode = 3;
                                Logger.Info("Closing backup while running.");
                            }
                        }
                    }
                    break;
                default:
                    // An unknown state refuses to close.
                    return false;
            }

            // close document
            bool closed = this.documentModel.CloseBackupDefinition();

            // If the model refuses to close, the state and page stay unchanged.
            if (closed == false)
            {
                Logger.Warn("Cannot close current backup \"{0}\" (closing model failed)", this.FileName);
                return false;
            }

            // set state
            this.CurrentBackupState = BackupState.None;

            // activate page
            if (showMainPage)
            {
                Logger.Debug("Navigate to home page");
                this.pageController.ShowPage(HomePage.NAME);
            }

            // fire event
            if (this.BackupClosed != null)
            {
                this.BackupClosed(beforeClosingFilename);
            }

            // return
            return true;
        }
        finally
        {
            // Runs on every return path, including the early ones inside the switch.
            this.isClosing = false;
        }
    }

    /// <summary>
    /// Sends any of the three Disposing states to OnBackupSessionClosed, matching the handler
    /// attached in GetBackupSessionClient.
    /// </summary>
    private void OnBackupSessionWorkerStateChanged(IWorkerSession sender, WorkerState state)
    {
        switch (state)
        {
            case WorkerState.Disposing_Error:
            case WorkerState.Disposing_Aborted:
            case WorkerState.Disposing_Success:
                this.OnBackupSessionClosed((BackupSessionClient)sender);
                break;
        }
    }

    /// <summary>
    /// Attached in GetRestoreSessionClient. Any of the three Disposing states sends the restore
    /// client to OnRestoreSessionClosed.
    /// </summary>
    private void OnRestoreSessionWorkerStateChanged(IWorkerSession sender, WorkerState state)
    {
        switch (state)
        {
            case WorkerState.Disposing_Error:
            case WorkerState.Disposing_Aborted:
            case WorkerState.Disposing_Success:
                this.OnRestoreSessionClosed((RestoreSessionClient)sender);
                break;
        }
    }
    #endregion
}
