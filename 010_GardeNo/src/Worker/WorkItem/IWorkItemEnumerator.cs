/*
 * Enumerates work items and exposes the running index, whether the current item came from the
 * pushed-back store, and its position there. It is covariant in TWorkItem, so an enumerator of a
 * derived item type can be used as one of its base.
 */
using System;
using System.Collections.Generic;
using GardeNo.Utilities;

namespace GardeNo.Worker.WorkItem
{
    public interface IWorkItemEnumerator<out TWorkItem> : IEnumerator<TWorkItem>
        where TWorkItem : IWorkItem
    {
        UInt64 CurrentIndex { get; }
        Boolean CurrentIsPushedBack { get; }
        Int32 PushedBackIndex { get; }
    }
}
