/*
 * Marker thrown by PushBackWorkItem after the item is stored under its key.
 * WorkItemProcessorWorker catches it, reverts the item's failed state and continues with the next
 * processor.
 */
using System;
using System.Runtime.Serialization;

using GardeNo.Utilities;

namespace GardeNo.Worker.WorkItem
{
	[Serializable]
	public class WorkItemPushedBackException : Exception
	{
        public WorkItemPushedBackException()
            : base("Work item pushed back")
        {
        }

        protected WorkItemPushedBackException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
             ArgumentChecker.CheckNotNull(info, "info");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
	}
}
