/*
 * Signals that a nested worker failed, carrying the type, name and id of both the parent worker
 * and the failed sub-worker, with a message built from the sub-worker's name. The six values are
 * captured once in the public constructor. They round-trip through binary serialization:
 * GetObjectData writes them under fixed keys, and the protected constructor reads them back under
 * the same keys.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using GardeNo.Utilities;

namespace GardeNo.Worker
{
	[Serializable]
	public class SubWorkerFailedException : Exception
	{
		private readonly Type workerType;
		private readonly string workerName;
		private readonly string workerId;

		private readonly Type subWorkerType;
		private readonly string subWorkerName;
		private readonly string subWorkerId;

		public SubWorkerFailedException(IWorker worker, IWorker subWorker)
			: base(string.Format("Subworker {0} failed", subWorker.Name))
		{
			ArgumentChecker.CheckNotNull(worker, "worker");
			ArgumentChecker.CheckNotNull(subWorker, "subWorker"); 
			
			// The types come from the runtime objects, so they record the concrete worker classes.
			workerType = worker.GetType();
			workerId = worker.Id;
			workerName = worker.Name;
			subWorkerType = subWorker.GetType();
			subWorkerName = subWorker.Name;
			subWorkerId = subWorker.Id;
		}

		// Constructor needed for serialization 
		// when exception propagates from a remoting server to the client.  
		protected SubWorkerFailedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Each key must match the one written in GetObjectData, or deserialization throws for
			// the missing entry.
			workerType = (Type)info.GetValue("WorkerType", typeof(Type));
			workerName = info.GetString("WorkerName");
			workerId = info.GetString("WorkerId");
			subWorkerType = (Type)info.GetValue("SubWorkerType", typeof(Type));
			subWorkerName = info.GetString("SubWorkerName");
			subWorkerId = info.GetString("SubWorkerId");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)		
		{
			// The base call stores the message and other Exception state alongside these six
			// values.
			base.GetObjectData(info, context);
			info.AddValue("WorkerType", WorkerType);
			info.AddValue("WorkerName", WorkerName);
			info.AddValue("WorkerId", WorkerId);
			info.AddValue("SubWorkerType", SubWorkerType);
			info.AddValue("SubWorkerName", SubWorkerName);
			info.AddValue("SubWorkerId", SubWorkerId);
		}

		public Type WorkerType
		{
			get { return this.workerType; }
		}

		public string WorkerName
		{
			get { return this.workerName; }
		}

		public string WorkerId
		{
			get { return this.workerId; }
		}

		public Type SubWorkerType
		{
			get { return this.subWorkerType; }
		}

		public string SubWorkerName
		{
			get { return this.subWorkerName; }
		}

		public string SubWorkerId
		{
			get { return this.subWorkerId; }
		}
	}
}
