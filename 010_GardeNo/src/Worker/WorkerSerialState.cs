using System;
using System.Collections.Generic;

using GardeNo.Utilities;

namespace GardeNo.Worker
{
    /// <summary>
    /// <para>
    /// Class containing worker state for the moment of serialization as key/value pairs;
    /// it cannot contain the worker itself, i.e. use it very carefully!
    /// </para>
    /// </summary>
    [Serializable]
    public class WorkerSerialState
    {
        public const string SUBWORKER_COUNT = "_subWorkerCount";
        /// <summary>
        /// The sub-worker index is formatted as eight hex digits. Index 10 gives
        /// "_subWorker_0000000A".
        /// </summary>
        public const string SUBWORKER_PATTERN = "_subWorker_{0:X8}";

        readonly Dictionary<string, object> serializationInfo = new Dictionary<string,object>();

        public WorkerSerialState()
        {

        }

        public void AddValue(string key, object value)
        {
            ArgumentChecker.CheckNotNull(key, "key");
            // A key can be added only once. A duplicate makes Dictionary.Add throw.
            this.serializationInfo.Add(key, value);
        }

        public T GetValue<T>(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");
            // A missing key throws KeyNotFoundException. A value of the wrong type throws
            // InvalidCastException.
            return (T)this.serializationInfo[key];
        }
    }
}
