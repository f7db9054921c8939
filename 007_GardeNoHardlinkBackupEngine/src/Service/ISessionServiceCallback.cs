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


    [OperationContract]
    [FaultContract(typeof(ExceptionFault))]
    byte[] CallMethod(string targetPropertyName, string targetType, string methodName, byte[][] parameters);

    [OperationContract(IsOneWay = true)]
    void CallActionMethod(string targetPropertyName, string targetType, string methodName, byte[][] parameters);

}
