/*
 * Tracks a work item's progress in one int. The low eight bits hold the work-item state, where
 * 0xFF means failed, and bits 8 to 30 hold a separate numeric state. Each public change that
 * actually alters the low byte raises the static WorkItemStateChanged event, which is shared by
 * all instances.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.Worker.WorkItem
{
	public abstract class AbstractWorkItem : IWorkItem, INamed
	{
		public const int INITIAL_STATE = 0;
		public const int FAILED_STATE = 0xFF;

		public static event Action<AbstractWorkItem> WorkItemStateChanged;
		private int state;

		public abstract string Name
		{ get;
		}

		public AbstractWorkItem()
		{
		}

		/// <summary>Mark of the container holding this item (0 = none), kept in bits 8..30.</summary>
		internal int Mark { get { return GetState(); } set { SetState(value); } }

		internal int GetState()
		{
			// For example, a state of 0x305 gives 3 here and 5 from GetWorkItemState.
			return (state & 0x7FFFFF00) >> 8;
		}
		internal void SetState(int currentState)
		{
			// The value is shifted into bits 8..30 and the low byte is kept; bits of currentState
			// above its lowest 23 are dropped, and no event is raised.
			state = ((currentState << 8) & 0x7FFFFF00) | (state & FAILED_STATE);
		}

		public TWorkItemState GetWorkItemState<TWorkItemState>()
			where TWorkItemState : struct, IConvertible
		{
			return (TWorkItemState)Enum.ToObject(typeof(TWorkItemState), (state & FAILED_STATE));
		}
		internal int GetWorkItemState()
		{
			return state & FAILED_STATE;
		}

		protected virtual int GetSuccessorWorkItemState(int workItemState)
		{
			return workItemState + 1;
		}
		public void CompleteCurrentWorkItemStateTo<TWorkItemState>(TWorkItemState state)
			where TWorkItemState : struct, IConvertible
		{
			// Only forward moves apply: a destination at or below the current state is ignored,
			// and the event fires only when the value changed.
			int current = this.state & FAILED_STATE;
			int destination = state.ToInt32(null) & FAILED_STATE;
			if (current < destination)
			{
				this.state = destination | (this.state & 0x7FFFFF00);
				if (null != WorkItemStateChanged)
				{
					WorkItemStateChanged(this);
				}
			}
		}
		public void MarkAsFailed()
		{
			if (!IsFailed)
			{
				state = FAILED_STATE | (state & 0x7FFFFF00);
				if (null != WorkItemStateChanged)
				{
					WorkItemStateChanged(this);
				}
			}
		}
		public void RevertFailed()
		{
			if (IsFailed)
			{
				// Resets the low byte to INITIAL_STATE, so the progress reached before the failure
				// is not restored.
				state = INITIAL_STATE | (state & 0x7FFFFF00);
				if (null != WorkItemStateChanged)
				{
					WorkItemStateChanged(this);
				}
			}
		}
		public bool IsFailed
		{
			get { return GetWorkItemState() == FAILED_STATE; }
		}
	}
}
