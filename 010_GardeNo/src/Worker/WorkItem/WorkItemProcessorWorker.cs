/*
 * Fans each phase of its base worker out to an ordered array of processors: total-work
 * calculation, initialization, per-item processing, finishing and status updates go to every
 * processor in array order. Processors are registered with this worker when passed to the
 * constructor or added while the worker is still in the Created state. A processor already
 * registered with another worker is rejected by its Register check. For each work item, exceptions
 * from a processor go to that processor's HandleError unless a stop was requested, and processors
 * are skipped once the item is failed.
 */
using System;

using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker.Error;
using GardeNo.Logging;

namespace GardeNo.Worker.WorkItem
{
    public class WorkItemProcessorWorker<TWorkItemContainer, TWorkItem> : AbstractWorkItemWorker<TWorkItemContainer, TWorkItem> 
        where TWorkItemContainer : IWorkItemContainer<TWorkItem>
        where TWorkItem : class, IWorkItem
    {
        readonly DelegateIndexedProperty<WorkItemProcessor<TWorkItemContainer, TWorkItem>> _items;
        WorkItemProcessor<TWorkItemContainer, TWorkItem>[] _processors;

        public WorkItemProcessorWorker(string name, TWorkItemContainer workItemContainer, params WorkItemProcessor<TWorkItemContainer, TWorkItem>[] workItemProcessors)
            : base(name, workItemContainer)
        {
            // WorkItemProcessors reads through these delegates, so it always sees the current
            // array, even after AddWorkItemProcessor replaces it.
            this._items = new DelegateIndexedProperty<WorkItemProcessor<TWorkItemContainer, TWorkItem>>(this.GetProcessorCount, this.GetProcessor, null);
            for (int i = 0; i < workItemProcessors.Length; i++)
            {
                // A null entry throws with its index in the parameter name, for example
                // "workItemProcessors[2]".
                ArgumentChecker.CheckNotNull(workItemProcessors[i], "workItemProcessors[" + i + "]");
                workItemProcessors[i].Register(this);
            }
            _processors = workItemProcessors;
        }

        public IIndexedReadOnlyProperty<WorkItemProcessor<TWorkItemContainer,TWorkItem>> WorkItemProcessors { get { return _items; } }

        int GetProcessorCount()
        {
            return _processors.Length;
        }

        WorkItemProcessor<TWorkItemContainer, TWorkItem> GetProcessor(int index)
        {
            lock (this)
            {
                ArgumentChecker.CheckRange(index, 0, _processors.Length, "index");
                return _processors[index];
            }
        }

        public void AddWorkItemProcessor(WorkItemProcessor<TWorkItemContainer, TWorkItem> processor, int insertIndex = -1)
        {
            ArgumentChecker.CheckNotNull(processor, "processor");
            // Processors can be added only before the worker leaves Created. Register runs before
            // the array is replaced, so a processor bound to another worker throws and leaves the
            // array unchanged.
            this.WorkerState.AssertIs(WorkerState.Created);
            processor.Register(this);
            _processors = _processors.Add(processor, insertIndex);
        }

        protected override void CalculateTotalWork(TWorkItem workItem)
        {
            // Reached through the container's state listener that the base constructor registers,
            // so every processor sees each state change of each item.
            foreach (var wip in _processors)
            {
                wip.CalculateTotalWork(workItem);
            }
        }

        protected override void InitializeWork()
        {
            foreach (var wip in _processors)
            {
                wip.InitializeWork();
            }
        }

        protected override bool ProcessWorkItem(TWorkItem workItem)
        {
            bool anyFailed = false;
            // The loop always visits every processor, but a processor is called only while the
            // item is not failed.
            foreach (var wip in _processors)
            {
                if (!workItem.IsFailed)
                {
                    try
                    {
                        wip.ProcessWorkItem(workItem);
                    }
                    catch (WorkerStoppedException)
                    {
                        // The failed state is reverted before rethrowing. The base catch for this
                        // exception keeps the item's key in the pulled-back map, so the item is
                        // dispatched again on the next run.
                        workItem.RevertFailed();
                        throw;
                    }
                    catch (WorkerAbortedException)
                    {
                        throw;
                    }
                    catch (WorkItemPushedBackException)
                    {
                        // don't worry. The pushed back items have already been handled
                        workItem.RevertFailed();
                    }
                    catch (Exception e)
                    {
                        if (CheckIsStopRequested(true, true))
                        {
                            // When a stop was requested, the error is wrapped as a stop, so the
                            // base worker ends the run instead of treating it as an item error.
                            throw new WorkerStoppedException(this, e);
                        }
                        else
                        {
                            try
                            {
                                // Passing the worker's Name as the location makes the log read,
                                // for example, "Error while processing item7 @ Import".
                                wip.HandleError(e, workItem, this.Name);
                                anyFailed = true;
                            }
                            catch (WorkerStoppedException)
                            {
                                workItem.RevertFailed();
                                throw;
                            }
                        }
                    }
                }
            }
            // The base worker treats true as a suggestion to stop, and it stops only if a stop was
            // also requested.
            return anyFailed;
        }

        protected override void FinishWork(bool failed)
        {
            foreach (var wip in _processors)
            {
                wip.FinishWork(failed);
            }
        }

        /// <summary>
        /// WorkItemProcessor.WorkerStatus reads this property.
        /// </summary>
        protected internal WorkerStatus WorkerStatus
        {
            get
            {
                return this.GetWorkerStatus<WorkerStatus>();
            }
        }

        protected override void UpdateWorkerStatusInfo(WorkerStatus workerstatus, DateTime lastQueryTime)
        {
            foreach (var wip in _processors)
            {
                wip.UpdateWorkerStatusInfo(workerstatus, lastQueryTime);
            }
        }
        /// <summary>
        /// These re-declare the base methods with wider access, because WorkItemProcessor's helpers
        /// call them through its Worker property.
        /// </summary>
        protected internal new bool CheckIsStopRequested(bool ignoreAbortRequest = false, bool checkStopConditionIsActual = false)
        {
            return base.CheckIsStopRequested(ignoreAbortRequest, checkStopConditionIsActual);
        }

        protected internal new void CheckCanContinue(Exception exception = null)
        {
            base.CheckCanContinue(exception);
        }
    }
}
