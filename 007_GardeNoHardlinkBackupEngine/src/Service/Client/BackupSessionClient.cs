/*
 * Client-side view of a backup session that connects on construction, either to a new session or
 * to a given id, and forwards backup operations to the server through the ServerSession proxy. It
 * keeps local copies of the finish action and the current run definition, refreshing them when the
 * server reports a property change or a worker state change, and raises its own change events
 * through Dispatch. While disconnected, or when a server read fails, the getters fall back to the
 * cached value or null; ExecuteBackup instead logs the exception and rethrows it.
 */
using System;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Utilities;
using GardeNo.Worker;
using BackupFinishAction = GardeNo.HardlinkBackup.Engine.TO.BackupDefinition.BackupFinishAction;

namespace GardeNo.HardlinkBackup.Engine.Service.Client
{
    public class BackupSessionClient : WorkerSessionClient<IBackupSession>, IBackupSession
    {
        /// <summary>
        /// Local copy; the setter changes it even while offline, and a server property change
        /// overwrites it.
        /// </summary>
        private BackupFinishAction finishAction;
        /// <summary>
        /// Null marks the copy as stale, so the next read fetches it again.
        /// </summary>
        private BackupRunDefinitionTO backupRunDefinition;
        /// <summary>
        /// Survives invalidation and is what readers get while the server can't be read.
        /// </summary>
        private BackupRunDefinitionTO lastBackupRunDefinition;

        public event Action<IBackupSession> BackupFinishActionChanged;
        public event Action<IBackupSession> BackupRunDefinitionChanged;

        public BackupSessionClient(ServiceFactoryDelegate<ISessionService> sessionServiceFactory)
            : base(sessionServiceFactory)
        {
            // Connect events raised during construction reach no handlers subscribed after
            // construction; only the override hooks see them.
            CreateAndConnect();
        }

        public BackupSessionClient(ServiceFactoryDelegate<ISessionService> sessionServiceFactory, string sessionId)
            : base(sessionServiceFactory, sessionId)
        {
            ArgumentChecker.CheckNotNull(sessionId, "sessionId");
            Connect();
        }

        public void Disconnect()
        {
            // Public form of a normal disconnect, which also tells the server to drop the session.
            Disconnect(false);
        }

        public BackupSummaryTO OverallBackupSummary
        {
            get
            {
                if (IsConnected)
                {
                    try
                    {
                        return GetOverallBackupSummary(true);
                    }
                    catch
                    {
                    }
                }

                return null;
            }
        }

        protected override void OnSessionPropertyChanged(string propertyName)
        {
            // Property callbacks arriving after a disconnect are ignored.
            if (!IsConnected)
            {
                return;
            }

            // Property names are compared as exact strings as the server sends them.
            if (propertyName == "BackupFinishAction")
            {
                Logger.Info("BackupFinishAction changed");
                try
                {
                    lock (this)
                    {
                        // A remote read, done under the lock so a concurrent setter and refresh
                        // don't interleave on the field.
                        finishAction = ServerSession.BackupFinishAction;
                    }

                    if (BackupFinishActionChanged != null)
                    {
                        Dispatch(OnBackupFinishActionChanged);
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e, "Error updating BackupFinishAction property of server property");
                }
            }
            else if (propertyName == "BackupRunDefinition")
            {
                Logger.Info("BackupRunDefinition changed");
                // Only invalidated here; the new value is fetched on the next read.
                backupRunDefinition = null;
                if (BackupRunDefinitionChanged != null)
                {
                    Dispatch(OnBackupRunDefinitionChanged);
                }
            }
        }

        protected override void OnWorkerStateChanged(WorkerState workerState)
        {
            // Any worker state change may change the run definition, so the cache is dropped.
            backupRunDefinition = null;
        }

        public BackupRunDefinitionTO BackupRunDefinition
        {
            get
            {
                // Null and connected fetches and stores both copies; a failed fetch or a
                // disconnected client returns the last known value instead.
                if (backupRunDefinition == null)
                {
                    if (IsConnected)
                    {
                        try
                        {
                            backupRunDefinition = ServerSession.BackupRunDefinition;
                            lastBackupRunDefinition = backupRunDefinition;
                        }
                        catch (Exception e)
                        {
                            Logger.Exception(e, null);
                            return lastBackupRunDefinition;
                        }
                    }
                    else
                    {
                        return lastBackupRunDefinition;
                    }
                }

                return backupRunDefinition;
            }
        }

        public BackupFinishAction BackupFinishAction
        {
            get { return finishAction; }
            set
            {
                // The local value changes first, and a failed server update is ignored, so local
                // and server values can differ afterwards.
                finishAction = value;

                if (IsConnected)
                {
                    try
                    {
                        ServerSession.BackupFinishAction = value;
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void ExecuteBackup(BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings)
        {
            try
            {
                // The cache is invalidated and the caller's object becomes the fallback until the
                // server's version is fetched.
                this.backupRunDefinition = null;
                lastBackupRunDefinition = backupRunDefinition;
                finishAction = backupRunDefinition.BackupDefinition.BackupOptions.FinishAction;
                // The error threshold from the settings is applied before the run is sent.
                ErrorProtocol.Threshold = backupSettings.MaxErrorsThreshold;
                // create a clone of business object as it will modified on the server
                var backupRunDefinitionClone = (BackupRunDefinitionTO)backupRunDefinition.Clone();
                // Variables are expanded only on the clone, so the caller's definition keeps its
                // unexpanded values.
                backupRunDefinitionClone.BackupDefinition.ReplaceEnvironmentVariables();
                ServerSession.ExecuteBackup(backupRunDefinitionClone, backupSettings);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                throw;
            }
        }
        
        /// <summary>
        /// Returns null when disconnected or when the server call fails; failures are logged.
        /// </summary>
        public BackupSummaryTO GetOverallBackupSummary(bool includeErrors)
        {
            if (!IsConnected)
            {
                return null;
            }

            try
            {
                return ServerSession.GetOverallBackupSummary(includeErrors);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                return null;
            }
        }
        
        private void OnBackupFinishActionChanged()
        {
            // Copied to a local so a handler removed concurrently doesn't cause a null call.
            var handler = BackupFinishActionChanged;
            if (handler != null)
            {
                handler(this);
            }
        }

        private void OnBackupRunDefinitionChanged()
        {
            var handler = BackupRunDefinitionChanged;
            if (handler != null)
            {
                handler(this);
            }
        }
    }
}
