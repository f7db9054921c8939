using System.ServiceModel;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Service;

public interface ISessionServiceCallback {
    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    string GetClientId();

    [OperationContract(IsOneWay = true)]
    void SessionStateChanged(SessionState sessionState);

    [OperationContract(IsOneWay = true)]
    void PropertyChanged(string propertyName);


    // Own actions: under Mono the callback operations take the service contract's name, and a
    // callback named like a service operation (CallMethod, CallActionMethod) is taken as its reply.
    [OperationContract(Action = "http://tempuri.org/ISessionServiceCallback/CallMethod", ReplyAction = "http://tempuri.org/ISessionServiceCallback/CallMethodResponse")]
    [FaultContract(typeof(ExceptionFault))]
    byte[] CallMethod(string targetPropertyName, string targetType, string methodName, byte[][] parameters);

    [OperationContract(IsOneWay = true, Action = "http://tempuri.org/ISessionServiceCallback/CallActionMethod")]
    void CallActionMethod(string targetPropertyName, string targetType, string methodName, byte[][] parameters);

}
