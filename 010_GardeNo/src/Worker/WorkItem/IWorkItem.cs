/*
 * Describes a named unit of work whose state is read and completed as a caller-chosen struct
 * implementing IConvertible, such as an enum. The item also carries a failed mark that can be set
 * and reverted.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.Worker.WorkItem
{
    public interface IWorkItem : INamed
    {
        TWorkItemState GetWorkItemState<TWorkItemState>()
           where TWorkItemState : struct, IConvertible;
        void CompleteCurrentWorkItemStateTo<TWorkItemState>(TWorkItemState state)
           where TWorkItemState : struct, IConvertible;
        void MarkAsFailed();
        void RevertFailed();
        Boolean IsFailed { get; }
    }
}
