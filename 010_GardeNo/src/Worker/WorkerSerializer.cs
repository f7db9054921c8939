/*
 * Carries an object's save and restore logic through .NET's ISerializable mechanism. The callback
 * constructor stores a save action that GetObjectData runs on the SerializationInfo being written.
 * The deserialization constructor keeps the incoming SerializationInfo, so DeserializeState can
 * later hand it to a restore callback.
 */
using System;
using System.Runtime.Serialization;
using GardeNo.Utilities;


namespace GardeNo.Worker
{
    [Serializable()]
    public class WorkerSerializer : ISerializable
    {
        public const string SUBWORKER_COUNT = "_subWorkerCount";
        
        /// <summary>
        /// Formats an index as eight uppercase hex digits, so index 26 gives "_subWorker_0000001A".
        /// </summary>
        public const string SUBWORKER_PATTERN = "_subWorker_{0:X8}";
        
        
        private readonly Action<SerializationInfo> saveStateAction;
        private readonly SerializationInfo info;
        
        public WorkerSerializer(Action<SerializationInfo> saveStateAction)
        {
            ArgumentChecker.CheckNotNull(saveStateAction, "saveStateAction");
            this.saveStateAction = saveStateAction;
        }

        public WorkerSerializer(SerializationInfo info, StreamingContext context)
        {
            this.info = info;
        }
        
        public void DeserializeState(Action<SerializationInfo> restoreStateAction)
        {
            ArgumentChecker.CheckNotNull(restoreStateAction, "restoreStateAction");

            // Only the deserialization constructor sets info, so an instance built from a save
            // callback ends up here.
            if (info == null)
            {
                throw new IllegalStateException("No SerializationInfo was supplied to this instance.");
            }
            
            restoreStateAction.Invoke(info);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            saveStateAction.Invoke(info);
        }
    }

}
