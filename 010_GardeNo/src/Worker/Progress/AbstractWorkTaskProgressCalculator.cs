using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker.Statistics;

namespace GardeNo.Worker.Progress
{
    /// <summary>
    /// Provides the basic infrastructure for calculating progress from work tasks ({@link IWorkTask}).
    /// </summary>
    public abstract class AbstractWorkTaskProgressCalculator : AbstractProgressCalculator, IWorkTaskRecorder, WorkTask.IWorkTaskEventListener {
        #region Work task progress calculation
        /// <summary>
        /// Maps each recorded task to its parent and to the ratio of parent work per unit of this
        /// task's work. A top-level task maps to itself with ratio 0, which marks it as having no
        /// parent to forward work to.
        /// </summary>
        private readonly IDictionary<WorkTask, KeyValuePair<WorkTask, double>> currentWorkTasks
            = new Dictionary<WorkTask, KeyValuePair<WorkTask, double>>();
        /// <summary>
        /// Holds the default total work per task id. The value -1 means unknown. This map is read
        /// and written without taking the lock.
        /// </summary>
        private readonly IDictionary<string, long> defaultTotalWorkPerTaskId
            = new Dictionary<string, long>();
        /// <summary>
        /// Only one statistics object is kept at a time. Registering again replaces both it and its
        /// id filter.
        /// </summary>
        private OperationStatisticsTO operationStatistics;
        private string[] operationStatisticsWorkTaskIds;

        protected AbstractWorkTaskProgressCalculator(IWorker worker) : base(worker)
        {
        }

        /// <summary>Sets the operation statistics for a specified type of task that should be automatically
        /// updated when the specified work task is registered as controlled work task when the work is finished.</summary> 
        /// <param name="operationStatistics"> The operation statistics which shall be changed for all
        /// tasks with the specified task Id. </param> 
        /// <param name="workTaskIds"> The task Ids which represent the registered
        /// work tasks to which the specified operation statistics shall be attached. If no task Id is
        /// given then the operation statistics are attached to any registered
        /// work task. </param> 
        public void RegisterWorkTaskOperationStatistics(
            OperationStatisticsTO operationStatistics, params string[] workTaskIds)
        {
            ArgumentChecker.CheckNotNull(operationStatistics, "operationStatistics");

            lock (this)
            {
                this.operationStatistics = operationStatistics;

                // A null or empty id list stores null, and null means the statistics apply to
                // every task id.
                if (workTaskIds == null || workTaskIds.Length < 1)
                {
                    operationStatisticsWorkTaskIds = null;
                }
                else
                {
                    operationStatisticsWorkTaskIds = workTaskIds;
                }
            }
        }

        private OperationStatisticsTO GetOperationStatisticsForTaskId(string taskId)
        {
            ArgumentChecker.CheckNotNull(taskId, "taskId");

            lock (this)
            {
                // With no id filter, every task id gets the statistics.
                if (operationStatisticsWorkTaskIds == null || operationStatisticsWorkTaskIds.Length < 1)
                {
                    return operationStatistics;
                }

                if (operationStatisticsWorkTaskIds.Contains(taskId))
                {
                    return operationStatistics;
                }
                else
                {
                    // Task ids outside the filter get null, so the callers skip the statistics
                    // update for them.
                    return null;
                }
            }
        }

        /// <summary>Sets the total work for a specified task Id as a default value for all future
        /// recorded work tasks ({@link IWorkTask}).
        /// This default total work will override the total work specified when work tasks are registered
        /// as long as it is set prior to the task registration. </summary>
        /// <param name="taskId"> The task Id for which the default total work shall be set. </param>
        /// <param name="totalWork"> The default total work (use -1 for unknown total work,
        /// this will result in always changing the total work with consecutively recorded work tasks). </param>
        public void SetDefaultTotalWorkForTaskId(string taskId, long totalWork)
        {
            ArgumentChecker.CheckNotNull(taskId, "taskId");

            // Any negative total is stored as -1, so every negative value means unknown. A second
            // call for the same id overwrites the earlier default.
            if (defaultTotalWorkPerTaskId.TryGetValue(taskId, out _))
            {
                defaultTotalWorkPerTaskId[taskId] = (totalWork < 0 ? -1 : totalWork);
            }
            else
            {
                defaultTotalWorkPerTaskId.Add(taskId, (totalWork < 0 ? -1 : totalWork));
            }
        }

        /// <summary>Gets the default total work for a specified task immediately before the work task is registered. This
        /// default value will override the total work specified when work tasks are registered.</summary>
        /// <param name="taskId"> The task Id for which the default total work shall be retrieved. </param>
        /// <param name="allowChangeOfExternalTotalWork"> Out parameter that is true if the default total work
        /// is unknown, so that the total work may be changed later while the work task is running.
        /// If it returns false, the caller shall explicitly set the returned
        /// total work with the task registration. </param>
        /// <returns> The default total work for the specified task Id, or 0 if no default total work
        /// was set or the default total work is unknown. </returns>
        public long GetDefaultTotalWorkForTaskId(string taskId, out bool allowChangeOfExternalTotalWork)
        {
            // A stored -1 yields 0 with the change flag set. A missing id yields 0 with the flag
            // cleared, so 0 alone cannot tell "unknown" apart from "not set".
            if (defaultTotalWorkPerTaskId.TryGetValue(taskId, out long defaultTotalWork))
            {
                allowChangeOfExternalTotalWork = defaultTotalWork < 0;
                return (allowChangeOfExternalTotalWork ? 0 : defaultTotalWork);
            }
            else
            {
                allowChangeOfExternalTotalWork = false;
                return 0;
            }
        }

        /// <summary>Queries the worker progress.
        /// This method is called periodically and before and after every single work unit.
        /// Here, recorded work tasks can be sent to a remote worker monitor or similar.
        /// The implementing class shall make sure that the passed worker status
        /// instance is used (is cloned).
        /// Please be aware that this method is called by the interrupt thread or timer
        /// and thus must be fast.
        /// Therefore try to limit asynchronous accesses of the worker
        /// (which return immediately as the worker is based on threaded asynchronous execution).
        /// Better cache any needed progress information and return it, by updating
        /// the state in the interrupt method which has already been called at this point. </summary>
        /// <param name="workerStatus"> The worker status that receives the current work tasks. </param>
        public override void QueryWorkerProgress(WorkerStatus workerStatus)
        {
            base.QueryWorkerProgress(workerStatus);
            WorkTask[] workTasks;
            // The keys are copied under the lock and the infos are cloned outside it, which keeps
            // the lock short on the timer thread.
            lock (this)
            {
                workTasks = currentWorkTasks.Keys.ToArray();
            }

            WorkTaskInfo[] workTaskInfos = new WorkTaskInfo[workTasks.Length];
            for (int i = 0; i < workTaskInfos.Length; i++)
            {
                // Each info is cloned so the worker status never shares mutable state with a
                // running task.
                workTaskInfos[i] = (WorkTaskInfo)workTasks[i].TaskInfo.Clone();
            }

            workerStatus.CurrentWorkTasks = workTaskInfos;
        }

        public override void Clear()
        {
            // The base state and the task map are cleared under one lock, so readers never see one
            // cleared without the other.
            lock (this)
            {
                base.Clear();
                currentWorkTasks.Clear();
            }
        }

        protected override void RecordInterval(
            WorkerState intervalState, DateTime intervalStartTime, TimeSpan intervalDuration)
        {
            switch (intervalState)
            {
                case WorkerState.Paused:
                case WorkerState.Stopped:
                    // Add timespan to paused timespan
                    lock (this)
                    {
                        // Only the part of the pause after a task started is charged to it.
                        // Example: a pause from 10:00 lasting 5 min, with the task started at
                        // 10:02, adds 3 min.
                        foreach (WorkTask workTask in currentWorkTasks.Keys)
                        {
                            if (workTask.Progress.StartTime.CompareTo(intervalStartTime) <= 0)
                            {
                                workTask.AddPauseDuration(intervalDuration);
                            }
                            else
                            {
                                workTask.AddPauseDuration(
                                    intervalDuration.Subtract(workTask.Progress.StartTime.Subtract(intervalStartTime)));
                            }
                        }
                    }

                    break;

                // Any terminal worker state finishes every open task and empties the map. The
                // Finish calls happen after the map is emptied, so their FINISH events no longer
                // find the tasks.
                case WorkerState.Failed:
                case WorkerState.FinishedSuccessful:
                case WorkerState.FinishedWithErrors:
                    FinishAllCurrentTasks(true);
                    break;
            }
        }

        public bool CancelRequested => Worker.AbortRequested;

        public IWorkTask RecordTask(string taskId, long totalWork, string argName1 = null, object argValue1 = null,
            string argName2 = null, object argValue2 = null, string argName3 = null, object argValue3 = null,
            string argName4 = null, object argValue4 = null, string argName5 = null, object argValue5 = null,
            string argName6 = null, object argValue6 = null, string argName7 = null, object argValue7 = null,
            string argName8 = null, object argValue8 = null, string argName9 = null, object argValue9 = null,
            string argName10 = null, object argValue10 = null)
        {
            return RecordWorkerTask(new WorkTask(taskId, totalWork, false), null, -1, argName1, argValue1, argName2, argValue2,
                argName3, argValue3, argName4, argValue4, argName5, argValue5, argName6, argValue6, argName7, argValue7,
                argName8, argValue8, argName9, argValue9, argName10, argValue10);
        }

        public IWorkTask RecordTask(string taskId, string argName1 = null, object argValue1 = null,
            string argName2 = null, object argValue2 = null, string argName3 = null, object argValue3 = null,
            string argName4 = null, object argValue4 = null, string argName5 = null, object argValue5 = null,
            string argName6 = null, object argValue6 = null, string argName7 = null, object argValue7 = null,
            string argName8 = null, object argValue8 = null, string argName9 = null, object argValue9 = null,
            string argName10 = null, object argValue10 = null)
        {
            ArgumentChecker.CheckNotNull(taskId, "taskId");

            long totalWork = GetDefaultTotalWorkForTaskId(taskId, out bool allowChangeOfExternalTotalWork);
            // An unknown or unset default (0) becomes a total of 1, so the task's total work is
            // never 0.
            return RecordWorkerTask(new WorkTask(taskId, totalWork == 0 ? 1 : totalWork, allowChangeOfExternalTotalWork),
                null, -1, argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4, argName5,
                argValue5, argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9, argName10,
                argValue10);
        }

        bool WorkTask.IWorkTaskEventListener.CancelRequested => Worker.AbortRequested;

        IWorkTask WorkTask.IWorkTaskEventListener.RecordTask(WorkTask superTask, long parentTaskWork,
            string taskId, long totalWork, string argName1, object argValue1,
            string argName2, object argValue2, string argName3, object argValue3, string argName4, object argValue4,
            string argName5, object argValue5, string argName6, object argValue6, string argName7, object argValue7,
            string argName8, object argValue8, string argName9, object argValue9, string argName10, object argValue10)
        {
            ArgumentChecker.CheckNotNull(superTask, "superTask");
            ArgumentChecker.CheckNotNull(taskId, "taskId");

            // Tasks created through a parent never take the default total work for their id. They
            // use the total passed by the caller.
            return RecordWorkerTask(new WorkTask(taskId, totalWork, false), superTask, parentTaskWork,
                argName1, argValue1, argName2, argValue2,
                argName3, argValue3, argName4, argValue4, argName5, argValue5, argName6, argValue6, argName7, argValue7,
                argName8, argValue8, argName9, argValue9, argName10, argValue10);
        }

        void WorkTask.IWorkTaskEventListener.TaskEvent(
            WorkTask workTask, WorkTask.TaskEvent taskEvent)
        {
            ArgumentChecker.CheckNotNull(workTask, "workerTask");
            ArgumentChecker.CheckNotNull(taskEvent, "taskEvent");

            switch (taskEvent)
            {
                case WorkTask.TaskEvent.PROGESS:
                    // PROGESS events for tasks that are not in the map are dropped. The progress
                    // data are popped only for recorded tasks.
                    bool isRecorded;
                    KeyValuePair<WorkTask, double> keyParent;
                    lock (this)
                    {
                        isRecorded = currentWorkTasks.TryGetValue(workTask, out keyParent);
                    }

                    if (isRecorded)
                    {
                        // The data layout used here is [0] run duration in ticks, [1] work done,
                        // [2] size change.
                        long[] progressData = workTask.PopProgressData();
                        ReportTaskProgress(
                            workTask, progressData[1],
                            progressData[2], TimeSpan.FromTicks(progressData[0]));
                        // Work is forwarded to the parent scaled by the ratio. Example: with ratio
                        // 0.5, 10 units of child work add 5 to the parent. Top-level tasks have a
                        // ratio of 0 and forward nothing.
                        if (keyParent.Key != workTask && keyParent.Value > 0)
                        {
                            keyParent.Key.Worked((long)(progressData[1] * keyParent.Value));
                        }
                    }

                    break;

                case WorkTask.TaskEvent.CANCEL:
                    bool isCancel = false;
                    // Sub-tasks are cancelled before the parent is removed from the map.
                    // GetCurrentSubWorkTasks finds children by their parent entry, so the children
                    // must still be linked when they are looked up.
                    lock (this)
                    {
                        if (currentWorkTasks.TryGetValue(workTask, out _))
                        {
                            isCancel = true;
                            foreach (WorkTask subWorkTask in GetCurrentSubWorkTasks(workTask))
                            {
                                subWorkTask.Cancel();
                            }

                            currentWorkTasks.Remove(workTask);

                            OperationStatisticsTO operationStatistics = GetOperationStatisticsForTaskId(
                                workTask.TaskId);
                            // A cancelled task counts as one error in the statistics.
                            operationStatistics?.AddErrors(workTask.TaskId, 1);
                        }
                    }

                    // Listeners are notified outside the lock so they cannot deadlock against this
                    // calculator. The check also means a second FINISH or CANCEL on a removed task
                    // reports nothing.
                    if (isCancel)
                    {
                        ReportTaskFinished(workTask, true);
                    }

                    break;

                case WorkTask.TaskEvent.FINISH:
                    isCancel = false;
                    lock (this)
                    {
                        if (currentWorkTasks.TryGetValue(workTask, out _))
                        {
                            isCancel = true;
                            foreach (WorkTask subWorkTask in GetCurrentSubWorkTasks(workTask))
                            {
                                subWorkTask.Finish();
                            }
                            currentWorkTasks.Remove(workTask);
                            
                            OperationStatisticsTO operationStatistics = GetOperationStatisticsForTaskId(
                                workTask.TaskId);
                            // Only finished tasks add an element with their size and run duration.
                            // Reverted tasks update no statistics.
                            operationStatistics?.AddElement(workTask.TaskId, 1, (ulong)workTask.Size, workTask.Progress.RunDuration);
                        }
                    }

                    if (isCancel)
                    {
                        ReportTaskFinished(workTask, false);
                    }

                    break;

                case WorkTask.TaskEvent.REVERT:
                    isCancel = false;
                    lock (this)
                    {
                        if (currentWorkTasks.TryGetValue(workTask, out _))
                        {
                            isCancel = true;
                            foreach (WorkTask subWorkTask in GetCurrentSubWorkTasks(workTask))
                            {
                                subWorkTask.Revert();
                            }

                            currentWorkTasks.Remove(workTask);
                        }
                    }

                    if (isCancel)
                    {
                        ReportTaskReverted(workTask);
                    }

                    break;
            }
        }

        /// <summary>Gets the list of currently recorded tasks.</summary>
        public WorkTask[] CurrentWorkTasks
        {
            get
            {
                lock (this)
                {
                    return currentWorkTasks.Keys.ToArray();
                }
            }
        }

        /// <summary>Gets the work task that has a specified id out of the list of currently recorded tasks.</summary>
        /// <param name="id"> The id of the work task. </param>
        /// <returns> The work task with the specified id, or null if the work
        /// task does not exist. </returns>
        public WorkTask GetCurrentWorkTask(string id)
        {
            string _id = id;
            ArgumentChecker.CheckNotNull(_id, "id");

            lock (this)
            {
                // If several tasks share an id, whichever one dictionary enumeration yields first
                // is returned, and that order is unspecified.
                return currentWorkTasks.Keys.FirstOrDefault(e => e.TaskId.Equals(_id));
            }
        }

        /// <summary>
        /// Returns a list of work tasks which are children of the specified task.
        /// </summary>
        /// <param name="task"> The parent task. </param>
        /// <returns> The currently recorded child tasks of the specified task. </returns>
        private WorkTask[] GetCurrentSubWorkTasks(WorkTask task)
        {
            lock (this)
            {
                // Only direct children are returned. Deeper descendants are reached through each
                // child's own event handling.
                return currentWorkTasks.Where(e => e.Value.Key == task && e.Key != task)
                    .Select(e => e.Key).ToArray();
            }
        }

        protected WorkTask RecordWorkerTask(
            WorkTask workerTask, WorkTask parentTask, long parentTaskWork, 
            string argName1 = null, object argValue1 = null,
            string argName2 = null, object argValue2 = null, string argName3 = null, object argValue3 = null,
            string argName4 = null, object argValue4 = null, string argName5 = null, object argValue5 = null,
            string argName6 = null, object argValue6 = null, string argName7 = null, object argValue7 = null,
            string argName8 = null, object argValue8 = null, string argName9 = null, object argValue9 = null, 
            string argName10 = null, object argValue10 = null)
        {
            ArgumentChecker.CheckNotNull(workerTask, "workerTask");

            // The arguments are set before the task becomes visible in the map, so
            // QueryWorkerProgress never clones a task without them.
            workerTask.TaskInfo.SetArguments(argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4,
                argValue4, argName5, argValue5, argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9,
                argValue9, argName10, argValue10);

            lock (this)
            {
                workerTask.AttachToTaskListener(this);

                double parentTaskWorkRatio = 0;
                // A parent ratio is only set for a real parent with positive work. Example: parent
                // work 50 over a child total of 200 gives 0.25.
                if (parentTask != null && parentTask != workerTask && parentTaskWork > 0)
                {
                    parentTaskWorkRatio = (double)parentTaskWork / (double)workerTask.TotalWork;
                }
                // Recording the same task again replaces its parent link and ratio instead of
                // adding a second entry.
                if (currentWorkTasks.TryGetValue(workerTask, out _))
                {
                    currentWorkTasks[workerTask] = new KeyValuePair<WorkTask, double>(
                        parentTask ?? workerTask, parentTaskWorkRatio);
                }
                else
                {
                    currentWorkTasks.Add(workerTask, new KeyValuePair<WorkTask, double>(
                        parentTask ?? workerTask, parentTaskWorkRatio));
                }
            }

            ReportTaskStarted(workerTask);

            return workerTask;
        }

        protected void FinishAllCurrentTasks(bool clear = false)
        {
            WorkTask[] currentTasks;
            lock (this)
            {
                // The snapshot is taken under the lock and Finish is called outside it, because
                // Finish raises events that take the lock again.
                currentTasks = currentWorkTasks.Keys.ToArray();
                if (clear)
                {
                    currentWorkTasks.Clear();
                }
            }

            foreach (WorkTask task in currentTasks)
            {
                task.Finish();
            }
        }

        protected virtual void ReportTaskStarted(IWorkTask workTask)
        {
        }

        protected virtual void ReportTaskProgress(IWorkTask workTask, long worked, long sizeChanged, TimeSpan runDuration)
        {
        }

        protected virtual void ReportTaskFinished(IWorkTask workTask, bool canceled)
        {
        }

        protected virtual void ReportTaskReverted(IWorkTask workTask)
        {
        }
        #endregion
    }
}
