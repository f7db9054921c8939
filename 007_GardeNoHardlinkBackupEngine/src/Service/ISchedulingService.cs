/*
 * WCF contract that requires a session and works against a scheduler. It sets the application file
 * name, loads, saves or removes the schedule for a file, lists all scheduled backups and returns a
 * file's next execution time. Each operation declares ExceptionFault as its fault.
 */
using System;
using System.ServiceModel;
using GardeNo.Component;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    /// <summary>
    /// The weekly and monthly trigger types are registered as known types, so WCF can serialize
    /// them where a more general type is declared.
    /// </summary>
    [ServiceKnownType(typeof(WeeklyTriggerTO))]
    [ServiceKnownType(typeof(MonthlyTriggerTO))]
    [ServiceContract(SessionMode = SessionMode.Required)]
    [ServiceInterface]
    public interface ISchedulingService
	{
        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        void SetApplicationFileName(String applicationName);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        SchedulingTO LoadFromScheduler(String fileName, SchedulingTO scheduling);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        void SaveToScheduler(String fileName, SchedulingTO scheduling);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        bool RemoveFromScheduler(String fileName);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        ScheduledBackupTO[] GetAllScheduledBackups();

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        DateTime GetNextExecutionTime(String fileName);
    }
}
