using System;
using System.Collections.Generic;
using System.Linq;

using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Worker.Error;
using GardeNo.Worker.Progress;

namespace GardeNo.Worker.WorkItem
{
    /// <summary>
    /// The base class for workers working on a
    /// <see cref="IWorkItemContainer{TWorkItem}">work item container</see>
    /// during its <see cref="AbstractWorker.Work"/> phase.
    /// </summary>
    /// <typeparam name="TWorkItemContainer">
    /// The type of <see cref="IWorkItemContainer{TWorkItem}">work item container</see> to be
    /// worked on.
    /// </typeparam>
    /// <typeparam name="TWorkItem">
    /// The type of work item to be processed
    /// in the work item container
    /// of type <typeparamref name="TWorkItemContainer"/>
    /// </typeparam>
    public abstract class AbstractWorkItemWorker<TWorkItemContainer, TWorkItem> : AbstractWorker 
        where TWorkItemContainer : IWorkItemContainer<TWorkItem>
        where TWorkItem: class, IWorkItem
    {
        /// <summary>
        /// The maximum degree of parallelism of the <see cref="AsyncExecutionScope"/> used in <see cref="Work"/>
        /// </summary>
        public const int MAX_DEGREE_OF_PARALLELISM = -1;
        #region Fields

        /// <summary>
        /// The actual work item container
        /// </summary>
        readonly TWorkItemContainer workItemContainer;
        /// <summary>
        /// The actual <see cref="IWorkItemEnumerator{TWorkItem}">enumerator</see> enumerating
        /// over the work items within the currently
        /// processed work item container
        /// </summary>
        IWorkItemEnumerator<TWorkItem> worker;
        /// <summary>
        /// The work items that are dispatched but not yet finished, by their key
        /// </summary>
        readonly SortedDictionary<string, TWorkItem> pullBackWorkItemsCurWork;

        #endregion Fields

        #region constructors

        /// <summary>
        /// Constructor taking the name of the worker and the container to work with.
        /// </summary>
        /// <param name="name">
        /// The name of the worker for identification, i.e. for finding it in the process
        /// tree
        /// </param>
        /// <param name="workItemContainer">
        /// The work item container to work for/with.
        /// </param>
        public AbstractWorkItemWorker(string name, TWorkItemContainer workItemContainer)
            : base(name)
        {
            // This dictionary is created before the container check, and the container listener is
            // attached only after it exists.
            this.pullBackWorkItemsCurWork = new SortedDictionary<string, TWorkItem>();
            ArgumentChecker.CheckNotNull(workItemContainer, "workItemContainer");

            this.workItemContainer = workItemContainer;
            // The listener is attached before the first recalculation, so changes made from now on
            // are counted through the event.
            workItemContainer.WorkItemStateListener += this.CalculateTotalWork;
            // This virtual call runs inside the base constructor. A derived override therefore
            // runs before the derived constructor body and sees its fields unset, for example
            // _processors in WorkItemProcessorWorker.
            this.RecalculateTotalWork();
        }

        #endregion constructors
        #region WorkerProperties

        /// <summary>
        /// The work item container this worker works on.
        /// </summary>
        public TWorkItemContainer WorkItemContainer { get { return this.workItemContainer; } }

        /// <summary>
        /// Retrieves the <see cref="OperationProgressCalculator"/> of this worker.
        /// </summary>
        public OperationProgressCalculator ProgressCalculator
        {
            get
            {
                return GetProgressCalculator<OperationProgressCalculator>();
            }
        }

        /// <summary>
        /// Abstract implementation of <see cref="AbstractWorker.CreateProgressCalculator"/>.
        /// </summary>
        /// <returns>
        /// Returns a <see cref="IProgressCalculator"/>
        /// </returns>
        protected override IProgressCalculator CreateProgressCalculator()
        {
            return new OperationProgressCalculator(this);
        }

        /// <summary>
        /// Creates an <see cref="IProgressMonitor"/> for a <see cref="WorkTask"/>
        /// that is currently in use by this instance. If there is no such <see cref="WorkTask"/>
        /// for this <see cref="IWorker">worker</see>, i.e. there exists no task for its
        /// <see cref="OperationProgressCalculator"/>, this method defaults to
        /// <see cref="DefaultProgressMonitor"/>.
        /// 
        /// Please feel free to override this method to exercise more specific monitors or
        /// track progress differently.
        /// </summary>
        /// <param name="work">
        /// The units of <i>work</i> (see <see cref="WorkTask.CreateProgressMonitor(long)"/>
        /// for a definition
        /// </param>
        /// <returns>
        /// Returns an instance of <see cref="IProgressMonitor"/> actually reflecting the
        /// progress monitor of the currently
        /// active <see cref="WorkTask"/> of the <see cref="ProgressCalculator">progress calculator
        /// </see> of this instance. If there is no such <see cref="WorkTask"/>
        /// for this <see cref="IWorker">worker</see>, i.e. there exists no task for its
        /// <see cref="OperationProgressCalculator"/>, this method defaults to
        /// <see cref="DefaultProgressMonitor"/>.
        /// </returns>
        protected IProgressMonitor CreateProgressMonitor(long work = -1)
        {
            // Only the first active task supplies the monitor. With no active task, a
            // DefaultProgressMonitor is used instead.
            WorkTask[] activeTasks = this.ProgressCalculator.CurrentWorkTasks;
            IProgressMonitor progressMonitor;
            if (activeTasks.Length < 1)
            {
                progressMonitor = new DefaultProgressMonitor();
            }
            else
            {
                progressMonitor = activeTasks[0].CreateProgressMonitor(work);
            }
            // The type check also catches a DefaultProgressMonitor returned by a task. Every such
            // monitor is tied to the worker's stop/abort token.
            if (progressMonitor is DefaultProgressMonitor)
            {
                ((DefaultProgressMonitor)progressMonitor).RegisterCancellationToken(
                   this.StopAbortCancellationToken
                );
            }
            return progressMonitor;
        }
        #endregion WorkerProperties

        #region Work item enumeration properties
        /// <summary>
        /// Retrieves the current enumerator for work items.
        /// <para>
        /// Please be aware that the retrieved enumerator is only valid for state
        /// <see cref="WorkerState.Work"/>. After work state has finished this call will
        /// return <c>null</c>.
        /// </para>
        /// </summary>
        protected IWorkItemEnumerator<TWorkItem> CurrentWorkItemEnumerator { get { return this.worker; } }

        /// <summary>
        /// Convenience method which delegates to <see cref="IWorkItemEnumerator{TWorkItem}.CurrentIsPushedBack"/> of
        /// <see cref="CurrentWorkItemEnumerator"/>.
        /// 
        /// Please be aware that this is only valid for state
        /// <see cref="WorkerState.Work"/>.
        /// </summary>
        public bool CurrentIsPushedBack { get { return this.CurrentWorkItemEnumerator.CurrentIsPushedBack; } }
        #endregion Work item enumeration properties

        #region Work item processing template methods
        /// <summary>
        /// <para>
        /// Method is immediately called after this worker's state has entered
        /// <see cref="WorkerState.Work"/> and before <see cref="Work"/>.
        /// </para>
        /// <para>
        /// Unfortunately we can't dispatch this call via <see cref="AbstractWorker.Initialize"/>
        /// directly. Reason for that is, that the work item enumerator
        /// has to be created before <b>any</b> code here is executed.
        /// </para>
        /// </summary>
        protected abstract void InitializeWork();
        /// <summary>
        /// <para>
        /// Do work <b>for</b> a single <typeparamref name="TWorkItem"/>. It is <b>not</b>
        /// safe to call worker methods asynchronously. However, call
        /// <see cref="AbstractWorker.CheckIsStopRequested(bool, bool)"/> regularly and
        /// abort processing if this method returns <c>true</c>.
        /// </para>
        /// </summary>
        /// <param name="workItem">
        /// The current <typeparamref name="TWorkItem"/>
        /// </param>
        /// <returns>
        /// Returns <c>true</c> if this worker is suggested to stop. If a stop was requested as well,
        /// the work item is kept to be processed again on the next run of <see cref="Work"/>.
        /// </returns>
        protected abstract bool ProcessWorkItem(TWorkItem workItem);
        /// <summary>
        /// <para>
        /// Method is immediately called just before <see cref="AbstractWorker.Finish"/> is
        /// being called but after <see cref="AbstractWorker.Work"/> has completed.
        /// </para>
        /// </summary>
        /// <param name="failed">
        /// <c>true</c> is this method was invoked due to <see cref="WorkerState.Work"/> was
        /// aborted due to exceptions,
        /// <c>false</c> if <see cref="ProgressState.Finished"/> is reached.
        /// Since it is guaranteed that this method will be always called (even if your code
        /// is not called for a while due to exceptions!) please return as fast as possible
        /// if the value is <c>true</c>!
        /// 
        /// Please be aware that even if <paramref name="failed"/> is <c>false</c> it can
        /// be that some work item(s) are unfinished yet.
        /// </param>
        protected abstract void FinishWork(bool failed);

        #endregion Template methods

        #region Work item manipulation

        /// <summary>
        /// Automatically called via <see cref="WorkItemContainer"/> listener when the work
        /// to be done is up for calculation.
        /// <para>
        /// Sub classes should override this method to update the work
        /// to be done.
        /// </para>
        /// </summary>
        protected virtual void CalculateTotalWork(TWorkItem workItem)
        {

        }

        /// <summary>
        /// Calls <see cref="CalculateTotalWork"/> for every work item of the <see cref="WorkItemContainer"/>.
        /// </summary>
        void RecalculateTotalWork()
        {
            // Every item already in the container is counted once. Items added later are counted
            // through the WorkItemStateListener event.
            foreach (TWorkItem workItem in this.workItemContainer)
            {
                this.CalculateTotalWork(workItem);
            }
        }
        #endregion Work item manipulation

        #region state machine implementation
        /// <summary>
        /// Abstract implementation of <see cref="AbstractWorker.Initialize"/>.
        /// <para>
        /// The core work of initializing a <see cref="AbstractWorkItemWorker{TWorkItemContainer,TWorkItem}">worker</see>
        /// leverages <see cref="InitializeWork"/> (implemented by sub classes).
        /// </para>
        /// <para>
        /// Sub classes are free to setup anything needed for initializing their work by overriding
        /// <see cref="InitializeWork"/>.
        /// </para>
        /// </summary>
        protected override void Initialize()
        {
            // The enumerator must exist before InitializeWork, because subclass code may use
            // CurrentWorkItemEnumerator.
            this.worker = this.workItemContainer.CreateEnumerator();
            InitializeWork();
        }

        /// <summary>
        /// <para>
        /// Abstract implementation of <see cref="AbstractWorker.Work"/>.
        /// </para>
        /// <para>
        /// The core work of processing a
        /// <see cref="AbstractWorkItemWorker{TWorkItemContainer,TWorkItem}">worker</see>'s
        /// work items
        /// leverages <see cref="ProcessWorkItem"/> (implemented by sub classes).
        /// </para>
        /// <para>
        /// Work items left unfinished by a prior run are dispatched first. There is no need(!) to do any
        /// error handling in <see cref="ProcessWorkItem"/> since the code below handles all exceptions
        /// that might occur for every work item:
        /// <list type="number">
        /// <item>A <see cref="WorkerStoppedException"/> stops processing; the work item is kept for the next run
        /// </item>
        /// <item>A <see cref="WorkerAbortedException"/> is passed on
        /// </item>
        /// <item>Any other exception stops processing if a stop was requested; otherwise it is passed
        /// to <see cref="HandleError"/>
        /// </item>
        /// </list>
        /// </para>
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if there are no other work items to be processed.
        /// Returns <c>false</c> if there might be work left, but this worker is required to
        /// stop.
        /// </returns>
        protected override bool Work()
        {
            Logger.Debug("Entered Work(): {0}.", this);
			
            IWorkItemEnumerator<TWorkItem> wiEnum;
            // The lock guards the enumerator against Finalize, which disposes it and sets it to
            // null. A local copy is used once the lock is released.
            lock (this)
            {
                if (this.worker == null)
                {
                    Logger.Debug("Exiting work (no enumerator).");
                    return true;
                }
                wiEnum = this.worker;
            }

            // A one-element array serves as a stop flag shared by reference with every dispatched
            // action, including those running in parallel.
            bool[] processResult = new bool[1];

            // process work items parallel
            using (var scope = new AsyncExecutionScope(MAX_DEGREE_OF_PARALLELISM,ExecWorkItemAsyncHandler))
            {
                // Items still in pullBackWorkItemsCurWork were dispatched earlier but not
                // finished, for example after a stop. They run again before the enumerator moves
                // on.
                if (!DispatchWorkingPulledbackWorkItems(scope))
                {
                    Logger.Debug("Exiting work (pulled back): {0}.", this);
                    return false;
                }

                // Check if we got a stop signal. If so, break right here
                // If the worker was aborted, CheckIsStopRequested will throw and exception
                // that will then be catched by our caller.
                processResult[0] |= CheckIsStopRequested(false, false);
                // The stop flag is checked before MoveNext, so an item is not pulled from the
                // enumerator once stopping has begun.
                while (!processResult[0] && wiEnum.MoveNext())
                {
                    TWorkItem workItem = wiEnum.Current;

                    // The key is the index as eight hex digits, with the pushed-back index after
                    // an underscore when the item was pushed back. Index 26 gives "0000001A", and
                    // index 26 with pushed-back index 3 gives "0000001A_00000003".
                    // SortedDictionary keeps the keys in that order.
                    string entry = wiEnum.CurrentIsPushedBack
                                   ? string.Format("{0:X8}_{1:X8}", wiEnum.CurrentIndex, wiEnum.PushedBackIndex)
                                   : string.Format("{0:X8}", wiEnum.CurrentIndex);
                    lock (this.pullBackWorkItemsCurWork)
                    {
                        // The item is registered before it is dispatched, so a stop during its run
                        // leaves it here for the next Work call. Dictionary.Add throws if the same
                        // key is registered twice.
                        pullBackWorkItemsCurWork.Add(entry, workItem);
                    }

                    // An execution mode not handled by any case is registered above but never
                    // dispatched, so it stays in the dictionary.
                    switch (GetWorkItemExecutionMode(workItem))
                    {
                        case WorkItemExecutionMode.Serial:
                            scope.RunSync(ExecWorkItemSyncAction, entry, workItem, processResult);
                            break;
                        case WorkItemExecutionMode.SerialParallel:
                            scope.RunSyncParallel(ExecWorkItemSyncAction, entry, workItem, processResult);
                            break;
                        case WorkItemExecutionMode.Parallel:
                            scope.RunAsync(ExecWorkItemSyncAction, entry, workItem, processResult);
                            break;
                    }

                    processResult[0] |= CheckIsStopRequested(false, false);
                }
                // wait for all remaining work items to be processed
                if (!processResult[0])
                {
                    // This waits for the items that run in parallel. Unfinished items are
                    // dispatched once more only if no stop was raised while waiting, and a stop
                    // from that second dispatch ends the run.
                    scope.Wait();
                    // check work items again
                    if (!processResult[0] && !DispatchWorkingPulledbackWorkItems(scope))
                    {
                        processResult[0] = true;
                    }
                }
            }


            // Only the shared flag decides the result. True means the run completed, and false
            // means items may remain for the next run.
            if (!processResult[0])
            {
                Logger.Debug("Exiting work (regular finish): {0}.", this);
                return true;
            }
            else
            {
                Logger.Debug("Exiting work (pulled back): {0}.", this);
                return false;
            }
        }

        /// <summary>
        /// Re-dispatches all work items that were dispatched before but are not finished yet.
        /// The re-dispatching will be accomplished in the same way the <see cref="Work"/> process does.
        /// </summary>
        /// <param name="scope">
        /// The <see cref="AsyncExecutionScope"/> to be used for processing. It is expected to know how
        /// actually to dispatch <see cref="ExecWorkItemSyncAction"/> calls.
        /// </param>
        /// <returns>
        /// Returns <c>true</c> on success, <c>false</c> if processing is to be stopped.
        /// </returns>
        bool DispatchWorkingPulledbackWorkItems(AsyncExecutionScope scope)
        {
            // This flag is separate from the one in Work, so a stop raised by a re-dispatched item
            // is seen here only through CheckIsStopRequested.
            bool[] processResult = new bool[1];
            KeyValuePair<string, TWorkItem>[] workItems;
            lock (this.pullBackWorkItemsCurWork)
            {
                // A snapshot is taken because finishing items remove themselves from the
                // dictionary while this loop runs.
                workItems = this.pullBackWorkItemsCurWork.ToArray();
            }
            foreach (var wrk in workItems)
            {
                var wim = GetWorkItemExecutionMode(wrk.Value);
                switch (wim)
                {
                    case WorkItemExecutionMode.Serial:
                        scope.RunSync(ExecWorkItemSyncAction, wrk.Key, wrk.Value, processResult);
                        break;
                    case WorkItemExecutionMode.SerialParallel:
                        scope.RunSyncParallel(ExecWorkItemSyncAction, wrk.Key, wrk.Value, processResult);
                        break;
                    case WorkItemExecutionMode.Parallel:
                        scope.RunAsync(ExecWorkItemSyncAction, wrk.Key, wrk.Value, processResult);
                        break;
                }

                processResult[0] |= CheckIsStopRequested(false, false);
                if (processResult[0])
                {
                    return false;
                }
            }
            return !processResult[0];
        }

        /// <summary>
        /// <para>
        /// Retrieves the <see cref="WorkItemExecutionMode">execution mode for the specified work item</see>.
        /// </para>
        /// <para>
        /// The default implementation returns <see cref="WorkItemExecutionMode.Serial"/>.
        /// The default implementation ignores the specified work item.
        /// </para>
        /// </summary>
        /// <param name="workItem">
        /// The workItem to determine the <see cref="WorkItemExecutionMode">execution mode for</see>.
        /// Please be advised that the work item has not been processed by implementing
        /// <see cref="ProcessWorkItem"/> and all work item dependent information might be in an unreliable
        /// state. 
        /// </param>
        /// <returns>
        /// Returns the <see cref="WorkItemExecutionMode">execution mode for the specified work item</see>
        /// </returns>
        protected virtual WorkItemExecutionMode GetWorkItemExecutionMode(TWorkItem workItem)
        {
            // Execution mode "serial" is the only safe mode for our default implementation
            return WorkItemExecutionMode.Serial;
        }

        /// <summary>
        /// Default implementation of the handler for the <see cref="AsyncExecutionScope.ExecuteActionCaller"/> sent to <see cref="ExecWorkItemSyncAction"/>.
        /// Derivations can override it to perform any before or after work item action, but it is recommended
        /// that the passed object is invoked such that <see cref="ExecWorkItemSyncAction"/> is executed as intended, too.
        /// </summary>
        /// <param name="caller"></param>
        protected virtual void ExecWorkItemAsyncHandler(AsyncExecutionScope.ExecuteActionCaller caller)
        {
            // Overrides must call InvokeNext, or the work item action is never run.
            caller.InvokeNext();
        }

        /// <summary>
        /// <para>
        /// Synchronous handling of a work item.
        /// </para>
        /// </summary>
        /// 
        /// <param name="key">
        /// The workitem key for accessing the workitem; also the key in
        /// <see cref="pullBackWorkItemsCurWork"/>.
        /// </param>
        /// <param name="workItem">
        /// Corresponds to <paramref name="key"/>
        /// </param>
        /// <param name="processResult">
        /// Set to <c>true</c> if you want to cancel further processing.
        /// </param>
        /// <remarks>
        /// This method delegates the actual work item handling to <see cref="ProcessWorkItem"/>.
        /// </remarks>
        void ExecWorkItemSyncAction(string key, TWorkItem workItem, bool[] processResult)
        {
            // removeFromWork, despite its name, keeps the item in pullBackWorkItemsCurWork when it
            // is true, because the finally block removes only when it is false.
            bool removeFromWork = false; // use for exception handler to control if the work item is kept for further work 
            try
            {
                // Both conditions must hold to keep the item: ProcessWorkItem suggests stopping,
                // and a stop is really requested. The |= also sets the shared stop flag.
                if (ProcessWorkItem(workItem) 
                    && (processResult[0] |= CheckIsStopRequested(false, false)))
                {
                    // Hack: Quit the work process but do not revert changes to the work item.
                    //       We do not want to lose work we did. Just quit the current Work state executation.
                    removeFromWork = true;
                }
            }
            catch (WorkerStoppedException)
            {
                // Stop requested from work item. Make sure that we stop the worker!!
                removeFromWork = true;
                // The stop is written into the shared flag, so the Work loop and the other
                // dispatches end.
                processResult[0] = true;
            }
            catch (WorkerAbortedException)
            {
                // An abort is passed on unchanged and skips error handling. The finally block
                // still removes the item.
                throw;
            }
            catch (Exception e)
            {
                // If the worker is requested to stop, stop this worker and don't
                // treat the exception as an error of the work item.
                if (processResult[0] |= CheckIsStopRequested(true, true))
                {
                    // Hack: Quit the work process but do not revert changes to the work item.
                    //       We do not want to lose work we did. Just quit the current Work state executation.
                    removeFromWork = true;
                    processResult[0] = true;
                }
                else {

                    try
                    {
                        // The error is recorded and the item counts as done. Any exception from
                        // HandleError other than stop or abort is swallowed.
                        HandleError(e, workItem);
                    }
                    catch (WorkerStoppedException)
                    {
                        removeFromWork = true;
                        processResult[0] = true;
                    }
                    catch (WorkerAbortedException)
                    {
                        throw;
                    }
                    catch {}
                }
            }
            finally
            {
                // A completed or failed item is removed. A stopped item stays and is dispatched
                // again on the next run.
                if (!removeFromWork)
                {
                    lock (pullBackWorkItemsCurWork)
                    {
                        pullBackWorkItemsCurWork.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Abstract implementation of <see cref="AbstractWorker.Finalize"/>.
        /// <para>
        /// This is the counter part of <see cref="Initialize"/>, so it is used to release resources
        /// acquired by <see cref="Initialize"/>.
        /// </para>
        /// </summary>
        /// <param name="failed">
        /// <c>true</c> is this method was invoked due to <see cref="WorkerState.Work"/> was
        /// aborted due to exceptions,
        /// <c>false</c> if <see cref="ProgressState.Finished"/> is reached.
        /// Since it is guaranteed that this method will be always called (even if your code
        /// is not called for a while due to exceptions!) please return as fast as possible
        /// if the value is <c>true</c>!
        /// 
        /// Please be aware that even if <paramref name="failed"/> is <c>false</c> it can
        /// be that some work item(s) are unfinished yet.
        /// </param>
        protected override void Finalize(bool failed)
        {
            // FinishWork runs before the enumerator is disposed, so subclasses can still reach
            // CurrentWorkItemEnumerator in it.
            FinishWork(failed);

            // This pairs with the lock in Work. Once worker is null, a later Work call returns
            // true at once.
            lock (this)
            {
                if (this.worker != null)
                {
                    this.worker.Dispose();
                    this.worker = null;
                }
            }
        }

        #region Error Handling

        /// <summary>
        /// Deals with a thrown exception.
        /// </summary>
        /// <param name="exception">
        /// The <see cref="Exception"/> to handle.
        /// </param>
        /// <param name="workItem">
        /// The <typeparamref name="TWorkItem"/> that caused the exception
        /// </param>
        /// <param name="location">
        /// An optional annotation describing where <paramref name="exception"/> was thrown
        /// </param>
        protected virtual void HandleError(Exception exception, TWorkItem workItem, string location = null)
        {
            // determine the error severity
            ErrorSeverity severity = CalculateErrorServerityForException(exception);

            // write log messag
            Logger.Log(severity.ToLogLevel(), "Error while processing {0}", workItem.Name);

            // add exception to the error list
            ErrorProtocol.Add(severity, exception);
        }

        /// <summary>
        /// Determines the <see cref="ErrorSeverity">error severity</see>
        /// for a <see cref="Exception">thrown exception</see>.
        /// 
        /// <para>
        /// The default implementation of this method simply returns
        /// <see cref="ErrorSeverity.Error"/> for every exception. Sub classes
        /// should override this method to provide a more fine grained error handling mechanism.
        /// </para>
        /// </summary>
        /// <param name="exception">
        /// The <see cref="Exception"/> in question.
        /// </param>
        /// <returns>
        /// The <see cref="ErrorSeverity">error severity</see> to be connected with the given
        /// <paramref name="exception"/>. Sub classes should take care that a call to
        /// this method <b>always</b> returns a <b>valid</b> value.
        /// </returns>
        protected virtual ErrorSeverity CalculateErrorServerityForException(Exception exception)
        {
            // Every exception maps to Error unless a subclass overrides this method.
            return ErrorSeverity.Error;
        }

        #endregion
        #endregion state machine implementation
    }
}
