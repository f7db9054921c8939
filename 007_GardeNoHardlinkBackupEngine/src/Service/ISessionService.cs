/*
 * Extends the management contract with calls addressed by session id: connect, disconnect, and
 * queries for the type, state, name, process id and user name. It also offers generic method calls
 * whose arguments travel as byte arrays. The callback contract lets the service call back into the
 * connected client over the same duplex session.
 */
using System.ServiceModel;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Service;

[ServiceContract(
    SessionMode = SessionMode.Required,
    CallbackContract = typeof (ISessionServiceCallback)
    )]
public interface ISessionService : ISessionManagementService {
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    void ConnectSession(string sessionId, string username, int clientProcessId);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    void DisconnectSession(string sessionId);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    TypeName GetSessionType(string sessionId);

    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    SessionState GetSessionState(string sessionId);
    
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    string GetName(string sessionId);
    
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    int GetClientProcessId(string sessionId);
    
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    string GetUserName(string sessionId);


    /// <summary>
    /// Request-reply: the caller waits for the byte-array result or an ExceptionFault, and each
    /// parameter travels as one byte array.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    byte[] CallMethod(string sessionId, string targetPropertyName, string targetType, string methodName, byte[][] parameters);

    /// <summary>
    /// One-way: the call returns once the message is sent, with no result; it carries no
    /// FaultContract because WCF does not allow faults on one-way operations.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void CallActionMethod(string sessionId, string targetPropertyName, string targetType, string methodName, byte[][] parameters);

}
