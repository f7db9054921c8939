using System;
using GardeNo.Utilities;
using GardeNo.Worker.Error;
using GardeNo.Logging;
using GardeNo.Worker.Progress;

namespace GardeNo.Worker.WorkItem
{
    /// <summary>
    /// A pluggable step in the chain that WorkItemProcessorWorker runs for each item. It can be
    /// bound to only one worker at a time.
    /// </summary>
    public abstract class WorkItemProcessor<TWorkItemContainer, TWorkItem>
        where TWorkItemContainer : IWorkItemContainer<TWorkItem>
        where TWorkItem : class, IWorkItem
    {
        WorkItemProcessorWorker<TWorkItemContainer, TWorkItem> _worker;

        internal void Register(WorkItemProcessorWorker<TWorkItemContainer, TWorkItem> worker)
        {
            ArgumentChecker.CheckNotNull(worker, "worker");
            // Registering a processor with a second worker fails until it has been unregistered
            // from the first.
            ArgumentChecker.CheckTrueState(this._worker == null, "It is not possible to register a worker item processor for multiple workers at once.");
            this._worker = worker;
        }

        internal void Unregister(WorkItemProcessorWorker<TWorkItemContainer, TWorkItem> worker)
        {
            ArgumentChecker.CheckNotNull(worker, "worker");
            // Only the worker that registered the processor can unregister it.
            ArgumentChecker.CheckTrueState(this._worker == worker, "The specified worker is not the worker used to register this worker processor!");
            this._worker = null;
        }

        protected WorkItemProcessorWorker<TWorkItemContainer, TWorkItem> Worker { get { return _worker; } }

        /// <summary>
        /// These methods are called by the owning worker in registration order, once per processor.
        /// </summary>
        protected internal abstract void CalculateTotalWork(TWorkItem workItem);
        protected internal abstract void InitializeWork();

        /// <summary>
        /// <para>
        /// Do work <b>for</b> a single <typeparamref name="TWorkItem"/>. It is <b>not</b>
        /// safe to call worker methods asynchronously. However, call
        /// <see cref="CheckIsStopRequested(bool, bool)"/> regularly and
        /// abort processing if this method returns <c>true</c>.
        /// </para> 
        /// </summary>
        /// <param name="workItem"> 
        /// The current <typeparamref name="TWorkItem"/>
        /// </param> 
        protected internal abstract void ProcessWorkItem(TWorkItem workItem);
        protected internal abstract void FinishWork(bool failed);

        /// <summary>
        /// The default is empty. WorkItemProcessorWorker passes every status query on to all of its
        /// processors.
        /// </summary>
        protected internal virtual void UpdateWorkerStatusInfo(WorkerStatus workerstatus, DateTime lastQueryTime) { }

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
        protected internal virtual void HandleError(Exception exception, TWorkItem workItem, string location=null)
        {
            ArgumentChecker.CheckNotNull(workItem, "workItem");
            ErrorSeverity severity = CalculateErrorServerityForException(exception, workItem, location);
            // The location is appended after "@" when given. For example, "Error while processing
            // A @ W".
            string logMessage = location==null?
                string.Format("Error while processing {0}",  workItem.Name) : 
                string.Format("Error while processing {0} @ {1}", workItem.Name,location);
            HandleError(severity, exception, logMessage);
        }

        /// <summary>
        /// Deals with a thrown exception.
        /// </summary>
        /// <param name="severity">
        /// The <see cref="ErrorSeverity"/> of the exception
        /// </param>
        /// <param name="exception">
        /// The <see cref="Exception"/> to handle.
        /// </param>
        /// <param name="logMessage">
        /// An optional message to be logged
        /// </param>
        protected internal virtual void HandleError(ErrorSeverity severity, Exception exception, string logMessage)
        {
            // A null or empty message skips logging, but the exception is still added to the error
            // protocol.
            if (!string.IsNullOrEmpty(logMessage))
            {
                // write log messag    
                Logger.Log(severity.ToLogLevel(), logMessage);
            }
            // add exception to the error list
            ErrorProtocol.Add(severity, exception);
        }

        /// <summary>
        /// The default implementation of this method simply returns
        /// <see cref="ErrorSeverity.Error"/> for every exception. Sub classes
        /// should override this method to provide a more fine grained error handling mechanism.
        /// </summary>
        /// <param name="exception">
        /// The <see cref="Exception"/> in question.
        /// </param>
        /// <param name="workItem">
        /// The <typeparamref name="TWorkItem"/> that caused the exception
        /// </param>
        /// <param name="location">
        /// An optional annotation describing where <paramref name="exception"/> was thrown
        /// </param>
        /// <returns>
        /// The <see cref="ErrorSeverity">error severity</see> to be connected with the given
        /// <paramref name="exception"/>. Sub classes should take care that a call to
        /// this method <b>always</b> returns a <b>valid</b> value.
        /// </returns>
        protected virtual ErrorSeverity CalculateErrorServerityForException(Exception exception, TWorkItem workItem, string location = null)
        {
            return ErrorSeverity.Error;
        }

        #region worker properties
        /// <summary>
        /// These pass-through properties need a registered worker. Before Register, or after
        /// Unregister, _worker is null.
        /// </summary>
        protected ILogger Logger { get { return this.Worker.Logger; } }
        protected IErrorProtocol ErrorProtocol { get { return this.Worker.ErrorProtocol; } }
        protected OperationProgressCalculator ProgressCalculator { get { return this.Worker.ProgressCalculator; } }
        protected TWorkItemContainer WorkItemContainer { get { return _worker.WorkItemContainer; } }
        protected WorkerStatus WorkerStatus { get { return _worker.WorkerStatus; } }
        /// <summary>
        /// Call <see cref="AbstractWorker.CheckIsStopRequested(bool, bool)"/> on parent
        /// work item worker.
        /// </summary>
        protected bool CheckIsStopRequested(bool ignoreAbortRequest = false, bool checkStopConditionIsActual = false)
        {
            return Worker.CheckIsStopRequested(ignoreAbortRequest, checkStopConditionIsActual);
        }

        /// <summary>
        /// Call <see cref="AbstractWorker.CheckCanContinue"/> on parent
        /// work item worker.
        /// </summary>
        protected void CheckCanContinue(Exception exception=null)
        {
            Worker.CheckCanContinue(exception);
        }
        #endregion
    }
}
