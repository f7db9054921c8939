namespace GardeNo.Worker
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using System.Threading;
    using GardeNo.Logging;
    using GardeNo.Net;
    using GardeNo.States;
    using GardeNo.Threading;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Extensions;
    using GardeNo.Worker.Error;
    using GardeNo.Worker.Progress;

    /// <summary>
    /// Abstract implementation of a worker.
    /// When deriving from this class, focus on "doing the work" and spare yourself "how to do it".
    /// The complex part, like thread handling and control, logging, progress calculation, state monitoring
    /// are already implemented for you!
    /// </summary>
    public abstract class AbstractWorker : IWorker, INamed
    {
        /// <summary>
        /// Time while <see cref="WaitForStart"/> is waiting (after being triggered) before (re-)checking
        /// for a new request (e.g. to start running)
        /// </summary>
        public static readonly TimeSpan WAIT_FOR_START_RECHECK_INTERVAL = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Time to wait (up to) until <see cref="StopAbortCancellationToken"/> is cancelled when stopping
        /// or pausing is requested.
        /// 
        /// Rational: In derived classes, people tend to check the result of calling
        /// CancellationToken.IsCancellationRequested with every excuted read/write call in a loop for
        /// termination-criterion. This can result in a very "heavy" cancellation checking if the reads/writes
        /// are block-wise and the blocksize is rather small or the data are located on a network file system.
        /// Instead of checking for cancellation before every read/write call, one might check when cancellation is requested
        /// and a certain time has elapsed.
        /// </summary>
        public static readonly TimeSpan IMMEDIATELY_STOP_DELAY = TimeSpan.FromSeconds(2);
        
        private static readonly Object _LOCK_FOR_COUNTER = new object();
        private static int _ID_COUNTER = 0;
        
        private readonly MutableState<WorkerState> _state = new MutableState<WorkerState>(WorkerState.Init);
        private readonly string _id;
        private readonly MutableBooleanState _cancelEnabled = new MutableBooleanState(false);
        private readonly MutableConditionalBooleanState _pause;
        private readonly ORConditionalBooleanState _cooperativeStop;
        private readonly Trigger<bool> _cancelStateChange = new Trigger<bool>();
        private readonly Trigger<WorkerState> _stateChange = new Trigger<WorkerState>();

        private ParentSettings _parentSettings;
        private WorkerAbortedException _abortException;
        private bool _pauseOrStop;
        private CancellationTokenSource _stopAbortCancellation;
        private WorkerStatus _cachedWorkerStatus;
        private Object _workerTag;
        private IProgressCalculator _progressCalculator;
        private Thread _runThread;
        private IErrorProtocol _errorProtocol;
        private ILogger _logger;
        private int _callCount;

        /// <summary>
        /// Creates an instance of <code>AbstractWorker</code>
        /// </summary>
        /// <param name="name">
        /// The worker name – if null, <code>GetType().Name</code> is used.
        /// The final worker id is automatically built as <nobr><code>Name@&lt;N&gt;</code></nobr>,
        /// with <code>&lt;N&gt;</code> being a sequence number of all worker instances.
        /// </param>
        protected AbstractWorker(string name = null)
        {
            lock(_LOCK_FOR_COUNTER)
            {
                if (name == null)
                {
                    name = GetType().Name;
                }

                name = name.Replace('.', '_');
                name = name.Replace('[', '(');
                name = name.Replace(']', ')');
                name = name.Replace('@', '_');

                _ID_COUNTER++;
                _id = name + "@" + _ID_COUNTER.ToString(CultureInfo.InvariantCulture);
            }

            _state.StateChanged += delegate(IState<WorkerState> e)
                                   {
                                       GetWorkerStatus<WorkerStatus>().WorkerState = e.Value;
                                       this._stateChange.Fire(e.Value);
                                   };
            
            _pause = new MutableConditionalBooleanState(name, false) { Reason = L10N.bl() };

            _cooperativeStop = new ORConditionalBooleanState(name);
            _cooperativeStop.Add(_pause);
            _cooperativeStop.StateChanged += this._stopConditionStateChanged;

            SetErrorProtocol(new ErrorProtocol());
        }

        private void _stopConditionStateChanged(IBooleanState e)
        {
            // only take action if working (busy)
            if (this.WorkerState.IsWorking())
            {
                bool value = e.Value;
                Logger.Debug(L10N.bm(), this.Id, value ? L10N.bn() : L10N.bo());

                _cancelStateChange.Fire(value);

                if (value)
                {
                    AsyncCallUtilities.DelayedInvoke(IMMEDIATELY_STOP_DELAY, delegate
                    {
                        if (this.WorkerState.IsRunning() && _cooperativeStop.GetValue(true) && !_pauseOrStop &&
                            _stopAbortCancellation != null)
                        {
                            _pauseOrStop = true;
                            _stopAbortCancellation.Cancel();
                            _stopAbortCancellation = new CancellationTokenSource();

                            if (!this.WorkerState.IsRunning())
                            {
                                _pauseOrStop = false;
                            }
                            else if (_pause.Value)
                            {
                                // the work stands still from here on (its sub workers wait to start)
                                SetPaused(true);
                            }
                        }
                    });
                }
                else if (_pauseOrStop)
                {
                    // resumed while the work was still running
                    SetPaused(false);
                }
            }
        }
        #region Identification
        /// <summary>
        /// The name of this worker.
        /// </summary>
        public string Name
        {
            get { return GetNameFromWorkerId(_id); }
        }

        /// <summary>
        /// Gets the worker name from a worker id
        /// </summary>
        /// <param name="workerId">The worker id.</param>
        /// <returns>The qualified name of this worker</returns>
        public static string GetNameFromWorkerId(string workerId)
        {
            ArgumentChecker.CheckNotNull(workerId, L10N.bp());

            int pos = workerId.IndexOf('@');
            
            if (pos >= 0)
            {
                return workerId.Substring(0, pos);
            }

            return workerId;
        }

        /// <summary>
        /// The full (qualified) name of this stage, combining all stages above and the own name.
        /// </summary>
        public string FullName
        {
            get
            {
                if (_parentSettings == null)
                {
                    return Name;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(_parentSettings.Parent.FullName);

                if (_parentSettings.Role != null)
                {
                    sb.Append('[');
                    sb.Append(_parentSettings.Role);
                    sb.Append(']');
                }
                else
                {
                    sb.Append('.');
                }

                sb.Append(Name);

                return sb.ToString();
            }
        }

        /// <summary>
        /// The unique identifier of this worker instance.
        /// It consists of the <see cref="Name"/>, a “@”, and consecutive IDs of the instance.
        /// </summary>
        public string Id
        {
            get { return _id; }
        }

        /// <summary>
        /// The object holding the flag if the cancel functionality is currently enabled.
        /// </summary>
        public virtual IBooleanState CancelEnabled
        {
            get { return _cancelEnabled; }
        }

        /// <summary>
        /// Identifies the pause request
        /// </summary>
        public MutableConditionalBooleanState PauseRequested
        {
            get { return _pause; }
        }

        /// <summary>
        /// Identifies if a cooperative life cycle action should be taken
        /// </summary>
        public IConditionalContainerBooleanState StopCondition
        {
            get { return _cooperativeStop; }
        }

        /// <summary>
        /// The stop cause, if one
        /// </summary>
        public string StopReason
        {
            get { return _cooperativeStop.Reason; }
        }

        /// <summary>
        /// Provides the thread running this worker (available
        /// once this worker has been started).
        /// </summary>
        public Thread RunThread
        {
            get { return _runThread; }
        }

        /// <summary>
        /// Checks if the currently executed thread is this worker thread.
        /// </summary>
        public bool IsRunThread
        {
            get { return _runThread == Thread.CurrentThread; }
        }

        /// <summary>
        /// The logger used for logging messages/errors of this worker
        /// </summary>
        public ILogger Logger
        {
            get { return _logger == null ? (Parent == null ? Logging.Logger.Instance : Parent.Logger) : _logger; }
            set { _logger = value; }
        }
        #endregion

        #region Error handling
        /// <summary>
        /// The object that holds and provides the errors occurred while processing
        /// of this worker and its child workers.
        /// </summary>
        public IErrorProtocol ErrorProtocol
        {
            get { return _errorProtocol; }
        }

        /// <summary>
        /// Exchanges the protocol where errors of this worker and it's children are collected.
        /// <param name="errorProtocol">The new error protocol.</param>
        /// </summary>
        private void SetErrorProtocol(IErrorProtocol errorProtocol)
        {
            lock (this)
            {
                ArgumentChecker.CheckNotNull(errorProtocol, L10N.bq());

                if (_errorProtocol != null)
                {
                    _errorProtocol.ErrorEntryAdded -= this.OnErrorEntryAdded;
                }

                _errorProtocol = errorProtocol;
                _errorProtocol.ErrorEntryAdded += OnErrorEntryAdded;
            }
        }

        /// <summary>
        /// Invoked when <see cref="ErrorProtocol"/> notification about an added error.
        /// The default implementation logs errors (<see cref="Logger"/>) and aborts on Fatal severity.
        /// </summary>
        /// <param name="errorEntry">The error.</param>
        protected virtual void OnErrorEntryAdded(ErrorEntry errorEntry)
        {
            if (errorEntry.Owner != null && errorEntry.Owner != this.ErrorProtocol)
            {
                return;
            }

            switch (errorEntry.Severity)
            {
                case ErrorSeverity.Warning:
                    Logger.Exception(LogLevel.Warning, errorEntry.Exception);
                    break;
                case ErrorSeverity.Fatal:
                    if (!(errorEntry.Exception is WorkerAbortedException))
                    {
                        Logger.Exception(LogLevel.Fatal, errorEntry.Exception);
                    }

                    this.Abort();
                    break;
                default:
                    Logger.Exception(LogLevel.Error, errorEntry.Exception);
                    break;
            }
        }
        #endregion

        #region Worker status & progress
        /// <summary>
        /// Overridden by derived classes to create an instance of their specific <code>WorkerInfo</code>
        /// based sub-class.
        /// </summary>
        /// <seealso cref="GetWorkerStatus{TInfoType}"/>
        protected virtual WorkerStatus CreateWorkerStatus()
        {
            return new WorkerStatus();
        }

        /// <summary>
        /// Obtains the current status, being initialized with id, name.
        /// Derived classes can override this method additionally to write their specific <nobr>status.</nobr>
        /// </summary>
        /// <returns><code>WorkerInfo</code>-based worker status.</returns>
        protected TInfoType GetWorkerStatus<TInfoType>() where TInfoType : WorkerStatus
        {
            if (_cachedWorkerStatus == null)
            {
                lock (this)
                {
                    if (_cachedWorkerStatus == null)
                    {
                        this._cachedWorkerStatus = CreateWorkerStatus();
                        this._cachedWorkerStatus.WorkerId = this.Id;
                        this._cachedWorkerStatus.WorkerRole = this._parentSettings == null
                            ? null
                            : this._parentSettings.Role;
                        this._cachedWorkerStatus.WorkerTag = this._workerTag;
                    }
                }
            }
            return (TInfoType) (object) _cachedWorkerStatus;
        }

        /// <summary>
        /// Queries the current worker status. Among standard properties as well as specific
        /// properties provided by <see cref="UpdateWorkerStatusInfo"/>, the statuses of this
        /// worker and all sub-workers as well as progress are filled.
        /// </summary>
        /// <typeparam name="TInfoType">
        /// The expected type of worker status object. This type (or a type derived)
        /// must be delivered by <see cref="CreateWorkerStatus"/>, otherwise an exception is
        /// thrown.
        /// </typeparam>
        /// <returns>The worker status.</returns>
        public virtual TInfoType QueryStatusInfo<TInfoType>() where TInfoType : WorkerStatus
        {
            ArgumentChecker.CheckTrue(GetWorkerStatus<WorkerStatus>() is TInfoType, L10N.cz(), typeof(TInfoType).FullName);

            WorkerStatus status = (WorkerStatus) GetWorkerStatus<WorkerStatus>().Clone();
            status.WorkerId = this.Id;
            status.WorkerRole = this._parentSettings == null ? null : this._parentSettings.Role;
            status.WorkerTag = this._workerTag;
            status.LastQueryTime = DateTime.Now;
            status.StopReason = StopReason;

            ProgressCalculator.QueryWorkerProgress(status);
            UpdateWorkerStatusInfo(status, status.LastQueryTime);

            return (TInfoType) (object) status;
        }

        /// <summary>
        /// Allows derived worker implementations to adjust the worker status.
        /// The default implementation doesn't do anything.
        /// </summary>
        /// <param name="workerstatus">
        /// The worker status as it was queried (latest).
        /// This object must be updated according to the current
        /// status of the worker.
        /// The object has the specific type as it was returned from <see cref="CreateWorkerStatus"/>.
        /// </param>
        /// <param name="lastQueryTime">
        /// In case of periodic calls, the query time of the previous query.
        /// <code>DateTime.MinValue</code>, if it's the first query.
        /// </param>
        protected virtual void UpdateWorkerStatusInfo(WorkerStatus workerstatus, DateTime lastQueryTime)
        {
        }

        /// <summary>
        /// Obtains the <see cref="IProgressCalculator"/> object responsible for the
        /// progress calculation of this worker (and new implementation').
        /// </summary>
        /// <typeparam name="TProgressCalculator">The type of IProgressCalculator that this workers handles.</typeparam>
        /// <returns>{@link IProgressCalculator} object</returns>
        public TProgressCalculator GetProgressCalculator<TProgressCalculator>()
            where TProgressCalculator : IProgressCalculator
        {
            return (TProgressCalculator) ProgressCalculator;
        }

        /// <summary>
        /// Returns an object to be used to estimate the work progress during <see cref="Work"/> execution.
        /// </summary>
        /// <returns>An object that knows how to predict this workers' progress when it is working.</returns>
        public IProgressCalculator ProgressCalculator
        {
            get
            {
                if (_progressCalculator == null)
                {
                    lock (this)
                    {
                        if (_progressCalculator == null)
                        {
                            _progressCalculator = CreateProgressCalculator();
                        }
                    }
                }
                return _progressCalculator;
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="IProgressCalculator"/>. The default implementation returns <see cref="WorkProgressCalculator"/>.
        /// Override in derived classes if necessary.
        /// </summary>
        protected virtual IProgressCalculator CreateProgressCalculator()
        {
            return new WorkProgressCalculator(this);
        }
        #endregion

        #region Core (runnable things)
        #region Properties
        /// <summary>
        /// The current life cycle state (<see cref="WorkerState"/>) of this worker.
        /// </summary>
        public IState<WorkerState> State
        {
            get { return _state; }
        }

        /// <summary>
        /// The current life cycle state (<see cref="WorkerState"/>) of this worker.
        /// </summary>
        public WorkerState WorkerState
        {
            get { return _state.Value; }
        }

        /// <summary>
        /// Pauses or resumes the execution of a running worker.
        /// This method must be called from within the <code>Work</code> method!
        /// </summary>
        /// <param name="paused">If <code>true</code>, pauses the execution; resumes otherwise.</param>
        protected void SetPaused(bool paused)
        {
            using (_state.BlockNotifiction())
            {
                WorkerState state = State.Value;

                if (paused && state == WorkerState.Running)
                {
                    _state.SetValue(WorkerState.Paused);
                    ProgressCalculator.RecordInterval(WorkerState.Running);
                }
                else if (!paused && state == WorkerState.Paused)
                {
                    _state.SetValue(WorkerState.Running);
                    ProgressCalculator.RecordInterval(WorkerState.Paused);
                }
            }
        }

        /// <summary>
        /// Waits until the worker thread has finished.
        /// </summary>
        /// <returns>
        /// <code>true</code>, if this worker has ended and succeeded successfully; 
        /// <code>false</code>, if this worker was aborted (i.e. <code>Abort()</code> was called 
        /// and the thread terminated because an exception was thrown) or failed because an unhandled
        /// exception occurred.
        /// </returns>
        public bool WaitToStop()
        {
            while (State.Value == WorkerState.Init || State.Value == WorkerState.Running)
            {
                if (IsRunThread)
                {
                    throw new ArgumentException(L10N.cx());
                }
                _stateChange.WaitForTrigger(true);
            }
            return State.Value != WorkerState.Stopped && State.Value != WorkerState.Paused && State.Value != WorkerState.Failed;
        }

        /// <summary>
        /// The cancellation token for stop/abort operation.
        /// One can use this to supply a cancellation token to async calls like reads and writes.
        /// </summary>
        protected CancellationToken StopAbortCancellationToken
        {
            get
            {
                return this._stopAbortCancellation != null
                    ? this._stopAbortCancellation.Token
                    : CancellationToken.None;
            }
        }

        /// <summary>
        /// Waits until the worker is in any state than in its <c>init</c> state.
        /// </summary>
        /// <returns><code>true</code>, if this worker successfully initialized, <code>false</code> if the initialization failed.</returns>
        public bool WaitToFinishInitialization()
        {
            while (State.Value == WorkerState.Init)
            {
                if (IsRunThread)
                {
                    throw new ArgumentException(L10N.cy());
                }
                _stateChange.WaitForTrigger(true);
            }

            return State.Value != WorkerState.Failed;
        }

        /// <summary>
        /// Waits until the worker has finished successfully or failed (fatal error or exception).
        /// </summary>
        /// <returns><code>true</code>, if this worker was successful, <code>false</code> if it failed.</returns>
        public bool WaitToFinishOrFail()
        {
            while (!this.WorkerState.IsTerminated())
            {
                if (IsRunThread)
                {
                    throw new ArgumentException(L10N.cz0());
                }
                _stateChange.WaitForTrigger(true);
            }

            return State.Value != WorkerState.Failed;
        }

        /// <summary>
        /// Writes the current execution state to the passed stream.
        /// </summary>
        public virtual void SaveState(Stream stream)
        {
            ArgumentChecker.CheckNotNull(stream, L10N.cz1());

            WorkerSerialState serialState = new WorkerSerialState();
            SaveState(serialState);
            new BinaryFormatter().Serialize(stream, serialState);
        }

        /// <summary>
        /// Restores the execution state from the passed stream.
        /// </summary>
        public virtual void RestoreState(Stream stream)
        {
            ArgumentChecker.CheckNotNull(stream, L10N.cz1());

            WorkerState actualState = this.WorkerState;
            actualState.AssertIsNot(WorkerState.Running);

            WorkerSerialState serialState = (WorkerSerialState) new BinaryFormatter().Deserialize(stream);
            RestoreState(serialState);
        }

        /// <summary>
        /// Stores the of current execution state. Can be restored with
        /// <see cref="RestoreState(WorkerSerialState)"/>. 
        /// Override the method to provide persistence for your worker.
        /// </summary>
        /// <seealso cref="RestoreState(WorkerSerialState)"/>
        protected virtual void SaveState(WorkerSerialState serialState)
        {
        }

        /// <summary>
        /// Restores execution state that has been stored with
        /// <see cref="SaveState(WorkerSerialState)"/>.
        /// Override the method to provide persistence for your worker.
        /// </summary>
        /// <seealso cref="SaveState(WorkerSerialState)"/>
        protected virtual void RestoreState(WorkerSerialState serialState)
        {
        }
        #endregion
        #region Parent handling
        internal ParentSettings ParentSettingsLocation()
        {
            return _parentSettings;
        }

        /// <summary>
        /// The parent worker, <code>null</code> if none
        /// </summary>
        public IWorker Parent
        {
            get { return ParentSettingsLocation() == null ? null : ParentSettingsLocation().Parent; }
        }

        /// <summary>
        /// The worker role, as known to the parent.
        /// </summary>
        public string ParentRole
        {
            get { return ParentSettingsLocation() == null ? null : ParentSettingsLocation().Role; }
        }

        /// <summary>
        /// Registers this worker to a parent.
        /// </summary>
        /// <param name="settings">The containing relationship.</param>
        public void RegisterParent(ParentSettings settings)
        {
            ArgumentChecker.CheckNotNull(settings, L10N.d0());

            lock (this)
            {
                if (this._parentSettings != null)
                {
                    throw new IllegalStateException(L10N.bx());
                }

                this._parentSettings = settings;

                this.SetErrorProtocol(new OwnedErrorProtocol(this.GetParentErrorProtocol));
                _cooperativeStop.Add(_parentSettings.Parent.StopCondition);
            }
        }

        /// <summary>
        /// Unregisters the worker from its parent (if it has one)
        /// </summary>
        /// <param name="settings">The settings that have been used to register this worker.</param>
        public void UnregisterParent(ParentSettings settings)
        {
            ArgumentChecker.CheckNotNull(settings, L10N.d0());

            lock (this)
            {
                if (_parentSettings == null)
                {
                    return;
                }

                if (_parentSettings != settings)
                {
                    throw new ArgumentException(L10N.cc());
                }

                this._cooperativeStop.Remove(_parentSettings.Parent.StopCondition);
                this.SetErrorProtocol(new ErrorProtocol());
                _parentSettings = null;
            }
        }
        #endregion
        #region Controlling the life cycle
        /// <summary>
        /// Checks if the worker has been aborted (i.e. <see cref="Abort"/> was called).
        /// </summary>
        public bool AbortRequested
        {
            get { return _abortException != null; }
        }

        /// <summary>
        /// Resets the worker so that it can be restarted.
        /// Override to additionally reset the derived worker's state and reset it's actual state.
        /// </summary>
        /// <exception cref="IllegalStateException">
        /// The worker is in a state that doesn't allow a reset
        /// </exception>
        /// <seealso cref="AbstractWorker.WorkerState"/>
        public void Reset()
        {
            this.WorkerState.AssertIsNot(WorkerState.Running, WorkerState.Stopped, WorkerState.Paused);

            using (_cancelEnabled.BlockNotifiction())
            {
                using (_state.BlockNotifiction())
                {
                    _cancelEnabled.SetValue(true);

                    _runThread = null;
                    _abortException = null;
                    _pauseOrStop = false;
                    _stopAbortCancellation = new CancellationTokenSource();

                    if (_cachedWorkerStatus != null)
                    {
                        _cachedWorkerStatus.Clear();
                    }

                    this.ErrorProtocol.Clear();

                    _state.SetValue(WorkerState.Init);
                    ProgressCalculator.Clear();
                }
            }
        }

        /// <summary>
        /// Indicates how often this worker has been successfully called, i.e. how often
        /// <see cref="Work"/> has been called so far.
        /// </summary>
        protected int CallCount
        {
            get { return _callCount; }
        }

        /// <summary>
        /// Resets and initializes the worker.
        /// </summary>
        /// <returns>
        /// <code>true</code>, if the initialization has been cancelled and terminated 
        /// because an exception was thrown; 
        /// <code>false</code>, if this worker has been initialized and stopped.
        /// </returns>
        private bool _StartRun()
        {
            Reset();
            WorkerState.AssertIs(WorkerState.Init);
            
            lock (this)
            {
                _runThread = Thread.CurrentThread;
                _callCount = 0;
            }

            Logger.Debug(L10N.d1(), Id);
            ProgressCalculator.RecordInterval(WorkerState.Init);
            
            _cancelEnabled.SetValue(false);
            
            bool fail = true;
            try
            {
                Initialize();
                
                _cancelEnabled.SetValue(true);
                WorkerState.AssertIs(WorkerState.Init);

                using (_state.BlockNotifiction())
                {
                    _state.SetValue(WorkerState.Stopped);
                    ProgressCalculator.RecordInterval(WorkerState.Init);
                    fail = false;
                }
            }
            catch (System.Exception e)
            {
                _ProcessFail(e, false);
            }
            finally
            {
                _pauseOrStop = false;
            }

            return fail;
        }

        /// <summary>
        /// Continues  a worker that has been stopped.
        /// </summary>
        /// <returns>
        /// <code>true</code>, if the work has been cancelled and terminated 
        /// because an exception was thrown; 
        /// <code>false</code>, if this worker had been stopped and can be restarted.
        /// </returns>
        private bool _ContinueRun()
        {
            WorkerState actualState = WorkerState;
            actualState.AssertIs(WorkerState.Stopped, WorkerState.Paused);
            ArgumentChecker.CheckTrue(_runThread == Thread.CurrentThread, L10N.bs());

            using (_state.BlockNotifiction())
            {
                _state.SetValue(WorkerState.Running);
                ProgressCalculator.RecordInterval(WorkerState.Stopped);
                _callCount++;

                _pauseOrStop = false;
            }

            Logger.Debug(L10N.d2(), Id);

            try
            {
                bool stopped = Work();

                if (stopped)
                {
                    if (AbortRequested)
                    {
                        _ProcessFail(_abortException, true);
                    }
                    else
                    {
                        _ProcessFinish();
                    }
                    return true;
                }

                if (ErrorProtocol.HasErrorsOf(ErrorSeverity.Fatal))
                {
                    _ProcessFail(null, true);
                    return true;
                }

                if (_abortException != null)
                {
                    try
                    {
                        throw _abortException;
                    }
                    catch (WorkerAbortedException e)
                    {
                        _ProcessFail(e, true);
                    }
                    return true;
                }

                if (_pause.Value)
                {
                    SetPaused(true);
                    return false;
                }

                using (_state.BlockNotifiction())
                {
                    _state.SetValue(WorkerState.Stopped);
                    ProgressCalculator.RecordInterval(WorkerState.Running);
                }

                return false;
            }
            catch (WorkerAbortedException we)
            {
                _ProcessFail(we, true);
                return true;
            }
            catch (System.Exception e)
            {
                _ProcessFail(e, true);
                return true;
            }
            finally
            {
                _pauseOrStop = false;
            }
        }

        private void _ProcessFinish()
        {
            bool hadErrors = ErrorProtocol.HasErrorsOf(ErrorSeverity.Fatal) || ErrorProtocol.HasErrorsOf(ErrorSeverity.Error);

            using (_state.BlockNotifiction())
            {
                ProgressCalculator.RecordInterval(State.Value);

                if (hadErrors)
                {
                    _state.SetValue(WorkerState.FinishedWithErrors);
                }
                else
                {
                    _state.SetValue(WorkerState.FinishedSuccessful);
                }

                try
                {
                    Finalize(false);
                }
                catch (System.Exception e)
                {
                    Logger.Exception(e, L10N.d3(), this);
                }

                if (_stopAbortCancellation != null)
                {
                    _stopAbortCancellation.Dispose();
                }
                
                lock (this)
                {
                    _runThread = null;
                    _stopAbortCancellation = null;
                }

                ProgressCalculator.RecordInterval(hadErrors ? WorkerState.FinishedWithErrors : WorkerState.FinishedSuccessful);
            }
        }

        private void _ProcessFail(System.Exception e, bool callFinsh)
        {
            using (_state.BlockNotifiction())
            {
                WorkerState hadState;

                lock (this)
                {
                    if (State.Value == WorkerState.Failed)
                    {
                        return;
                    }

                    hadState = State.Value;
                }
                
                ProgressCalculator.RecordInterval(State.Value);
                _state.SetValue(WorkerState.Failed);
                _cancelStateChange.Fire(false);

                if (e != null)
                {
                    if (e is WorkerAbortedException)
                    {
                        if (!((WorkerAbortedException)e).IsSilentAbort && hadState != WorkerState.Init)
                        {
                            Logger.Exception(LogLevel.Fatal, e);
                            ErrorProtocol.AddFatal(e);
                        }
                    }
                    else
                    {
                        Logger.Exception(LogLevel.Fatal, e, L10N.d4(), Name);
                        ErrorProtocol.AddFatal(e);
                    }
                }
                else
                {
                    Logger.Error(L10N.d5(), this);
                }

                if (callFinsh)
                {
                    try
                    {
                        this.Finalize(true);
                    }
                    catch (System.Exception e1)
                    {
                        Logger.Exception(e1, L10N.d6(), Name);
                    }
                }

                if (_stopAbortCancellation != null)
                {
                    _stopAbortCancellation.Dispose();
                }
                lock(this)
                {
                    _runThread = null;
                    _stopAbortCancellation = null;
                }

                ProgressCalculator.RecordInterval(WorkerState.Failed);
            }
        }

        /// <summary>
        /// Stops the worker if it is currently running, initializing or stopping. If the worker
        /// is stopped, calling <code>Abort</code> will wake it up for aborting.
        /// The method must not be called if the worker is in its <c>Run()</c> method during
        /// initialization, execution or eventually in the <c>Finalize(bool)</c> method
        /// (i.e. internally caused an abort/termination).
        /// </summary>
        /// <param name="reason">An explanation text.</param>
        /// <seealso cref="AbortReason"/>
        /// <seealso cref="WorkerAbortedException"/>
        public virtual void Abort(string reason = null)
        {
            bool abortExceptionCreated = false;

            lock (this)
            {
                if (_abortException == null && !WorkerState.IsTerminated())
                {
                    _abortException = new WorkerAbortedException(this, reason);
                    abortExceptionCreated = true;
                }
            }

            if (abortExceptionCreated)
            {
                if (State.Value == WorkerState.Running || State.Value == WorkerState.Paused)
                {
                    if (IsRunThread)
                    {
                        throw _abortException;
                    }

                    if (_stopAbortCancellation != null)
                    {
                        _stopAbortCancellation.Cancel();
                    }

                    // the exception is thrown and caught so that it carries a stack trace
                    try
                    {
                        throw _abortException;
                    }
                    catch (WorkerAbortedException e)
                    {
                        _abortException = e;
                    }
                }
                else if (State.Value == WorkerState.Stopped || State.Value == WorkerState.Init)
                {
                    try
                    {
                        throw _abortException;
                    }
                    catch (WorkerAbortedException e)
                    {
                        _ProcessFail(e, State.Value != WorkerState.Init);
                    }
                }

                _cancelStateChange.Fire(_cooperativeStop.Value);
            }
        }

        /// <summary>
        /// The abort reason passed with the last <see cref="Abort(string)"/> request (if any).
        /// This will reset to <c>null</c> on a <see cref="Reset()"/> call.
        /// </summary>
        protected string AbortReason
        {
            get { return _abortException == null ? null : _abortException.AbortReason; }
        }

        /// <summary>
        /// Runs the worker: Calls <see cref="Initialize()"/> once, then calls <see cref="Work()"/> and
        /// guards the call with <code>State</code> state calls. Also, if the work is stopped
        /// by the worker (i.e. <code>Work()</code> returns <code>true</code>),
        /// the run method waits until new activity is requested (<see cref="WaitForStart"/>) is called,
        /// then calls <code>Work()</code> again. If <code>Work()</code> returns <code>false</code>,
        /// the <code>Finalize()</code> method is called and this thread returns.
        /// </summary>
        /// <param name="returnOnStop">
        /// If <code>true</code>, this method returns (after finalizing) with <code>false</code>.
        /// </param>
        /// <returns>
        /// <code>true</code>, if <code>Work()</code> has completed its work successfully; 
        /// <code>false</code>, if this worker has been stopped and <code>returnOnStop</code>
        /// is specified.
        /// </returns>
        public bool Run(bool returnOnStop)
        {
            WorkerState state = WorkerState;
            state.AssertIs(WorkerState.Init, WorkerState.Stopped);

            try
            {
                bool fail = false;

                if (!state.IsSleeping())
                {
                    // Init phase
                    fail = _StartRun();
                }

                while (!fail)
                {
                    if (CheckIsStopRequested())
                    {
                        if (returnOnStop)
                        {
                            return false;
                        }
                        WaitForStart();
                    }

                    // Work phase
                    fail = _ContinueRun();
                }

                return true;
            }
            catch (System.Exception e)
            {
                _ProcessFail(e, true);
                return true;
            }
        }
        #endregion
        #region Asynchronous calling
        private void _DoRunAsync(bool returnOnStop, Action<IWorker, bool> onAsyncFinished)
        {
            bool result = Run(returnOnStop);

            if (onAsyncFinished != null)
            {
                onAsyncFinished(this, result);
            }
        }

        /// <summary>
        /// Asynchronously run the worker. This will deploy a new thread that runs <code>Run</code>.
        /// </summary>
        /// <param name="returnOnStop">
        /// If <code>true</code>, the run thread will terminate if stopped before sleeping.
        /// </param>
        /// <param name="onAsyncFinished">
        /// If a non-<code>null</code> reference is passed, it will be called when the asynchronous call to
        /// <code>Run</code> completes. The worker instance will be passed as first
        /// and completion state as second param.
        /// </param>
        public void RunAsync(bool returnOnStop, Action<IWorker, bool> onAsyncFinished = null)
        {
            string threadName = string.Format(L10N.d7(), GetType().Name);
            Thread workerThread = new Thread(new ThreadRunner(new Action<bool, Action<IWorker, bool>>(_DoRunAsync), returnOnStop, onAsyncFinished).Run) { Name = threadName };
            workerThread.Start();
        }
        #endregion
        #region Intermittence of execution
        /// <summary>
        /// Blocks until the worker is allowed to start again.
        /// <seealso cref="CheckIsStopRequested(bool,bool)"/>
        /// </summary>
        protected virtual void WaitForStart()
        {
            Logger.Debug(L10N.d8(), Id);

            lock (_cancelStateChange.SyncLock)
            {
                while (CheckIsStopRequested())
                {
                    _cancelStateChange.WaitForTrigger(true, WAIT_FOR_START_RECHECK_INTERVAL);
                }
            }
        }

        /// <summary>
        /// Checks if the server pr the ancestors (through the containing relationship,
        /// see <see cref="IWorker.Parent"/>) allow to start/resume execution.
        /// </summary>
        /// <param name="ignoreAbortRequest">
        /// If <code>true</code>, an abort request from within the worker's <see cref="Parent"/> is ignored; 
        /// if <code>false</code>, <see cref="Abort"/> is thrown.
        /// </param>
        /// <param name="checkStopConditionIsActual">
        /// If <code>true</code>, the actual evaluation of the <see cref="StopCondition"/> is
        /// controlled (sums up the values of the elements).
        /// </param>
        /// <returns>
        /// <code>true</code>, if the worker has to stop operation.
        /// <code>false</code> if the worker is allowed to continue to run
        /// </returns>
        /// <seealso cref="WaitForStart"/>
        protected virtual bool CheckIsStopRequested(bool ignoreAbortRequest = false, bool checkStopConditionIsActual = false)
        {
            if (_abortException != null && !ignoreAbortRequest)
            {
                throw _abortException;
            }

            return _pauseOrStop || _cooperativeStop.GetValue(checkStopConditionIsActual);
        }

        /// <summary>
        /// Checks if the server pr the ancestors (through the containing relationship,
        /// see <see cref="IWorker.Parent"/>) allow to continue execution
        /// (like in <see cref="CheckIsStopRequested"/>. If execution is not allowed,
        /// this method will reset <see cref="PauseRequested"/> object and throw a new
        /// <see cref="WorkerStoppedException"/>, otherwise it will rethrow the passed
        /// <param name="exception">An exception thrown by a call to text <code>CheckStop()</code></param>
        /// exception.
        /// </summary>
        /// <remarks>
        /// The argument should be the result of catching an exception thrown by a call to <see cref="CheckIsStopRequested()"/>.
        /// </remarks>
        protected void CheckCanContinue(System.Exception exception = null)
        {
            if (CheckIsStopRequested())
            {
                _pauseOrStop = false;
                throw new WorkerStoppedException(this);
            }

            if (exception != null)
            {
                exception.PreserveStackTrace();
                throw exception;
            }
        }
        #endregion
        #endregion

        #region Tagging
        /// <summary>
        /// A Tag specific to the current attempt of execution that can be used
        /// from derived implementations to attach custom data.
        /// </summary>
        public object Tag
        {
            get { return _workerTag; }
            set { _workerTag = value; }
        }

        /// <summary>
        /// Typed access to <code>Tag</code> property.
        /// </summary>
        /// <typeparam name="T">Expected type of tag object.</typeparam>
        /// <returns><code>Tag</code>-property type casted to <code>T</code>.</returns>
        public T GetTag<T>()
        {
            return (T) _workerTag;
        }
        #endregion

        #region Extensibility for derived workers
        /// <summary>
        /// Allows the derived worker to initialize the new run attempt, e.g. by setting
        /// properties to a well defined initial value. This method is called once with the worker
        /// state ("life cycle status") being <code>WorkerState#Init</code>.
        /// Derived code must not call it directly.
        /// This method is only called once during runtime of the worker.
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// Allows the derived implementation to start working after initialization is complete.
        /// It is called periodically for as long as the current worker state allows it (<code>WorkerState#cansleep()</code>).
        /// If this implementation checks the return value of
        /// <code>Worker#checkIsStopRequested()</code> and returns <code>false</code> if it is <code>true</code>,
        /// then the server is given control over further (re-)start of work.
        /// </summary>
        /// <returns>
        /// If <code>true</code>, the work has completed and the runtime environment for this
        /// worker can be torn down.
        /// If <code>false</code>, the work execution has been interrupted and should be
        /// continued later (depending on the current <code>WorkerState</code>.)
        /// </returns>
        /// <seealso cref="CheckIsStopRequested(bool,bool)"/>
        protected abstract bool Work();

        /// <summary>
        /// Allows cleanup to be done before the thread this worker is running on terminates.
        /// This method must be called by derived implementations.
        /// </summary>
        /// <param name="failed">
        /// <code>false</code> if the worker has completed its task successfully,
        /// <code>true</code> otherwise.
        /// </param>
        protected abstract void Finalize(bool failed);
        #endregion

        /// <summary>
        /// Obtains a string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            string extra = ToStringExtra();
            extra = string.IsNullOrEmpty(extra) ? string.Empty : (" "+extra);

            return string.Format(L10N.d9(),
                                 this.GetType().Name,
                                 _id,
                                 this.WorkerState,
                                 _abortException == null ? string.Empty : (", |Abort (exit criterion)" + (_abortException.AbortReason == null ? string.Empty : (": " + _abortException.AbortReason + "|"))),
                                 _cooperativeStop.Value ? (", |Stop (cooperative, exit criterion): " + StopReason)+"|" : string.Empty,
                                 CancelEnabled.Value ? ", |cancel enabled|" : string.Empty,
                                 ProgressCalculator.Progress.ToString(),
                                 extra
                );
        }

        /// <summary>
        /// Overridden by derived classes to provide additional information about this instance
        /// </summary>
        protected virtual string ToStringExtra()
        {
            return null;
        }

        private IErrorProtocol GetParentErrorProtocol()
        {
            return _parentSettings.Parent.ErrorProtocol;
        }
    }
}
