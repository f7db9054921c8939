/*
 * Holds work items of a reference type, which can be enumerated directly or through a dedicated
 * enumerator. It has a keyed push-back store that can be cleared and an event carrying items for
 * state listeners.
 */
using System;
using System.Collections.Generic;

namespace GardeNo.Worker.WorkItem
{
    public interface IWorkItemContainer<TWorkItem> : IEnumerable<TWorkItem>
        where TWorkItem : class, IWorkItem
    {
        IWorkItemEnumerator<TWorkItem> CreateEnumerator();
        void PushBackWorkItem(String key, TWorkItem workItem);
        void ClearPushedBackupWorkItems();
        event Action<TWorkItem> WorkItemStateListener;
    }
}
