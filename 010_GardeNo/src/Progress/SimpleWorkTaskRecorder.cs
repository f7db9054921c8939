/*
 * Keeps a table of open work tasks. Each task is mapped to its parent and to the share of the
 * parent's work it stands for. Task events change that table, the parent's progress and one shared
 * statistics object. Tasks come in through RecordTask or RecordWorkerTask, which assign this
 * recorder as the task's runner and fire ReportTaskStarted. Events come back through
 * ReportTaskEventOf_. Progress is scaled and passed to the parent. Cancel, finish and revert first
 * apply the same action to direct sub-tasks, then drop the task and fire the matching virtual
 * hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;

namespace GardeNo.Progress
{
    public class SimpleWorkTaskRecorder : IWorkTaskRecorder, WorkTask.IWorkTaskEventListener
    {
        #region Operation Statistics
        /// <summary>
        /// Shared by every recorded task whose id passes the filter in GetOperationStatistics; null
        /// until RegisterWorkTaskOperationStatistics runs, so no statistics are written before
        /// then.
        /// </summary>
        private OperationStatisticsTO __operationStatistics;
        /// <summary>
        /// Id filter for the statistics; null means every task id counts.
        /// </summary>
        private String[] __taskIds;

        /// <summary>
        /// Replaces any earlier registration. Passing no ids, or an empty array, clears the filter
        /// so that all tasks feed the statistics.
        /// </summary>
        public void RegisterWorkTaskOperationStatistics( OperationStatisticsTO operationStatistics, params String[] workTaskIds )
        {
            ArgumentChecker.CheckNotNull( operationStatistics, "operationStatistics" );
            lock ( this )
            {
                __operationStatistics = operationStatistics;
                if ( workTaskIds == null || workTaskIds.Length < 1 )
                    __taskIds = null;
                else
                    __taskIds = workTaskIds;
            }
        }

        /// <summary>
        /// Returns the registered statistics when no filter is set or when taskId is listed, else
        /// null, and callers skip statistics on null. It is called from inside a lock already held
        /// on this, which works because Monitor locks are reentrant on the same thread.
        /// </summary>
        private OperationStatisticsTO GetOperationStatistics( String taskId )
        {
            ArgumentChecker.CheckNotNull( taskId, "taskId" );
            lock ( this )
            {
                if ( __taskIds == null || __taskIds.Length < 1 ) return __operationStatistics;
                return __taskIds.Contains( taskId ) ? __operationStatistics : null;
            }
        }
        #endregion Operation Statistics

        #region Current tasks access
        /** managing open tasks as key-value pairs: key = WorkerTask, value = parent task with percentage of parent task */
        private readonly Dictionary<WorkTask, KeyValuePair<WorkTask, Double>> __currentTasks =
            new Dictionary<WorkTask, KeyValuePair<WorkTask, Double>>();

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while tasks are added or removed.
        /// </summary>
        public WorkTask[] CurrentWorkTasks
        {
            get
            {
                lock ( this )
                {
                    return __currentTasks.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the first open task with an equal TaskId, or null. Ids are not forced to be
        /// unique, so with duplicates the one found depends on dictionary order.
        /// </summary>
        public WorkTask GetCurrentWorkTask( String id )
        {
            String _id = id; ArgumentChecker.CheckNotNull( _id, "id" );
            lock ( this )
            {
                return __currentTasks.Keys.FirstOrDefault( e => e.TaskId.Equals( _id ) );
            }
        }

        /// <summary>
        /// A root task is stored as its own parent, so the e.Key != task test keeps it out of its
        /// own child list. Only the direct level below the task is returned.
        /// </summary>
        private WorkTask[] FindDirectSubWorkTasks( WorkTask task )
        {
            lock ( this )
            {
                return __currentTasks.Where( e => e.Value.Key == task && e.Key != task ).Select( e => e.Key ).ToArray();
            }
        }

        /// <summary>
        /// Attaches the arguments, binds the task to this recorder and records it with its parent
        /// and share. The share is parentTaskWork divided by the child's TotalWork. For example, a
        /// child with TotalWork 200 that stands for 50 units of its parent gets 0.25, so 40 units
        /// worked later move the parent by 10.
        /// </summary>
        protected WorkTask RecordWorkerTask( WorkTask workerTask, WorkTask parentTask, long parentTaskWork,
            String argName1 = null, Object argValue1 = null, String argName2 = null, Object argValue2 = null,
            String argName3 = null, Object argValue3 = null, String argName4 = null, Object argValue4 = null,
            String argName5 = null, Object argValue5 = null, String argName6 = null, Object argValue6 = null,
            String argName7 = null, Object argValue7 = null, String argName8 = null, Object argValue8 = null,
            String argName9 = null, Object argValue9 = null, String argName10 = null, Object argValue10 = null
        )
        {
            ArgumentChecker.CheckNotNull( workerTask, "workerTask" );
            workerTask.TaskInfo.SetArguments( argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4,
                argName5, argValue5, argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9,
                argName10, argValue10 );
            lock ( this )
            {
                workerTask.AttachToTaskListener( this );
                /* determine percentage of parent task */
                Double parentPercentage = 0;
                // No share is computed without a real, different parent and a positive
                // parentTaskWork. The public RecordTask overloads pass -1, which leaves the share
                // at 0, so nothing is forwarded upward.
                if ( parentTask != null && parentTask != workerTask && parentTaskWork > 0 )
                    parentPercentage = (Double)parentTaskWork / workerTask.TotalWork;
                /* record the task with its parent */
                KeyValuePair<WorkTask, Double> open;
                // Recording a task that is already known replaces its parent and share instead of
                // failing on a duplicate key. A task without a parent is stored with itself as
                // parent, which marks it as a root.
                if ( __currentTasks.TryGetValue( workerTask, out open ) )
                    __currentTasks[workerTask] = new KeyValuePair<WorkTask, Double>( parentTask ?? workerTask, parentPercentage );
                else
                    __currentTasks.Add( workerTask, new KeyValuePair<WorkTask, Double>( parentTask ?? workerTask, parentPercentage ) );
            }
            /* in fact the task is not already started, but we add a start event on task runner */
            ReportTaskStarted( workerTask );
            return workerTask;
        }

        /// <summary>
        /// Tasks are copied under the lock and finished outside it, so Finish can call back into
        /// this recorder without the collection changing under the loop. With clear set, the table
        /// is emptied first. If those Finish calls report back through ReportTaskEventOf_, the
        /// tasks are no longer found there, so no statistics entry and no finished report result.
        /// </summary>
        protected void FinishAllCurrentTasks( Boolean clear = false )
        {
            WorkTask[] tasks;
            lock ( this )
            {
                tasks = __currentTasks.Keys.ToArray();
                if ( clear ) __currentTasks.Clear();
            }
            foreach ( var task in tasks ) task.Finish();
        }

        /// <summary>
        /// Called for a sub-task: a new WorkTask with taskId and totalWork is recorded with
        /// workerTask as its parent and parentTaskWork as its share of the parent's work.
        /// </summary>
        IWorkTask WorkTask.IWorkTaskEventListener.RecordTask( WorkTask workerTask, long parentTaskWork, String taskId, long totalWork,
            String argName1, Object argValue1, String argName2, Object argValue2, String argName3, Object argValue3,
            String argName4, Object argValue4, String argName5, Object argValue5, String argName6, Object argValue6,
            String argName7, Object argValue7, String argName8, Object argValue8, String argName9, Object argValue9,
            String argName10, Object argValue10
        )
        {
            ArgumentChecker.CheckNotNull( workerTask, "workerTask" );
            ArgumentChecker.CheckNotNull( taskId, "taskId" );
            return RecordWorkerTask( new WorkTask( taskId, totalWork, false ), workerTask, parentTaskWork,
                argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4,
                argName5, argValue5, argName6, argValue6, argName7, argValue7, argName8, argValue8,
                argName9, argValue9, argName10, argValue10
            );
        }

        void WorkTask.IWorkTaskEventListener.TaskEvent( WorkTask workerTask, WorkTask.TaskEvent taskEvent )
        {
            ReportTaskEventOf_( workerTask, taskEvent );
        }

        /// <summary>
        /// Events for tasks no longer in the table are ignored, so a second cancel, finish or
        /// revert of the same task changes nothing.
        /// </summary>
        private void ReportTaskEventOf_( WorkTask workerTask, WorkTask.TaskEvent taskEvent )
        {
            ArgumentChecker.CheckNotNull( workerTask, "workerTask" );
            ArgumentChecker.CheckNotNull( taskEvent, "taskEvent" );
            switch ( taskEvent )
            {
				case WorkTask.TaskEvent.WORKED:
                    KeyValuePair<WorkTask, Double> parentTask;
                    Boolean found;
                    lock ( this ) found = __currentTasks.TryGetValue( workerTask, out parentTask );
                    if ( found )
                    {
                        // Index 0 holds ticks used as the run duration, index 1 the work count and
                        // index 2 the size change, in the order they are passed to
                        // ReportTaskProgress.
                        var elapsed_timesChanges_sizeChanged_changeCount = workerTask.PopProgressData();
                        ReportTaskProgress( workerTask, elapsed_timesChanges_sizeChanged_changeCount[1],
                            elapsed_timesChanges_sizeChanged_changeCount[2],
                            TimeSpan.FromTicks( elapsed_timesChanges_sizeChanged_changeCount[0] ) );
                        // Roots and tasks with share 0 stop here. Otherwise the parent gets the
                        // worked amount scaled by the share and truncated to long, so with share
                        // 0.25 a step of 3 gives 0.75 and adds 0.
                        if ( parentTask.Key != workerTask && parentTask.Value > 0 )
                            parentTask.Key.Worked( (long)( elapsed_timesChanges_sizeChanged_changeCount[1] * parentTask.Value ) );
                    }
                    break;
				case WorkTask.TaskEvent.CANCELED:
                    Boolean wasCanceled = false;
                    lock ( this )
                    {
                        // Sub-tasks are cancelled before this task leaves the table, while the
                        // lock is still held. Because the lock is reentrant, nested calls back
                        // into this recorder on the same thread do not block.
                        if ( __currentTasks.TryGetValue( workerTask, out parentTask ) )
                        {
                            wasCanceled = true;
                            var directSubWorkTasks = FindDirectSubWorkTasks( workerTask );
                            foreach ( var directSubWorkTask in directSubWorkTasks )
                                directSubWorkTask.Cancel();
                            __currentTasks.Remove( workerTask );
                            /* update history tasks = total tasks, if task was cancled, then update number of errors */
                            OperationStatisticsTO operationHistory = GetOperationStatistics( workerTask.TaskId );
                            if ( operationHistory != null )
                                operationHistory.AddErrors( workerTask.TaskId, 1 );
                        }
                    }
                    // The hook runs after this method's own lock is released, with canceled set to
                    // true.
                    if ( wasCanceled ) ReportTaskFinished( workerTask, true );
                    break;
                case WorkTask.TaskEvent.FINISHED:
                    Boolean wasFinished = false;
                    lock ( this )
                    {
                        if ( __currentTasks.TryGetValue( workerTask, out parentTask ) )
                        {
                            wasFinished = true;
                            var directSubWorkTasks = FindDirectSubWorkTasks( workerTask );
                            foreach ( var directSubWorkTask in directSubWorkTasks )
                                directSubWorkTask.Finish();
                            __currentTasks.Remove( workerTask );
                            /* update history tasks = total tasks, if task was finished, then update processed elements length */
                            OperationStatisticsTO operationHistory = GetOperationStatistics( workerTask.TaskId );
                            if ( operationHistory != null )
                                operationHistory.AddElement( workerTask.TaskId, 1, (UInt64)workerTask.Size, workerTask.Progress.RunDuration );
                        }
                    }
                    // Same hook as for cancel, but with canceled set to false.
                    if ( wasFinished ) ReportTaskFinished( workerTask, false );
                    break;
				// Revert spreads to sub-tasks like cancel and finish do, but leaves the statistics
				// untouched.
				case WorkTask.TaskEvent.REVERT:
					Boolean wasReverted = false;
                    lock ( this )
                    {
                        if ( __currentTasks.TryGetValue( workerTask, out parentTask ) )
                        {
                            wasReverted = true;
                            var directSubWorkTasks = FindDirectSubWorkTasks( workerTask );
                            foreach ( var directSubWorkTask in directSubWorkTasks )
                            {
                                directSubWorkTask.Revert();
                            }
                            __currentTasks.Remove( workerTask );
                        }
                    }
                    if ( wasReverted ) ReportTaskReverted( workerTask );
                    break;
                default:
                    break;
            }
            
        }

        /// <summary>
        /// Hooks for subclasses, empty here. Started fires once per recording, progress on every
        /// WORKED event of a known task, and finished or reverted once per removal from the table.
        /// </summary>
        protected virtual void ReportTaskStarted( IWorkTask workTask )
        {
        }

        protected virtual void ReportTaskProgress( IWorkTask workTask, long worked, long sizeChanged, TimeSpan runDuration )
        {
        }

        protected virtual void ReportTaskFinished( IWorkTask workTask, Boolean canceled )
        {
        }

		protected virtual void ReportTaskReverted( IWorkTask workTask )
		{
		}

        #endregion Current tasks access

        #region IWorkTaskRecorder impl
        /// <summary>
        /// Always false: this recorder never asks its tasks to stop.
        /// </summary>
        public Boolean CancelRequested { get { return false; } }

        /// <summary>
        /// Records a root task with a total work of 1 and no parent.
        /// </summary>
        public IWorkTask RecordTask( String taskId,
            String argName1 = null, Object argValue1 = null, String argName2 = null, Object argValue2 = null,
            String argName3 = null, Object argValue3 = null, String argName4 = null, Object argValue4 = null,
            String argName5 = null, Object argValue5 = null, String argName6 = null, Object argValue6 = null,
            String argName7 = null, Object argValue7 = null, String argName8 = null, Object argValue8 = null,
            String argName9 = null, Object argValue9 = null, String argName10 = null, Object argValue10 = null
        )
        {
            return RecordWorkerTask( new WorkTask( taskId, 1, false ), null, -1, argName1, argValue1, argName2, argValue2, argName3, argValue3,
                argName4, argValue4, argName5, argValue5, argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9,
                argName10, argValue10 );
        }

        /// <summary>
        /// Records a root task with the given total work; without a parent, no share is computed.
        /// </summary>
        public IWorkTask RecordTask( String taskId, Int64 totalWork, 
            String argName1 = null, Object argValue1 = null, String argName2 = null, Object argValue2 = null,
            String argName3 = null, Object argValue3 = null, String argName4 = null, Object argValue4 = null,
            String argName5 = null, Object argValue5 = null, String argName6 = null, Object argValue6 = null,
            String argName7 = null, Object argValue7 = null, String argName8 = null, Object argValue8 = null,
            String argName9 = null, Object argValue9 = null, String argName10 = null, Object argValue10 = null
        )
        {
            return RecordWorkerTask( new WorkTask( taskId, totalWork, false ), null, -1, argName1, argValue1, argName2, argValue2, argName3, argValue3,
                argName4, argValue4, argName5, argValue5, argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9,
                argName10, argValue10 );
        }
        #endregion IWorkTaskRecorder impl
    }
}
