/*
 * Defines the WCF duplex contract through which a client drives a backup or restore session held
 * by the service. It also defines the callback contract the service uses to push changes back to
 * that client. A client first obtains a session id from CreateBackupSession, then passes that id
 * to every other operation to query state, supply credentials, run a backup or restore, pause,
 * resume or abort. Request-reply operations report failures as ExceptionFault faults. Pause,
 * resume and every callback operation are one-way, so the caller neither waits for them nor learns
 * of their failure.
 */
using System;

using System.ServiceModel;

using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Net;
using GardeNo.Worker;
using GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    /// <summary>
    /// SessionMode.Required makes WCF refuse bindings without session support, and the callback
    /// contract means clients must connect over a duplex channel and implement
    /// IHardlinkSessionClient.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IHardlinkSessionClient))]
    public interface IHardlinkBackupSessionService
    {
        /// <summary>
        /// Returns the session id string that every other operation takes as its first argument.
        /// </summary>
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        String CreateBackupSession(string username, int clientProcessId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void ConnectBackupSession(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void DisconnectBackupSession(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void CloseBackupSession(String sessionId);

        [OperationContract, FaultContract(typeof(ExceptionFault))]
        BackupOperation GetLastBackupOperation(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        BackupSessionState GetBackupSessionState(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        int GetClientProcessId(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        String GetUsername(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        bool GetCancelEnabled(String sessionId);
        [OperationContract,FaultContract(typeof(ExceptionFault))]
        void SetBackupUserCredentials(String sessionId, String username, String domainname, String passwd);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void ExecuteBackup(String sessionId, BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void RestoreBackup(String sessionId, BackupRestoreDefinitionTO backupRestoreDefinition, BackupSettingsTO backupSettings);
        /// <summary>
        /// Being one-way, this call gives the client no reply and no fault, so the client cannot
        /// tell from the call whether the pause took effect.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void PauseExecution(string sessionId);
        [OperationContract(IsOneWay = true)]
        void ResumeExecution(string sessionId);

        [OperationContract, FaultContract(typeof(ExceptionFault))]
        WorkerState GetBackupWorkerState(String sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        BackupRunDefinitionTO GetBackupRunDefinition(string sessionId);

        [OperationContract, FaultContract(typeof(ExceptionFault))]
        BackupFinishAction GetBackupBackupFinishAction(string sessionId);
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void SetBackupBackupFinishAction(String sessionId, BackupFinishAction backupFinishAction);

        [OperationContract, FaultContract(typeof(ExceptionFault))]
        BackupSummaryTO GetBackupSummary(String sessionId, bool includeErrors);

        /// <summary>
        /// The contract fixes no structure for the returned status bytes, so client and service
        /// must agree on their format.
        /// </summary>
        [OperationContract, FaultContract(typeof(ExceptionFault))]
        byte[] QueryStatusInfo(string sessionId);

        [OperationContract, FaultContract(typeof(ExceptionFault))]
        void AbortBackup(String sessionId, bool fail, String abortReason);
    }

    /// <summary>
    /// This interface needs no ServiceContract attribute because the service contract above names
    /// it as its CallbackContract, and all of its operations are one-way.
    /// </summary>
    public interface IHardlinkSessionClient
    {
        [OperationContract(IsOneWay = true)]
        void BackupSessionStateChanged(BackupSessionState backupSessionState);

        [OperationContract(IsOneWay = true)]
        void RecordErrorEntry(ErrorEntry errorEntry);

        [OperationContract(IsOneWay = true)]
        void CancelEnabledChanged(bool enableCancel);

        [OperationContract(IsOneWay = true)]
        void BackupFinishActionChanged(BackupFinishAction backupFinishAction);

        [OperationContract(IsOneWay = true)]
        void TargetBackupSetChanged(int backupTargetIndex, BackupSetTO backupSet);
    }
}
