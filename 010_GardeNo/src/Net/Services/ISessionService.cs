/*
 * Defines the session lifecycle contract that the other session services extend: opening a session
 * with a timeout, touching it, disposing it and listing the active session ids.
 */
using System;
using System.ServiceModel;
using GardeNo.Component;

namespace GardeNo.Net.Services {
    /// <summary>Service for opening, keeping alive and disposing sessions.</summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    [ServiceInterface]
    public interface ISessionService {
        /// <summary>
        /// Returns the new session's id, which the other operations take.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        string OpenSession(TimeSpan timeout);

        [OperationContract(IsOneWay = true)]
        void TouchSession(string sessionId);

        [OperationContract(IsOneWay = true)]
        void DisposeSession(string sessionId);

        [OperationContract]
        [FaultContract(typeof(ExceptionFault))]
        string[] GetAllActiveSessionIds();
    }
}
