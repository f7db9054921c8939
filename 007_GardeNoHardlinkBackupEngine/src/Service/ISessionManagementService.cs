/*
 * WCF service contract for creating, listing, looking up and closing sessions of a given session
 * type, identified by string ids. Every operation declares ExceptionFault as its typed fault.
 */
using System.ServiceModel;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Service;

/// <summary>
/// SessionMode.Required makes WCF refuse bindings that cannot carry a session, so all calls on one
/// channel share one service session.
/// </summary>
[ServiceContract(
    SessionMode = SessionMode.Required
    )]
public interface ISessionManagementService {
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    string CreateSession(TypeName sessionType, string username, int clientProcessId);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    string[] GetAllSessionIds(TypeName sessionType);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    string GetDeamonSessionId(TypeName sessionType);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    void CloseSession(string sessionId);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    SessionInfoTO[] GetAllSessionInfos(TypeName sessionType);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    SessionInfoTO GetSessionInfo(TypeName sessionType, string name);
}
