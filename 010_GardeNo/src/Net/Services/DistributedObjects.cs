/*
 * Defines how transfer objects are shared across sessions. A local service adds, fetches and
 * removes them by id. A session server registers them for an owning session and relays property
 * changes. The client callback lets the server fetch an object or report additions, removals and
 * changes. Objects travel as AbstractTO values and property values as plain objects.
 */
using System.ServiceModel;
using GardeNo.Component;
using GardeNo.Transfer;

namespace GardeNo.Net.Services {
    /// <summary>Callback contract of the distributed objects service.</summary>
    public interface IDistributedObjectsClientCallback {
        /// <summary>
        /// Unlike the other callback operations, this one is not one-way, because the caller waits
        /// for the returned object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        AbstractTO GetObject(string objectId);

        [OperationContract(IsOneWay = true)]
        void AddedObject(string objectId, AbstractTO distributedObject);

        [OperationContract(IsOneWay = true)]
        void RemovedObject(string objectId);

        [OperationContract(IsOneWay = true)]
        void PropertyChanged(string objectId, string propertyName, object propertyValue);
    }

    /// <summary>Server side service for distributed objects.</summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IDistributedObjectsClientCallback))]
    [ServiceInterface]
    public interface IDistributedObjectsServerService : ISessionService {
        /// <summary>
        /// Returns the id the object is registered under, which UnregisterObject and the other
        /// operations then take.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        string RegisterObject(string owningSessionId, AbstractTO distributedObject);

        [OperationContract(IsOneWay = true)]
        void UnregisterObject(string owningSessionId, string objectId);

        [OperationContract(IsOneWay = true)]
        void PropertyChanged(string owningSessionId, string objectId, string propertyName, object propertyValue);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        AbstractTO GetObject(string objectId);
    }

    /// <summary>Local access to the distributed objects.</summary>
    [ServiceInterface]
    public interface IDistributedObjectsService {
        string AddObject(AbstractTO distributedObject);
        void RemoveObject(string objectId);
        AbstractTO GetObject(string objectId);
        T GetObject<T>(string objectId) where T : AbstractTO;
        T[] GetAllObjects<T>() where T : AbstractTO;
    }
}
