/*
 * Signals an aborted worker and records the worker's type, name and optional reason. These are
 * serialized under three fixed keys and are also exposed as key/value lookups. On the first
 * lookup, the reason text is parsed into StringParameters and cached. Parsed keys win over the
 * built-in keys.
 */
using System;
using System.Runtime.Serialization;

using GardeNo.Utilities;

namespace GardeNo.Worker
{
	/// <summary>
	/// Exception signalling forced abortion of worker
	/// </summary>
	[Serializable]
    public class WorkerAbortedException : Exception, IKeyValueAccessor
	{
        public const string SILENT_ABORT_REASON = "silent";
		private readonly Type workerTypeInfo;
		private readonly string workerName;
        private readonly string abortReason; 
        /// <summary>
        /// Not serialized and not readonly, because GetValue fills it lazily.
        /// </summary>
        private StringParameters abortParameters;

		/// <summary>
		/// Default constructor
		/// </summary>
		public WorkerAbortedException(IWorker worker, string abortReason=null)
			: base(string.Format("Worker {0} aborted.{1}",
			                     worker.Name,
			                     abortReason==null?"":string.Format(" Reason: {0}",abortReason)))
		{
            // The base message reads, for example, "Worker Import aborted. Reason: disk full", or
            // "Worker Import aborted." when the reason is null.
            ArgumentChecker.CheckNotNull(worker, "worker");
            this.workerTypeInfo = worker.GetType();
            this.abortReason = abortReason;
			this.workerName = worker.Name;
		}

		/// <summary>
		/// Constructor for serialization
		/// </summary>
		/// <param name="info"> The serialization info collected so far
		/// </param>
		/// <param name="context"> The streaming context
		/// </param>
		protected WorkerAbortedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
            ArgumentChecker.CheckNotNull(info, "info");
            // These keys must match the ones written in GetObjectData and the ones matched in
            // GetValue.
            workerTypeInfo = (Type)info.GetValue("_workerTypeInfo", typeof(Type));
			workerName = info.GetString("_workerName");
			abortReason = info.GetString("_abortReasonText");
		}

		/// <summary>
		/// Does the serialization
		/// </summary>
		/// <param name="info"> The serialization info
		/// </param>
		/// <param name="context"> The streaming context
		/// </param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

            info.AddValue("_workerTypeInfo", WorkerType);
			info.AddValue("_workerName", WorkerName);
			info.AddValue("_abortReasonText", AbortReason);
		}

		public Type WorkerType { get { return this.workerTypeInfo; } }
		public string WorkerName { get { return this.workerName; } }
        public string AbortReason { get { return this.abortReason; } }
        /// <summary>
        /// A null reason gives false. Only an exact match of "silent" gives true.
        /// </summary>
        public bool IsSilentAbort { get { return object.Equals(SILENT_ABORT_REASON, this.abortReason); } }

        public bool ContainsKey(string key)
        {
            // A key whose value is null counts as absent.
            return GetValue(key) != null;
        }

        public object GetValue(string key)
        {
            if (this.abortReason != null)
            {
                if (abortParameters == null)
                {
                    abortParameters = StringParameters.FromParameterString(this.abortReason);
                }
                // Reason parameters shadow the built-in keys. For example, a reason defining
                // "_workerName" overrides WorkerName here.
                if (abortParameters.ContainsKey(key))
                {
                    return abortParameters.GetValue(key);
                }
            }
            switch (key)
            {
                case "_workerTypeInfo":
                    return WorkerType;
                case "_workerName":
                    return WorkerName;
                case "_abortReasonText":
                    // The parse above runs whenever a reason exists, so a non-null reason always
                    // yields the parsed Message here. The raw field is returned only when it is
                    // null.
                    if (abortParameters != null)
                    {
                        return abortParameters.Message;
                    }
                    return abortReason;
            }
            return null;
        }
	}
}
