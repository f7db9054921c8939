using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;
using System.Resources;

namespace GardeNo.Worker {
    /// <summary>
    /// Serializable copy of worker information, displaying worker management information in a serializable way.
    /// </summary>
    [Serializable, DataContract]
    public class WorkerStatus : AbstractDeepTO, IProgressReportable, IArgumentAccessible, IEquatable<WorkerStatus> {
        /// <summary>
        /// Constructor for <see cref="WorkerStatus"/>.
        /// </summary>
        public WorkerStatus() {
        }

        /// <summary>
        /// Definition of property '<see cref="WorkerId"/>'
        /// </summary>
        public static readonly PropertyDefinition WORKER_ID_PROPERTY = PropertyDefinition.Register<string, WorkerStatus>("WorkerId", null);

        /// <summary>
        /// Definition of property '<see cref="WorkerRole"/>'
        /// </summary>
        public static readonly PropertyDefinition WORKER_ROLE_PROPERTY = PropertyDefinition.Register<string, WorkerStatus>("WorkerRole", null);

        /// <summary>
        /// Definition of property '<see cref="WorkerTag"/>'
        /// </summary>
        public static readonly PropertyDefinition WORKER_TAG_PROPERTY = PropertyDefinition.Register<object, WorkerStatus>("WorkerTag", null);

        /// <summary>
        /// Definition of property '<see cref="LastQueryTime"/>'
        /// </summary>
        public static readonly PropertyDefinition LAST_QUERY_TIME_PROPERTY = PropertyDefinition.Register<DateTime, WorkerStatus>("LastQueryTime", DateTime.MinValue);

        /// <summary>
        /// Definition of property '<see cref="WorkerState"/>'
        /// </summary>
        public static readonly PropertyDefinition WORKER_STATE_PROPERTY = PropertyDefinition.Register<WorkerState, WorkerStatus>("WorkerState", WorkerState.Init);

        /// <summary>
        /// Definition of property '<see cref="StopReason"/>'
        /// </summary>
        public static readonly PropertyDefinition STOP_REASON_PROPERTY = PropertyDefinition.Register<string, WorkerStatus>("StopReason", null);

        /// <summary>
        /// Definition of property '<see cref="Progress"/>'
        /// </summary>
        public static readonly PropertyDefinition PROGRESS_PROPERTY = PropertyDefinition.Register<IProgress, WorkerStatus>("Progress", () => new DefaultProgress());

        /// <summary>
        /// Definition of property '<see cref="CurrentStateStartTime"/>'
        /// </summary>
        public static readonly PropertyDefinition CURRENT_STATE_START_TIME_PROPERTY = PropertyDefinition.Register<DateTime, WorkerStatus>("CurrentStateStartTime", DateTime.MinValue);

        /// <summary>
        /// Definition of property '<see cref="OperationStatistics"/>'
        /// </summary>
        public static readonly PropertyDefinition OPERATION_STATISTICS_PROPERTY = PropertyDefinition.Register<OperationStatisticsTO, WorkerStatus>("OperationStatistics", () => new OperationStatisticsTO());

        /// <summary>
        /// Definition of property '<see cref="ArgumentNames"/>'
        /// </summary>
        public static readonly PropertyDefinition ARGUMENT_NAMES_PROPERTY = PropertyDefinition.Register<string[], WorkerStatus>("ArgumentNames", new string[0]);

        /// <summary>
        /// Definition of property '<see cref="ArgumentValues"/>'
        /// </summary>
        public static readonly PropertyDefinition ARGUMENT_VALUES_PROPERTY = PropertyDefinition.Register<object[], WorkerStatus>("ArgumentValues", new object[0]);

        /// <summary>
        /// Definition of property '<see cref="CurrentWorkTasks"/>'
        /// </summary>
        public static readonly PropertyDefinition CURRENT_WORKER_TASKS_PROPERTY = PropertyDefinition.Register<WorkTaskInfo[], WorkerStatus>("CurrentWorkerTasks", new WorkTaskInfo[0]);

        /// <summary>
        /// Definition of property '<see cref="ChildWorkerStatus"/>'
        /// </summary>
        public static readonly PropertyDefinition CHILD_WORKER_STATUS_PROPERTY = PropertyDefinition.Register<WorkerStatus[], WorkerStatus>("ChildWorkerStatus", null);

        /// <see cref="AbstractTO.Clear"/>
        public override void Clear() {
            // WorkerId is read before the base reset so the identity survives Clear; every other
            // property returns to its registered default.
            string lWorkerId = WorkerId;
            base.Clear();
            // The id is restored through SetPropertyValue rather than the setter, so a null id
            // from a never-initialised status does not throw here.
            SetPropertyValue(WORKER_ID_PROPERTY, lWorkerId);
        }

        /// <summary>
        /// The complete unique worker identifier.
        /// <seealso cref="AbstractWorker.GetNameFromWorkerId" /></summary>
        [DataMember]
        public string WorkerId {
            get => GetPropertyValue<string>(WORKER_ID_PROPERTY);

            internal set {
                // The id may never be null because WorkerName and GetRessourceId dereference it
                // without checks.
                ArgumentChecker.CheckNotNull(value, "value");
                SetPropertyValue(WORKER_ID_PROPERTY, value);
            }
        }

        /// <summary>
        /// A ressource identifier derived from the <see cref="WorkerName"/>.<para/>
        /// It is the part of the name behind the last inner type delimiter <code>+</code>
        /// and behind the last namespace delimiter <code>.</code>.
        /// </summary>
        public string WorkerRessourceId {
            get {
                string workerName = WorkerName;

                // The '+' cut happens before the '.' cut, so "A.B+C.D" becomes "C.D" and then "D";
                // a name without either delimiter is returned whole.
                int index = workerName.LastIndexOf('+');
                if (index >= 0) {
                    workerName = workerName.Substring(index + 1);
                }

                index = workerName.LastIndexOf('.');
                if (index >= 0) {
                    workerName = workerName.Substring(index + 1);
                }

                return workerName;
            }
        }

        /// <summary>
        /// An informal name for this instance of the <see cref="AbstractWorker">worker</see>, derived from the <see cref="WorkerId"/>.
        /// </summary>
        public string WorkerName => AbstractWorker.GetNameFromWorkerId(WorkerId);

        /// <summary>
        /// The role of this <see cref="AbstractWorker">worker</see>.
        /// Define this if a worker is vital for the process, but can be temporarily absent,
        /// e.g. in process pipelines.
        /// </summary>
        [DataMember]
        public string WorkerRole {
            get => GetPropertyValue<string>(WORKER_ROLE_PROPERTY);

            internal set => SetPropertyValue(WORKER_ROLE_PROPERTY, value);
        }

        /// <summary>
        /// A custom object reference to the tag object (if defined in <see cref="IWorker"/>, for example).
        /// </summary>
        [DataMember]
        public object WorkerTag {
            get => GetPropertyValue<object>(WORKER_TAG_PROPERTY);

            internal set => SetPropertyValue(WORKER_TAG_PROPERTY, value);
        }

        /// <summary>
        /// The last time the worker information was queried.
        /// </summary>
        [DataMember]
        public DateTime LastQueryTime {
            get => GetPropertyValue<DateTime>(LAST_QUERY_TIME_PROPERTY);

            set => SetPropertyValue(LAST_QUERY_TIME_PROPERTY, value);
        }

        /// <summary>
        /// The current state of this <see cref="AbstractWorker">worker</see>.<para/>
        /// This is a snapshot from the current state and immediately invalid when retrieved.<para/>
        /// To avoid unnecessary locking, this is not secured against concurrent access.
        /// </summary>
        [DataMember]
        public WorkerState WorkerState {
            get => GetPropertyValue<WorkerState>(WORKER_STATE_PROPERTY);

            set => SetPropertyValue(WORKER_STATE_PROPERTY, value);
        }

        /// <summary>
        /// The textual reason why the worker has been stopped or <code>null</code> if it is not stopped.
        /// </summary>
        [DataMember]
        public string StopReason {
            get => GetPropertyValue<string>(STOP_REASON_PROPERTY);

            internal set => SetPropertyValue(STOP_REASON_PROPERTY, value);
        }

        /// <summary>
        /// The current <see cref="Progress.IProgress">progress</see> of a running <see cref="IWorker">worker</see>.
        /// </summary>
        [DataMember]
        public IProgress Progress {
            get => GetPropertyValue<IProgress>(PROGRESS_PROPERTY);

            set => SetPropertyValue(PROGRESS_PROPERTY, value);
        }

        /// <summary>
        /// The start time of the <see cref="AbstractWorker">worker's</see> current <see cref="WorkerState"/> state.
        /// </summary>
        [DataMember]
        public DateTime CurrentStateStartTime {
            get => GetPropertyValue<DateTime>(CURRENT_STATE_START_TIME_PROPERTY);

            set => SetPropertyValue(CURRENT_STATE_START_TIME_PROPERTY, value);
        }

        /// <summary>
        /// All recorded operation statistics.
        /// </summary>
        [DataMember]
        public OperationStatisticsTO OperationStatistics => GetPropertyValue<OperationStatisticsTO>(OPERATION_STATISTICS_PROPERTY);

        /// <summary>
        /// A snapshot of the work stack, representing all currently active/inactive <see cref="IWorker">workers</see>.
        /// </summary>
        [DataMember]
        public WorkTaskInfo[] CurrentWorkTasks {
            get => GetPropertyValue<WorkTaskInfo[]>(CURRENT_WORKER_TASKS_PROPERTY);

            set {
                ArgumentChecker.CheckNotNull(value, "value");
                SetPropertyValue(CURRENT_WORKER_TASKS_PROPERTY, value);
            }
        }

        /// <summary>
        /// Return the current active work task status or <code>null</code> if the worker is not in working state.
        /// This is determined by <b><i>position(stack.length) = stack.length</i></b> and not by <see cref="WorkerState"/>.
        /// If more than one task are nested, the most deeply nested inner task status is returned.
        /// </summary>
        public WorkTaskInfo CurrentWorkTask {
            get {
                // The array is read once into a local so Length and the index refer to the same
                // snapshot even if the property is replaced concurrently.
                WorkTaskInfo[] workTasks = CurrentWorkTasks;
                if (workTasks.Length >= 1) {
                    // The last element is the innermost task; an empty stack gives null regardless
                    // of WorkerState.
                    return workTasks[workTasks.Length - 1];
                }

                return null;
            }
        }

        /// <summary>
        /// The worker implementation might provide an argument set to describe the current operation.
        /// This property contains all keys/ names of the current set of arguments.
        /// </summary>
        [DataMember]
        public string[] ArgumentNames {
            get => GetPropertyValue<string[]>(ARGUMENT_NAMES_PROPERTY);

            private set {
                ArgumentChecker.CheckNotNull(value, "value");
                // Each name is checked because GetArgumentValue calls Equals on every entry and
                // would fail on a null element.
                for (int i = 0; i < value.Length; i++) {
                    ArgumentChecker.CheckNotNull(value[i], string.Format("value[{0}] must not be <null>", i));
                }

                SetPropertyValue(ARGUMENT_NAMES_PROPERTY, value);
            }
        }

        /// <summary>
        /// The worker implementation might provide an argument set to describe the current operation.
        /// This property contains all values of the current set of arguments.
        /// </summary>
        [DataMember]
        public object[] ArgumentValues {
            get => GetPropertyValue<object[]>(ARGUMENT_VALUES_PROPERTY);

            private set {
                ArgumentChecker.CheckNotNull(value, "value");
                SetPropertyValue(ARGUMENT_VALUES_PROPERTY, value);
            }
        }

        /// <summary>
        /// Set an argument by name. If the name is not already set, it is set now.
        /// The current value is replaced by the newly passed value.
        /// </summary>
        [DataMember]
        public object this[string argumentName] {
            get { return GetArgumentValue(argumentName, false); }

            set {
                ArgumentChecker.CheckNotNull(argumentName, "argName");

                // Names and values are two parallel arrays; the lock keeps an append to both from
                // interleaving with another writer or reader on the same instance.
                lock (this) {
                    // The name lookup here uses FindIndexOf, while GetArgumentValue compares with
                    // InvariantCulture, so the two paths may not treat names identically.
                    int index = ArgumentNames.FindIndexOf(argumentName);
                    if (index < 0) {
                        // A new name always goes to the end, so its index equals the old name
                        // count and lines up with the values array position.
                        index = ArgumentNames.Length;
                        ArgumentNames = ArgumentNames.Add(argumentName);
                    }

                    // The values array may be shorter than the names array, so it is grown only
                    // when the index falls past its end.
                    if (index < ArgumentValues.Length) {
                        ArgumentValues[index] = value;
                    }
                    else {
                        // EnsureLength pads to index + 1, e.g. with 2 values and index 4 the array
                        // grows to 5 and slots 2 and 3 stay default.
                        ArgumentValues = ArgumentValues.EnsureLength(index + 1, false);
                        ArgumentValues[index] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Get Value of argument with name <code>argName</code>.
        /// </summary>
        public object GetArgumentValue(string argumentName, bool ignoreCase) {
            ArgumentChecker.CheckNotNull(argumentName, "argName");

            lock (this) {
                // After the loop, index equals ArgumentNames.Length when nothing matched, which
                // the next check turns into null.
                int index = 0;
                for (index = 0; index < ArgumentNames.Length; index++) {
                    if (ArgumentNames[index].Equals(argumentName, ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture)) {
                        break;
                    }
                }

                if (index >= ArgumentNames.Length) {
                    return null;
                }

                // A name without a matching value slot yields null, the same result as an unknown
                // name.
                if (index < ArgumentValues.Length) {
                    return ArgumentValues[index];
                }

                return null;
            }
        }

        /// <summary>
        /// Compute the resource id for the given prefix and this WorkerStatus: "<i>PREFIX</i><see cref="WorkerId"/>",
        /// where <code>.</code> characters are replaced by <code>_</code>.
        /// </summary>
        public string GetRessourceId(string prefix = null) {
            // A null prefix counts as empty, so "a.b" gives "a_b" and with prefix "W_" gives
            // "W_a_b".
            return (prefix == null ? string.Empty : prefix) + WorkerId.Replace('.', '_');
        }

        /// <summary>
        /// Get an resource message for the current worker state and fill the given message with positional argument values.
        /// 
        /// Compute the resource id for the given prefix and this WorkerStatus with <see cref="GetRessourceId"/>.
        /// Then try to format the resource string into given message. If the resource is missing, the resource id is returned.
        /// </summary>
        public string FormatMessage(ResourceManager resourceManager, string prefix = null, CultureInfo cultureInfo = null, params CalculateValueDelegate<WorkerStatus>[] calculateValueDelegates) {
            ArgumentChecker.CheckNotNull(resourceManager, "resourceManager");

            string iResourceId = GetRessourceId(prefix);
            // Without a culture the resource manager uses the current UI culture.
            string iMessage = cultureInfo == null ? resourceManager.GetString(iResourceId) : resourceManager.GetString(iResourceId, cultureInfo);
            if (iMessage == null) {
                // A missing resource returns the id itself rather than null, so callers always get
                // displayable text.
                return iResourceId;
            }

            return FormatMessage(iMessage, calculateValueDelegates);
        }

        /// <summary>
        /// Format given message string with positional argument values.
        /// 
        /// Arguments can be named: "$(name)" and they are resolved against the current <see cref="ArgumentValues"/>.
        /// Format may contain name and property with preceding string format: "$(0:YYYY-MM-DD T00:00:00)" or "$(name:YYYY-MM-DD T00:00:00)".
        /// A positional parameter must containg a valid index into <see cref="ArgumentNames"/>
        /// If the formatting fails, the exception text is returned.
        /// </summary>
        public string FormatMessage(string message, params CalculateValueDelegate<WorkerStatus>[] calculateValueDelegates) {
            // The variable syntax is "$(" ... ")"; names are resolved against this status.
            TextVariableReplacer replacer = TextVariableReplacer.FromText(message, this, "s?", "s?", "$(", ")");
            try {
                // The calculated accessor is registered after the replacer is created but before
                // ReplacedText is read, so delegate values take part in the replacement.
                replacer.RegisterKeyValueAccessor(new CalculatedValueAccessor<WorkerStatus>(this, calculateValueDelegates));
                return replacer.ReplacedText;
            }
            catch (Exception e) {
                // Any formatting failure returns the exception text instead of throwing, so a
                // broken resource string shows up in the output.
                return e.ToString();
            }
        }

        /// <summary>
        /// Get an resource message for the current worker state.
        /// 
        /// The message is formatted by the <see cref="CurrentWorkTask"/>, while the values of this <see cref="WorkerStatus"/>
        /// are available as fallback for the given value delegates.
        /// Returns <code>null</code> if there is no current work task.
        /// </summary>
        [Obsolete]
        public string FormatCurrentWorkTaskMessage(ResourceManager resourceManager, string prefix = null, CultureInfo cultureInfo = null, CalculateValueDelegate<WorkerStatus> workerStatusCalculateValueDelegate = null,
            params CalculateValueDelegate<WorkTaskInfo>[] calculateValueDelegates) {
            ArgumentChecker.CheckNotNull(resourceManager, "resourceManager");
            if (prefix == null) {
                prefix = string.Empty;
            }

            if (CurrentWorkTask != null) {
                if (workerStatusCalculateValueDelegate != null) {
                    // Order matters: the caller's delegates come first, then the optional status
                    // delegate, and finally the generic lookup on this status as the last
                    // fallback.
                    calculateValueDelegates = calculateValueDelegates.Add<CalculateValueDelegate<WorkTaskInfo>>((e, n) => workerStatusCalculateValueDelegate(this, n));
                }

                // CurrentWorkTask is evaluated again on the next line, so the stack could change
                // between the null check and the call.
                calculateValueDelegates = calculateValueDelegates.Add<CalculateValueDelegate<WorkTaskInfo>>((e, n) => CalculatedValueAccessor<WorkerStatus>.GetValue(this, n));
                return CurrentWorkTask.FormatMessage(resourceManager, prefix, cultureInfo, calculateValueDelegates);
            }

            return null;
        }

        /// <summary>
        /// Calculate value delegates for the current worker status.
        /// 
        /// The given delegates are extended: first by the given <paramref name="workerStatusCalculateValueDelegate"/>, if any,
        /// and secondly by a generic delegate, which tries to locate a value of this WorkerStatus.
        /// 
        /// Typically this method is used to determine the value delegates for a format of the CurrentWorkTask of this WorkerStatus
        /// to present information on stable properties and changing work task specific properties.
        /// </summary>
        public CalculateValueDelegate<WorkTaskInfo>[] GetCalculateValueDelegates(CalculateValueDelegate<WorkerStatus> workerStatusCalculateValueDelegate = null, params CalculateValueDelegate<WorkTaskInfo>[] calculateValueDelegates) {
            if (workerStatusCalculateValueDelegate != null) {
                // The status delegate ignores the task argument and always answers for this
                // WorkerStatus.
                calculateValueDelegates = calculateValueDelegates.Add<CalculateValueDelegate<WorkTaskInfo>>((e, n) => workerStatusCalculateValueDelegate(this, n));
            }

            // The generic lookup is appended last so it only applies when no earlier delegate
            // supplies the value.
            calculateValueDelegates = calculateValueDelegates.Add<CalculateValueDelegate<WorkTaskInfo>>((e, n) => CalculatedValueAccessor<WorkerStatus>.GetValue(this, n));
            return calculateValueDelegates;
        }

        /// <summary>
        /// Array of information on the child workers of the <see cref="IWorker">worker</see> in no specific order.
        /// </summary>
        [DataMember]
        public WorkerStatus[] ChildWorkerStatus {
            get => GetPropertyValue<WorkerStatus[]>(CHILD_WORKER_STATUS_PROPERTY);

            set => SetPropertyValue(CHILD_WORKER_STATUS_PROPERTY, value);
        }

        /// <summary>
        /// Get information on given child worker.
        /// </summary>
        public TInfoType GetChildStatus<TInfoType>(int index) where TInfoType : WorkerStatus {
            lock (this) {
                // ChildWorkerStatus is dereferenced without a null check, and its default is null,
                // so this throws when no children were set.
                ArgumentChecker.CheckRange(index, 0, ChildWorkerStatus.Length, "index");
                // The cast via object throws InvalidCastException if the child is not of
                // TInfoType.
                return (TInfoType) (object) ChildWorkerStatus[index];
            }
        }

        /// <summary>
        /// Return this status and all child status accepted by the given <paramref name="acceptor"/>, optionally recursive.
        /// </summary>
        public IEnumerable<WorkerStatus> FindChildStatus(Predicate<WorkerStatus> acceptor = null, bool recursive = true) {
            List<WorkerStatus> statusList = new List<WorkerStatus>();
            // A rejected root returns an empty list, so children are not examined even if they
            // would be accepted.
            if (acceptor != null && !acceptor(this)) {
                return statusList;
            }

            statusList.Add(this);
            CollectStatus(statusList, acceptor, recursive);
            return statusList;
        }

        private void CollectStatus(List<WorkerStatus> statusList, Predicate<WorkerStatus> acceptor = null, bool recursive = true) {
            if (ChildWorkerStatus != null) {
                foreach (var childWorkerStatus in ChildWorkerStatus) {
                    // A rejected child also hides its whole subtree, because recursion only
                    // descends through accepted nodes.
                    if (acceptor == null || acceptor(childWorkerStatus)) {
                        statusList.Add(childWorkerStatus);
                        if (recursive) {
                            childWorkerStatus.CollectStatus(statusList, acceptor, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Return this or the child worker status with the given worker name or <code>null</code>, when it could not be found.
        /// </summary>
        public WorkerStatus FindStatusByWorkerName(string workerName = null, bool recursive = true) {
            // A null name matches this status immediately, so the call returns the root.
            if (workerName == null || WorkerName.Equals(workerName)) {
                return this;
            }

            if (ChildWorkerStatus != null) {
                foreach (var childWorkerStatus in ChildWorkerStatus) {
                    if (childWorkerStatus.WorkerName.Equals(workerName)) {
                        return childWorkerStatus;
                    }

                    if (recursive) {
                        // The recursive call uses the default recursive flag, which is true, so
                        // the whole subtree is searched.
                        var status = childWorkerStatus.FindStatusByWorkerName(workerName);
                        if (status != null) {
                            return status;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Return the first child worker status that is running, or also stopped or paused if <paramref name="includeStopped"/> is set.
        /// Otherwise the default value is returned.
        /// </summary>
        public TInfoType FindRunningWorkerStatus<TInfoType>(bool includeStopped = true) where TInfoType : WorkerStatus {
            WorkerStatus[] childWorkerStatus = ChildWorkerStatus;
            if (childWorkerStatus != null) {
                for (int i = 0; i < childWorkerStatus.Length; i++) {
                    // The non-short-circuit '&' has no side effect here; Running matches in every
                    // case, and Stopped or Paused only match when includeStopped is set.
                    if (childWorkerStatus[i].WorkerState.IsInState(WorkerState.Running) || childWorkerStatus[i].WorkerState.IsWorking() & includeStopped) {
                        return (TInfoType) (object) childWorkerStatus[i];
                    }
                }

                return default(TInfoType);
            }

            return default(TInfoType);
        }

        /// <summary>
        /// Return all child worker status that are running, or also stopped or paused if <paramref name="includeStopped"/> is set.
        /// Returns <code>null</code> if there are no child workers.
        /// </summary>
        public WorkerStatus[] FindAllRunningWorkerStatus(bool includeStopped = true) {
            WorkerStatus[] childWorkerStatus = ChildWorkerStatus;
            if (childWorkerStatus != null) {
                // An empty child array gives an empty result, while a null one gives null.
                return includeStopped ? childWorkerStatus.Where(e => e.WorkerState.IsWorking()).ToArray() : childWorkerStatus.Where(e => e.WorkerState.IsRunning()).ToArray();
            }

            return null;
        }

        /// <summary>
        /// Return the child worker by <see cref="WorkerStatus.WorkerRole">role</see> or <code>null</code>, when it could not be found.
        /// </summary>
        public WorkerStatus FindChildStatusByRole(string role) {
            WorkerStatus[] childWorkerStatus = ChildWorkerStatus;
            if (childWorkerStatus != null) {
                for (int i = 0; i < childWorkerStatus.Length; i++) {
                    // Children without a role are skipped, so a null role never matches anything.
                    if (childWorkerStatus[i].WorkerRole != null) {
                        if (childWorkerStatus[i].WorkerRole.Equals(role)) {
                            return childWorkerStatus[i];
                        }
                    }
                }

                return null;
            }

            return null;
        }

        /// <seealso cref="AbstractTO.Equals(object)"/>
        public bool Equals(WorkerStatus other) {
            // Equality is delegated entirely to the base property comparison.
            return base.Equals(other);
        }

        /// <summary>
        /// Convert this value object to its textual representation.
        /// </summary>
        public override string ToString() {
            return ToString(true, new Indent("   "));
        }
    }
}
