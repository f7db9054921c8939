using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.ServiceModel;

using GardeNo.Net;
using GardeNo.States;
using GardeNo.Utilities;
using GardeNo.Logging;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Options;

namespace GardeNo.HardlinkBackup.Engine.Service
{
  /// <summary>
  /// The client endpoint of the two way WCF channel.
  /// </summary>
  [CallbackBehavior( ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true )]
  public class HardlinkBackupClientSession : IHardlinkBackupSession, IHardlinkSessionClient, IDisposable
  {
    #region Members: Static c'tor and Daemon

    private readonly string sessionId;
    private readonly string userName;
    private IHardlinkBackupSessionService sessionService;

    #endregion
    #region Members: Instance

    private BackupSessionState sessionState;
    private readonly ErrorProtocol errorProtocol = new ErrorProtocol( int.MaxValue - 1 );
    private WorkerState workerState;
    private readonly MutableBooleanState cancelEnabledState = new MutableBooleanState( true ); // Remember. Default is ok, for security reasons.
    private BackupFinishAction finishAction;
    private BackupRunDefinitionTO runDefinition;
    private BackupRestoreDefinitionTO restoreDefinition;
    private BackupSummaryTO backupSummary;
    private DateTime startTime = DateTime.MinValue;
    private BackupSetTO[] targetBackupSets;
    private Exception failedError;
    private BackupOperation operation;

    #endregion
    #region Construct > Dispose

    /// <summary>
    /// Start a new backup session.
    /// </summary>
    public HardlinkBackupClientSession( BackupOperation backupOperation )
    {
      // Creates the service proxy via the singel channel factory.
      sessionService = ClientServiceAccessor.CreateHardlinkBackupSessionService( this );
      // Callback duplex session...
      userName = Environment.UserName;
      sessionId = sessionService.CreateBackupSession( userName, Process.GetCurrentProcess().Id );
      // ...waiting for callback.

      this.operation = backupOperation;
    }

    /// <summary>
    /// Get exsisting backup session.
    /// </summary>
    public HardlinkBackupClientSession( BackupSessionInfoTO backupSessionInfo )
    {
      ArgumentChecker.CheckNotNull( backupSessionInfo, p.ej( -756685665 ) );
      sessionService = ClientServiceAccessor.CreateHardlinkBackupSessionService( this );

      sessionId = backupSessionInfo.SessionId;
      userName = backupSessionInfo.BackupUserName;

      try
      {
        workerState = sessionService.GetBackupWorkerState( sessionId );
        finishAction = sessionService.GetBackupBackupFinishAction( sessionId );
      }
      catch {
        workerState = WorkerState.Failed; // Failed
      }

      if ( workerState != WorkerState.Failed )
      {
        targetBackupSets = new BackupSetTO[ BackupRunDefinition.BackupTargets.Count ];
        startTime = DateTime.Now;

        for ( int i = 0; i < BackupRunDefinition.BackupTargets.Count; i++ ) {
          targetBackupSets[i] = BackupRunDefinition.BackupTargets[ i ].BackupSet;
        }

        cancelEnabledState.SetValue( PermissionCancelBackup ); // Remember. Default is ok, for security reasons.

        // Get current CancelEnabled boolean state.
        ( ( IHardlinkSessionClient )this ).CancelEnabledChanged( sessionService.GetCancelEnabled( sessionId ) );
        // Callback duplex session...
        sessionService.ConnectBackupSession( sessionId );
        // ...waiting for callback.
      }
    }

    /// <summary>
    /// Gets called when a backup has been executed and before the execution of the finish action.
    /// The backup client session object is usable in the callback event.
    /// </summary>
    public event Action<HardlinkBackupClientSession> BackupExecuted;

    /// <summary>
    /// Gets called when the state of the backup session object changes.
    /// </summary>
    public event Action<HardlinkBackupClientSession> BackupFinished;

    /// <summary>
    /// Gets called when the target backup set of the backup session object changes
    /// </summary>
    public event Action<HardlinkBackupClientSession, int /* backup set position */, BackupSetTO /* backup set */> TargetBackupSetChanged;

    /// <summary>
    /// Get called to try to reconnect to the service when a client session method throws a CommunicationException.
    /// </summary>
    public Func<bool> TryReconnectToService { get; set; }

    /// <summary>
    /// Dispose/cleanup of the duplex session.
    /// </summary>
    ~HardlinkBackupClientSession() {
      try {
        Dispose();
      }
      catch {
      }
    }

    /// <summary>
    /// Dispose/cleanup of the duplex session.
    /// </summary>
    public void Dispose()
    {
      if ( sessionService != null )
      {
        if ( sessionState == BackupSessionState.Finished ||
             sessionState == BackupSessionState.Failed ) {
          // Synchronous processing!
          sessionService.DisconnectBackupSession( sessionId );
        }
      }
      sessionService = null;

      BackupExecuted = null;
      BackupFinished = null;

      TargetBackupSetChanged = null;

      TryReconnectToService = null;
    }

    /// <summary>
    /// Cleanup after backup finished or failed. You must remember to call this function after the work is finished or failed!
    /// Do not callign this function can result in memory leaks!!!
    /// </summary>
    public void Close() {
      if ( sessionService != null ) {
        try {
          sessionService.DisconnectBackupSession( sessionId );
        }
        catch {
        }
      }
    }

    #endregion
    #region Properties: Static

    /// <summary>
    /// Gets the session id of the session client.
    /// </summary>
    public string BackupSessionId {
      get { return sessionId; }
    }

    /// <summary>
    /// Gets the user name string of the session client.
    /// </summary>
    public string BackupUserName {
      get { return userName; }
    }

    /// <summary>
    /// Gets the IServiceSession wcf service interface
    /// </summary>
    public IHardlinkBackupSessionService BackupClientSessionService {
      get { return sessionService; }
    }

    #endregion
    #region Properties: Dynamic

    /// <summary>
    /// Gets the session state of the backup session.
    /// </summary>
    public BackupSessionState BackupSessionState {
      get { return sessionState; }
    }

    /// <summary>
    /// Gets the boolean state telling whether the backup can be canceled.
    /// </summary>
    public MutableBooleanState CancelEnabledBooleanState {
      get { return cancelEnabledState; }
    }

    /// <summary>
    /// Describes what to do after backup
    /// </summary>
    public BackupFinishAction BackupFinishAction
    {
      get {
        if ( workerState == WorkerState.Failed ) {
          // State FAILED.
          return BackupFinishAction.Nothing;
        }
        return finishAction;
      }
      set
      {
        if ( workerState == WorkerState.Failed ) {
          // State FAILED.
          return;
        }

        try
        {
          finishAction = value;
          sessionService.SetBackupBackupFinishAction( sessionId, value );
        }
        catch ( FaultException<ExceptionFault> e ) {
          throw e.Detail.Exception;
        }
      }
    }

    /// <summary>
    /// Backup is cancelable?
    /// </summary>
    public bool CancelEnabled
    {
      get { return cancelEnabledState.Value; }
    }

    /// <summary>
    /// The backup summary of the backup process. Nulls if the backup is not started yet or running.
    /// </summary>
    public BackupSummaryTO BackupSummary {
      get { return backupSummary; }
    }

    /// <summary>
    /// Gets the resulting backup sets of the backup run from color markers.
    /// </summary>
    public BackupSetTO[] TargetBackupSets {
      get { return targetBackupSets; }
    }

    /// <summary>
    /// The marked backup set info.
    /// </summary>
    public MarkedBackupSetInfo[] MarkedBackupSetInfo
    {
      get {
        if ( restoreDefinition != null ) {
          return new MarkedBackupSetInfo[] {
            new MarkedBackupSetInfo( restoreDefinition.RestoreBackupSet.TargetDirectory, restoreDefinition.RestoreBackupSet, true, true )
          };
        }
        BackupRunDefinitionTO backupRunDefinition = BackupRunDefinition;
        if ( backupRunDefinition != null ) {
          return backupRunDefinition.AllMarkedBackupSetInfos;
        }
        return new MarkedBackupSetInfo[ 0 ];
      }
    }

    public bool PermissionCancelBackup {
      get { return userName.Equals( Environment.UserName, StringComparison.InvariantCultureIgnoreCase ); }
    }

    #endregion
    #region IBackupClientSession Members

    /// <summary>
    /// The working state of the backup client session.
    /// </summary>
    void IHardlinkSessionClient.BackupSessionStateChanged( BackupSessionState e )
    {
      if ( sessionService == null ) {
        return;
      }

      // Update session state.
      sessionState = e;

      switch ( e )
      {
        case BackupSessionState.Executing:
          workerState = WorkerState.Running;

          if ( BackupExecuted != null ) {
            ThreadExtension.StartSubThread( Thread.CurrentThread, p.ej( -756685593 ), BackupExecuted, this );
          }
          break;

        case BackupSessionState.Finished:
          try {
            workerState = sessionService.GetBackupWorkerState( sessionId );
            backupSummary = sessionService.GetBackupSummary( sessionId, false );
          }
          catch ( Exception exception ) {
            if ( exception is FaultException<ExceptionFault> ) {
              exception = ( ( FaultException<ExceptionFault> )exception ).Detail.Exception;
            }
            Logger.Exception( exception, p.ej( -756685602 ), e );
            if ( backupSummary == null ) {
              backupSummary = new BackupSummaryTO();
            }
          }
          backupSummary.UpdateFrom( errorProtocol, true );

          startTime = DateTime.MinValue; // The backup is finished -> clear the starttime.

          if ( BackupFinished != null ) {
            ThreadExtension.StartSubThread( Thread.CurrentThread, p.ej( -756685809 ), BackupFinished, this );
          }
          break;
      }
    }

    void IHardlinkSessionClient.RecordErrorEntry( ErrorEntry e )
    {
      if ( sessionService == null ) {
        return;
      }

      errorProtocol.Add( e );
    }

    void IHardlinkSessionClient.CancelEnabledChanged( bool e )
    {
      if ( sessionService == null ) {
        return;
      }

      if ( PermissionCancelBackup ) {
        // Only the user has the permission to change the cancel enable state.
        cancelEnabledState.SetValue( e );
      }
    }

    void IHardlinkSessionClient.BackupFinishActionChanged( BackupFinishAction e )
    {
      if ( sessionService == null ) {
        return;
      }

      lock ( this ) {
        finishAction = e;
      }
    }

    void IHardlinkSessionClient.TargetBackupSetChanged( int backupSetPosition, BackupSetTO backupSet )
    {
      Logger.Info( p.ej( -756685722 ), backupSetPosition );

      if ( targetBackupSets != null && backupSetPosition >= 0 && backupSetPosition < targetBackupSets.Length ) {
        targetBackupSets[ backupSetPosition ] = backupSet;

        if ( TargetBackupSetChanged != null ) {
          ThreadExtension.StartSubThread( Thread.CurrentThread, p.ej( -756684884 ), TargetBackupSetChanged, this, backupSetPosition, backupSet );
        }
      }
    }

    #endregion
    #region IHardlinkBackupClientSession Members

    /// <summary>
    /// Get the operation type of the backup session: backup or restore.
    /// </summary>
    public BackupOperation BackupOperation {
      get {
        if ( operation == BackupOperation.None ) {
          return BackupClientSessionService.GetLastBackupOperation( sessionId );
        }
        return operation;
      }
    }

    /// <summary>
    /// Gets the process id of the session client.
    /// </summary>
    public int ClientProcessId
    {
      get
      {
        try {
          return sessionService.GetClientProcessId( sessionId );
        }
        catch ( FaultException<ExceptionFault> e ) {
          throw e.Detail.Exception;
        }
      }
    }

    /// <summary>
    /// Gets the username of the session client.
    /// </summary>
    public string Username
    {
      get
      {
        try {
          return sessionService.GetUsername( sessionId );
        }
        catch ( FaultException<ExceptionFault> e ) {
          throw e.Detail.Exception;
        }
      }
    }

    public BackupDefinitionTO BackupDefinition {
      get {
        if ( RestoreDefinition != null ) {
          return RestoreDefinition.BackupDefinition;
        }
        return BackupRunDefinition.BackupDefinition;
      }
    }

    /// <summary>
    /// Gets the restore definition to process.
    /// </summary>
    public BackupRestoreDefinitionTO RestoreDefinition {
      get {
        return restoreDefinition;  // Initialized via RestoreBackup(...).
      }
    }

    public BackupRunDefinitionTO BackupRunDefinition {
      get {
        if ( runDefinition == null ) // Initialized at first time get.
        {
          try {
            runDefinition = sessionService.GetBackupRunDefinition( sessionId );
          }
          catch ( FaultException<ExceptionFault> e ) {
            throw e.Detail.Exception;
          }
        }
        return runDefinition;
      }
    }

    /// <summary>
    /// Set the credentials of the network user who runs the backup or restore.
    /// </summary>
    public void SetBackupUserCredentials( string username, string domainname, string passwd )
    {
      try {
        sessionService.SetBackupUserCredentials( sessionId, username, domainname, passwd );
      }
      catch ( FaultException<ExceptionFault> e ) {
        throw e.Detail.Exception;
      }
    }

    /// <summary>
    /// Execute the backup.
    /// </summary>
    public void ExecuteBackup( BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings )
    {
      try {
        // Prepare client session.
        targetBackupSets = new BackupSetTO[ backupRunDefinition.BackupTargets.Count ];
        workerState = default( WorkerState );
        finishAction = backupRunDefinition.BackupDefinition.BackupOptions.FinishAction;
        operation = BackupOperation.Backup;
        startTime = DateTime.Now; // Prepare for getting summary start time when Finished.
        runDefinition = null;
        restoreDefinition = null;

        for ( int i = 0; i < backupRunDefinition.BackupTargets.Count; i++ ) {
          targetBackupSets[ i ] = backupRunDefinition.BackupTargets[ i ].BackupSet;
        }

        errorProtocol.Threshold = backupSettings.MaxErrorsThreshold;

        cancelEnabledState.SetValue( PermissionCancelBackup ); // Remember. Default is ok, for security reasons.

        // Execute backup.
        sessionService.ExecuteBackup( sessionId, backupRunDefinition, backupSettings );
      }
      catch ( FaultException<ExceptionFault> e ) {
        throw e.Detail.Exception;
      }
      catch ( Exception exception ) {
        Logger.Exception( exception, null );
        SetFailed( exception );
      }
    }

    /// <summary>
    /// Execute the restore.
    /// </summary>
    public void RestoreBackup( BackupRestoreDefinitionTO backupRestoreDefinition, BackupSettingsTO backupSettings )
    {
      try {
        // Prepare client session.
        targetBackupSets = new BackupSetTO[] { backupRestoreDefinition.RestoreBackupSet }; // Important for BackupSetChanged event.
        workerState = default( WorkerState );
        finishAction = backupRestoreDefinition.BackupDefinition.BackupOptions.FinishAction;
        operation = BackupOperation.Restore;
        startTime = DateTime.Now; // Prepare for getting summary start time when Finished.
        runDefinition = null;
        restoreDefinition = backupRestoreDefinition;

        errorProtocol.Threshold = backupSettings.MaxErrorsThreshold;

        cancelEnabledState.SetValue( PermissionCancelBackup ); // Remember. Default is ok, for security reasons.

        // Execute restore.
        sessionService.RestoreBackup( sessionId, backupRestoreDefinition, backupSettings );
      }
      catch ( FaultException<ExceptionFault> e ) {
        throw e.Detail.Exception;
      }
      catch ( Exception exception ) {
        Logger.Exception( exception, null );
        SetFailed( exception );
      }
    }

    /// <summary>
    /// Pause/suspend the execution of the backup.
    /// </summary>
    public void PauseExecution() {
      sessionService.PauseExecution( sessionId );
    }

    /// <summary>
    /// Resume/continue the execution of the backup.
    /// </summary>
    public void ResumeExecution() {
      sessionService.ResumeExecution( sessionId );
    }

    /// <summary>
    /// Gets the failed state error.
    /// </summary>
    public Exception FailedError {
      get { return failedError; }
    }

    /// <summary>
    /// Gets the backup worker state.
    /// </summary>
    public WorkerState BackupWorkerState {
      get { return workerState; }
    }

    private void SetFailed( Exception fault ) {
      // Update session state.
      sessionState = BackupSessionState.Failed;

      failedError = fault;
      workerState = WorkerState.Failed;
      backupSummary = new BackupSummaryTO();
      backupSummary.UpdateFrom( errorProtocol, true );
      runDefinition = null;

      if ( startTime != DateTime.MinValue ) {
        backupSummary.StartTime = startTime;
        backupSummary.EndTime = DateTime.Now;
      }

      if ( BackupFinished != null ) {
        ThreadExtension.StartSubThread( Thread.CurrentThread, p.ej( -756685809 ), BackupFinished, this );
      }
    }

    public TInfoType QueryBackupStatusInfo<TInfoType>() where TInfoType : WorkerStatusInfo {
      byte[] status = QueryBackupStatusInfo();
      if ( status == null ) {
        return default( TInfoType );
      }
      MemoryStream memoryStream = new MemoryStream( status );
      BinaryFormatter formatter = new BinaryFormatter();
      return ( TInfoType )formatter.Deserialize( memoryStream );
    }

    /// <summary>
    /// Queries the serialized status info of the running backup.
    /// </summary>
    /// <returns>The serialized status info or null.</returns>
    public byte[] QueryBackupStatusInfo()
    {
      try {
        return sessionService.QueryStatusInfo( sessionId );
      }
      catch ( FaultException<ExceptionFault> e ) {
        throw e.Detail.Exception;
      }
      catch ( CommunicationException commEx ) {
        // Session killed.
        if ( TryReconnectToService != null ) {
          TryReconnectToService();
        }
        SetFailed( commEx );
        throw commEx;
      }
    }

    /// <summary>
    /// Abort the execution of the backup and finish the operation.
    /// </summary>
    public void Abort( bool fail, string abortReason )
    {
      try {
        sessionService.AbortBackup( sessionId, fail, abortReason );
      }
      catch ( FaultException<ExceptionFault> e ) {
        throw e.Detail.Exception;
      }
      catch ( CommunicationException ) {
        // Ignore, session is gone...
      }
    }

    /// <summary>
    /// Gets the summary of the backup.
    /// </summary>
    public BackupSummaryTO GetBackupSummary( bool includeErrors )
    {
      try {
        return sessionService.GetBackupSummary( sessionId, includeErrors );
      }
      catch ( FaultException<ExceptionFault> e ) {
        throw e.Detail.Exception;
      }
    }

    #endregion
  }
}
