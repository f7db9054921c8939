using System;
using GardeNo.Utilities;
using System.Runtime.Serialization;

namespace GardeNo.Worker {
    /// <summary>
    /// An exception that may be thrown when a <see cref="AbstractWorker">worker</see> has been stopped.
    /// </summary>
    [Serializable]
    public class WorkerStoppedException : Exception {
        private readonly Type _workerType;
        private readonly string _workerName;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="worker">the <see cref="AbstractWorker">worker</see> that has been stopped.</param>
        public WorkerStoppedException(IWorker worker) : base(string.Format("Worker '{0}' has been stopped, but is running application code.", worker.Name)) {
            ArgumentChecker.CheckNotNull(worker, "worker");
            _workerType = worker.GetType();
            _workerName = worker.Name;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="worker">the <see cref="AbstractWorker">worker</see> that has been stopped.</param>
        public WorkerStoppedException(IWorker worker, Exception exception) : base(string.Format("Worker '{0}' has been stopped, but is running application code.", worker.Name), exception) {
            ArgumentChecker.CheckNotNull(worker, "worker");
            _workerType = worker.GetType();
            _workerName = worker.Name;
        }

        /// <seealso cref="Exception.Exception(SerializationInfo,StreamingContext)"/>
        protected WorkerStoppedException(SerializationInfo info, StreamingContext context) : base(info, context) {
            ArgumentChecker.CheckNotNull(info, "info");
            // The keys "workerType" and "workerName" must stay the same as in GetObjectData or
            // deserialization of stored or remote exceptions fails.
            _workerType = (Type) info.GetValue("workerType", typeof(Type));
            _workerName = info.GetString("workerName");
        }

        /// <seealso cref="Exception.GetObjectData"/>
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            // Type is written as a serialized object, so the receiving side must be able to load
            // that type.
            info.AddValue("workerType", WorkerType);
            info.AddValue("workerName", WorkerName);
        }

        /// <summary>
        /// The <see cref="System.Type"/> of the <see cref="AbstractWorker">worker</see>.
        /// </summary>
        public Type WorkerType {
            get {
                return _workerType;
            }
        }

        /// <summary>
        /// The name of the <see cref="IWorker">worker</see>.
        /// </summary>
        public string WorkerName {
            get {
                return _workerName;
            }
        }
    }
}
