/*
 * WCF contract that requires a session. It offers an availability check, writes of local-machine
 * registry values, a test mail and the writing of backup sets. Each operation declares
 * ExceptionFault as its fault contract.
 */
using System.ServiceModel;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IHardlinkBackupService
    {
        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        bool CheckIsAvailable();

        /// <summary>
        /// Both overloads share one C# name, but WCF operation names must be unique within a
        /// contract, so each overload gets its own Name.
        /// </summary>
        [OperationContract(Name = "SaveLocalMachineRegistryKeyString")]
        [FaultContract(typeof(ExceptionFault))]
        void SaveLocalMachineRegistryKey(string registryPath, string key, string data);

        [OperationContract(Name = "SaveLocalMachineRegistryKeyInt")]
        [FaultContract(typeof(ExceptionFault))]
        void SaveLocalMachineRegistryKey(string registryPath, string key, int data);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        void SendTestMail(string to, string subject, string message, EMailOptionsTO eMailOptions);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        bool WriteBackupSet(BackupSetTO backupSet, bool allowCreate = true);
    }
}
