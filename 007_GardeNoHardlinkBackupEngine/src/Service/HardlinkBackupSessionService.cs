/*
 * Hosts backup sessions behind a duplex WCF service. A client creates a session and receives an id
 * string, then passes that id to every other call; each call resolves the id to a
 * HardlinkBackupSession and forwards the request to it. All sessions sit in one dictionary shared
 * by concurrent calls on a single service instance, so every read or write of it happens under a
 * lock on the service object. Client callback channels are taken from the current operation
 * context on create, connect and disconnect, and handed to the session. A session leaves the
 * dictionary through CloseBackupSession, which a client calls, the session calls through its close
 * action, or Dispose calls after aborting whatever remains.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using GardeNo.Logging;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Service
{
   /// <summary>
   /// One instance serves all clients and calls may run in parallel, which is why the session
   /// dictionary is guarded by lock(this) throughout.
   /// </summary>
   [ServiceBehavior(
      InstanceContextMode = InstanceContextMode.Single,
      ConcurrencyMode = ConcurrencyMode.Multiple,
      UseSynchronizationContext = false,
      IncludeExceptionDetailInFaults = true)]
   public class HardlinkBackupSessionService : IHardlinkBackupSessionService, IDisposable
   {
      #region Fields

      /// <summary>
      /// Maps the zero-padded session id to its session and is only touched inside lock(this).
      /// </summary>
      private readonly Dictionary<string, HardlinkBackupSession> _backupSessions = new Dictionary<string, HardlinkBackupSession>();
      /// <summary>
      /// Next id to hand out; because it starts at 1, the first session gets "00001".
      /// </summary>
      private uint _sessionIdCounter = 1;

      #endregion

      /// <summary>
      /// Dispose all still open backup sessions.
      /// </summary>
      public void Dispose()
      {
         // Works on a copied array of ids, so sessions can be removed from the dictionary while
         // looping.
         string[] ids = GetAllBackupSessionIds();

         foreach (string id in ids)
         {
            try
            {
               // Aborts with fail set to true before closing, because CloseBackupSession leaves a
               // session in the Executing state in place and only removes and disposes sessions in
               // other states.
               AbortBackup(id, true, "Dispose method called");

               this.CloseBackupSession(id);
            }
            catch (ArgumentException)
            {
               // skip this problems since it means that the session was not found
            }
            catch (Exception e)
            {
               // Any other failure from the abort is logged and the close is still attempted, so
               // one session cannot keep the rest from being cleaned up.
               Logger.Exception(e, "HardlinkBackupSessionService: error occurred aborting backup session operation: {0}.", e);

               // Errors from this second close are swallowed so the loop goes on with the next id.
               try // try to close anyway
               {
                  this.CloseBackupSession(id);
               }
               catch { }
            }
         }
      }

      #region session methods

      /// <summary>
      /// Allocates the next id and registers a session bound to the calling client's callback
      /// channel. It must run inside a service operation, because the channel comes from
      /// OperationContext.Current.
      /// </summary>
      public string CreateBackupSession(string username, int clientProcessId)
      {
         string sessionId;

         // Formatting the id, adding the entry and advancing the counter happen under one lock, so
         // two concurrent callers cannot receive the same id.
         lock (this)
         {
            // Pads to at least five digits: a counter of 7 gives "00007" and 123456 gives
            // "123456".
            sessionId = _sessionIdCounter.ToString("00000");

            Logger.Info("CreateBackupSession with sessionId={0}, username={1}, clientProcessId={2}.", sessionId, username, clientProcessId);

            IHardlinkSessionClient callbackClient = OperationContext.Current.GetCallbackChannel<IHardlinkSessionClient>();
            // The session receives a close action that calls CloseBackupSession with its own id,
            // so it can remove itself from the dictionary later.
            var backupSession = new HardlinkBackupSession(clientProcessId, username, callbackClient, () => CloseBackupSession(sessionId));

            // Add a new backup session
            _backupSessions.Add(sessionId, backupSession);
            // Advances only after Add succeeds, so a throwing Add leaves the counter unchanged.
            _sessionIdCounter++;
         }

         return sessionId;
      }

      /// <summary>
      /// Adds the caller's callback channel to an existing session so several clients can follow
      /// one session. An unknown id throws ArgumentException back to the caller.
      /// </summary>
      public void ConnectBackupSession(string sessionId)
      {
         // get the current client
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         IHardlinkSessionClient callbackClient = OperationContext.Current.GetCallbackChannel<IHardlinkSessionClient>();

         Logger.Info("ConnectBackupSession with sessionId={0} callback={1}.", sessionId, callbackClient);

         backupSession.AttachCallback(callbackClient);
      }

      /// <summary>
      /// Counterpart of ConnectBackupSession that removes the caller's channel. Unlike connect,
      /// every error here, including an unknown id, is only logged and never thrown.
      /// </summary>
      public void DisconnectBackupSession(string sessionId)
      {
         try
         {
            // get the current client
            HardlinkBackupSession backupSession = GetBackupSession(sessionId);
            IHardlinkSessionClient callbackClient = OperationContext.Current.GetCallbackChannel<IHardlinkSessionClient>();

            Logger.Info("DisconnectBackupSession with sessionId={0} callback={1}.", sessionId, callbackClient);

            backupSession.RemoveCallback(callbackClient);
         }
         catch (Exception e)
         {
            // Throwing exceptions from Dispose or Close will interfere with proper cleanup by the system.
            Logger.Exception(LogLevel.Error, e, "HardlinkBackupSessionService: disconnect backup session call failed for proper id={0}.", sessionId);
         }
      }

      /// <summary>
      /// Get all ids for the existing backup sessions.
      /// </summary>
      /// <returns>All id for exiting server session objects.</returns>
      public string[] GetAllBackupSessionIds()
      {
         string[] backupSessionIds;

         lock (this)
         {
            // Copies the keys into a new array under the lock, so callers can iterate it while
            // sessions are added or removed. With no sessions the result is an empty array.
            backupSessionIds = new string[this._backupSessions.Count];
            _backupSessions.Keys.CopyTo(backupSessionIds, 0);
         }

         return backupSessionIds;
      }

      /// <summary>
      /// Get all BackupSessionInfos for the existing backup sessions.
      /// </summary>
      public BackupSessionInfoTO[] GetAllBackupSessionInfos()
      {
         // The lock is held for the whole loop so no session can be closed between reading the id
         // list and looking up each id. The nested locks taken by the helper calls are re-entrant
         // on the same thread.
         lock (this)
         {
            string[] backupSessionIds = GetAllBackupSessionIds();
            var backupStatusInfos = new BackupSessionInfoTO[backupSessionIds.Length];

            for (int i = 0; i < backupStatusInfos.Length; 
               i++)
            {
               // Because the lock is still held, this lookup finds every id from the snapshot and
               // does not throw.
               HardlinkBackupSession backupSession = GetBackupSession(backupSessionIds[i]);
               backupStatusInfos[i] = new BackupSessionInfoTO
                                         {
                                            SessionId = backupSessionIds[i],
                                            BackupOperation = backupSession.BackupOperation,
                                            SessionState = backupSession.BackupSessionState,
                                            BackupUserName = backupSession.Username,
                                            StartTime = backupSession.StartTime,
                                            FileName = backupSession.BackupDefinitionFilename,
                                            Progress = backupSession.CurrentProgress
                                         };

            }

            return backupStatusInfos;
         }
      }

      /// <summary>
      /// Returns info for the first session, in key snapshot order, whose definition file name
      /// equals fileName using a case-sensitive ordinal comparison. Returns null when nothing
      /// matches; sessions without a definition file name are skipped.
      /// </summary>
      public BackupSessionInfoTO GetBackupSessionInfo(string fileName)
      {
         lock (this)
         {
            string[] backupSessionIds = GetAllBackupSessionIds();

            foreach (string id in backupSessionIds)
            {
               HardlinkBackupSession backupSession = GetBackupSession(id);

               if (backupSession != null && 
                   backupSession.BackupDefinitionFilename != null && 
                   backupSession.BackupDefinitionFilename.Equals(fileName))
               {
                  // BackupOperation is not filled in here, unlike in GetAllBackupSessionInfos.
                  return new BackupSessionInfoTO
                  {
                     SessionId = id,
                     SessionState = backupSession.BackupSessionState,
                     BackupUserName = backupSession.Username,
                     StartTime = backupSession.StartTime,
                     FileName = backupSession.BackupDefinitionFilename,
                     Progress = backupSession.CurrentProgress
                  };
               }
            }

            return null;
         }
      }

      /// <summary>
      /// Closes a current backup session and disposes it.
      /// </summary>
      /// <param name="sessionId">the id of the current backup session.</param>
      public void CloseBackupSession(string sessionId)
      {
         // Stays null when the id is unknown or the session is still executing, so only a session
         // that was actually removed reaches Dispose below.
         HardlinkBackupSession backupSession = null;

         lock (this)
         {
            // get the corresponding server backup session
            if (_backupSessions.TryGetValue(sessionId, out backupSession))
            {
               // A running session is never closed; it has to be aborted first, which is the order
               // Dispose uses.
               if (backupSession.BackupSessionState != BackupSessionState.Executing)
               {
                  Logger.Info("CloseBackupSession with sessionId={0}, BackupUsername={1}, clientProcessId={2}.", sessionId, backupSession.Username, backupSession.ClientProcessId);
                  _backupSessions.Remove(sessionId);
               }
               else
               {
                  Logger.Warn("CloseBackupSession for running backup session aborted , sessionId={0}, BackupUsername={1}, clientProcessId={2}.", sessionId, backupSession.Username, backupSession.ClientProcessId);
                  backupSession = null;
               }
            }
         }

         // Disposed outside the lock so a slow dispose does not block other service calls. The
         // entry is already removed, so no other call can reach this session any more.
         if (backupSession != null)
            backupSession.Dispose();
      }

      #endregion

      #region helper methods

      /// <summary>
      /// Get backup session for the specified session id.
      /// </summary>
      /// <param name="sessionId">the session id.</param>
      /// <returns>instance of backup session.</returns>
      private HardlinkBackupSession GetBackupSession(string sessionId)
      {
         ArgumentChecker.CheckNotNull(sessionId, "GetBackupSession: failed due to missing session id.");

         lock (this)
         {
            HardlinkBackupSession value = null;

            if (_backupSessions.TryGetValue(sessionId, out value))
            {
               return value;
            }

            Logger.Error("Unknown session: {0}.", sessionId);
            // Unknown ids end in ArgumentException, which Dispose catches to skip sessions that
            // are already gone. Public methods that resolve an id here pass this exception to the
            // caller unless they catch it themselves.
            throw new ArgumentException(String.Format("Unknown session: {0}.", sessionId));
         }
      }

      #endregion

      #region query methods

      /// <summary>
      /// Get the last requested backup operation.
      /// </summary>
      /// <param name="sessionId">the session id.</param>
      /// <returns>the backup operation.</returns>
      public BackupOperation GetLastBackupOperation(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);

         return backupSession.BackupOperation;
      }

      /// <summary>
      /// Get the current <see cref="BackupSessionState">backup session state</see>.
      /// </summary>
      /// <param name="sessionId">the session id</param>
      public BackupSessionState GetBackupSessionState(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);

         return backupSession.BackupSessionState;
      }

      /// <summary>
      /// Get the process id of the client process.
      /// </summary>
      /// <param name="sessionId">the session id.</param>
      /// <returns>the client process id.</returns>
      public int GetClientProcessId(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.ClientProcessId;
      }

      /// <summary>
      /// Get the username of the backup user.
      /// </summary>
      /// <param name="sessionId">the id of the current backup session.</param>
      /// <returns>username of the backup user.</returns>
      public string GetUsername(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.Username;
      }

      /// <summary>
      /// Get the cancel state.
      /// </summary>
      /// <param name="sessionId">the id of the current backup session.</param>
      /// <returns><b>True</b> if cancel is enabled, otherwise <b>false</b>.</returns>
      public bool GetCancelEnabled(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.CancelEnabled;
      }

      #endregion

      #region service methods

      public void SetBackupUserCredentials(string sessionId, string username, string domainname, string passwd)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         backupSession.SetBackupUserCredentials(username, domainname, passwd);
      }

      public void ExecuteBackup(string sessionId, BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings)
      {
         try
         {
            // The definition file name is read before the session is resolved, so a missing run
            // definition fails here and is logged by the catch below.
            Logger.Info("Start ExecuteBackup definition={0}, sessionId={1}.", backupRunDefinition.BackupDefinition.FileName, sessionId);
            HardlinkBackupSession backupSession = GetBackupSession(sessionId);
            backupSession.ExecuteBackup(backupRunDefinition, backupSettings);
         }
         catch (Exception e)
         {
            // Errors, including an unknown session id, are logged and then rethrown with their
            // stack intact, so the client receives them; IncludeExceptionDetailInFaults lets the
            // details reach the client.
            Logger.Exception(e, "HardlinkBackupSessionService.ExecuteBackup: Opertion failed with error.");
            throw;
         }
      }

      public void RestoreBackup(string sessionId, BackupRestoreDefinitionTO backupRestoreDefinition, BackupSettingsTO backupSettings)
      {
         try
         {
            // Also reads RestoreBackupSet.TargetDirectory for the log, so a missing restore set or
            // definition fails before the session lookup and is logged and rethrown.
            Logger.Info("Start RestoreBackup definition={0}, sessionId={1}, targetDirectory={2}.", backupRestoreDefinition.BackupDefinition.FileName, sessionId, backupRestoreDefinition.RestoreBackupSet.TargetDirectory);
            HardlinkBackupSession backupSession = GetBackupSession(sessionId);
            backupSession.RestoreBackup(backupRestoreDefinition, backupSettings);
         }
         catch (Exception e)
         {
            Logger.Exception(e, "HardlinkBackupSessionService.RestoreBackup: Opertion failed with error.");
            throw;
         }
      }

      /// <summary>
      /// Pause and resume only log failures; neither an unknown id nor an error from the session
      /// ever reaches the client.
      /// </summary>
      public void PauseExecution(string sessionId)
      {
         try
         {
            Logger.Info("Start PauseExecution sessionId={0}.", sessionId);
            HardlinkBackupSession backupSession = GetBackupSession(sessionId);
            backupSession.PauseExecution();
         }
         catch (Exception e)
         {
            Logger.Exception(e, "HardlinkBackupSessionService.PauseExecution: Opertion failed with error.");
         }
      }

      public void ResumeExecution(string sessionId)
      {
         try
         {
            Logger.Info("Start ResumeExecution sessionId={0}.", sessionId);
            HardlinkBackupSession backupSession = GetBackupSession(sessionId);
            backupSession.ResumeExecution();
         }
         catch (Exception e)
         {
            Logger.Exception(e, "HardlinkBackupSessionService.ResumeExecution: Operation failed with error.");
         }
      }

      public WorkerState GetBackupWorkerState(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.BackupWorkerState;
      }

      public BackupRunDefinitionTO GetBackupRunDefinition(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.BackupRunDefinition;
      }

      public BackupFinishAction GetBackupBackupFinishAction(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.BackupFinishAction;
      }

      /// <summary>
      /// Only stores the value on the session; any callback to clients about the change is up to
      /// the session.
      /// </summary>
      public void SetBackupBackupFinishAction(string sessionId, BackupFinishAction backupFinishAction)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         backupSession.BackupFinishAction = backupFinishAction;
      }

      public byte[] QueryStatusInfo(string sessionId)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.QueryBackupStatusInfo();
      }

      /// <summary>
      /// Not wrapped in a try, so an unknown id throws ArgumentException. Dispose relies on this to
      /// tell a vanished session apart from a real abort failure.
      /// </summary>
      public void AbortBackup(string sessionId, bool fail, string abortReason)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         backupSession.Abort(fail, abortReason);
      }

      public BackupSummaryTO GetBackupSummary(string sessionId, bool includeErrors)
      {
         HardlinkBackupSession backupSession = GetBackupSession(sessionId);
         return backupSession.GetBackupSummary(includeErrors);
      }

      #endregion
   }
}
