/*
 * Defines a duplex WCF session service through which processes expose target objects and shared
 * objects to each other. The client interface is the local side. It tracks sessions, registers
 * targets by type, calls methods on a remote session's target or builds proxies for it, and shares
 * objects by id. The service relays calls to a given session and target type. Its callback
 * contract lets the service invoke the same kinds of operations on a connected client, with
 * parameters and results sent as byte arrays.
 */
using System;
using System.ServiceModel;
using GardeNo.Component;
using GardeNo.Transfer;

namespace GardeNo.Net.Services {
    /// <summary>Client side of a callback session.</summary>
    [ServiceInterface]
    public interface ICallbackSessionClient : IDisposable {
        event Action<string> SessionOpened;
        event Action<string> SessionClosed;
        event Action<string, Type> TargetTypeAdded;
        string[] GetAllActiveSessionIds();
        void AddTarget<TTarget>(TTarget target);
        TTarget GetTarget<TTarget>();
        object GetTarget(Type targetType);
        /// <summary>
        /// Calls methodName on the target of targetType in the given session with plain object
        /// parameters. The wire operations below carry the same call as byte arrays.
        /// </summary>
        object CallRemoteMethod(string sessionId, Type targetType, string methodName, object[] parameters);
        bool HasRemoteInterface<TTarget>(string sessionId);
        TProxy CreateRemoteProxy<TProxy>(string sessionId);
        TProxy[] CreateRemoteProxies<TProxy>();
        TProxy CreateBroadcastRemoteProxy<TProxy>();
        string AddSharedObject(AbstractTO sharedObject);
        void RemoveSharedObject(string objectId);
        AbstractTO GetSharedObject(string objectId);
        T GetSharedObject<T>(string objectId) where T : AbstractTO;
    }

    /// <summary>Callback contract of the callback session service.</summary>
    public interface ICallbackSessionClientCallback {
        /// <summary>
        /// One-way operations return nothing, and the sender does not wait for the receiver to run
        /// them.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSessionOpened(string sessionId);

        [OperationContract(IsOneWay = true)]
        void OnSessionDisposed(string sessionId);

        // Own names: under Mono the callback operations join the service contract, and a callback named
        // like a service operation is taken as that operation's reply.
        [OperationContract(IsOneWay = true, Name = "CallbackTargetTypeAdded")]
        void TargetTypeAdded(string sessionId, string targetTypeName);

        /// <summary>
        /// The FaultContract lets an ExceptionFault raised on the callee reach the caller as a
        /// typed fault instead of a generic one.
        /// </summary>
        [OperationContract(Name = "CallbackHasTargetType")]
        [FaultContract(typeof(ExceptionFault))]
        bool HasTargetType(string targetTypeName);

        /// <summary>
        /// Each parameter is sent as its own byte array, and the result comes back as a single
        /// array.
        /// </summary>
        [OperationContract(Name = "CallbackCallMethod")]
        [FaultContract(typeof(ExceptionFault))]
        byte[] CallMethod(string targetTypeName, string methodName, byte[][] parameters);

        [OperationContract(Name = "CallbackGetObject")]
        [FaultContract(typeof(ExceptionFault))]
        byte[] GetObject(string objectId);

        [OperationContract(IsOneWay = true, Name = "CallbackPropertyChanged")]
        void PropertyChanged(string objectId, string propertyName, byte[] propertyValue);
    }

    /// <summary>Service for calling methods and sharing objects between sessions.</summary>
    [ServiceInterface]
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ICallbackSessionClientCallback))]
    public interface ICallbackSessionService : ISessionService {
        [OperationContract(IsOneWay = true)]
        void TargetTypeAdded(string owningSessionId, string targetTypeName);

        /// <summary>
        /// The sessionId picks the session whose targets are asked. The callback form has no
        /// session id because each callback reaches one connected client.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        bool HasTargetType(string sessionId, string targetTypeName);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        byte[] CallMethod(string sessionId, string targetTypeName, string methodName, byte[][] parameters);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        byte[] GetObject(string objectId);

        [OperationContract(IsOneWay = true)]
        void PropertyChanged(string owningSessionId, string objectId, string propertyName, byte[] propertyValue);
    }
}
