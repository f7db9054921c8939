using System;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.Worker.Progress
{
    /// <summary>Calculates the progress ({@link IProgress}) from hierarchical work units specified with
    /// work increments (see {@link IProgressMonitor#worked(int)}) or specifying the total work
    /// explicitly for a hierarchy level (see {@link #setTotalWork(int,long)}).
    /// <br> Tasks ({@link IWorkTask)} are set by {@link #recordTask(WorkTask)}.
    /// Hierarchy levels help to differ between work units on different level of complexity.
    /// In the simplest case work progress does not need different hierarchy levels. Hence as a user of this
    /// class you do not modify the <code>level</code> parameter (it is treated as
    /// <code>#CurrentLevel</code> per default). <br>
    /// In more complex cases, the progress can be reported with work units on different complexity
    /// levels, e.g. Level 0 = only 10 work units, Level 1 = 100 work units (which is calculated
    /// to be related to 10% of level 0), Level 2 = 10 work units (which is calculated to by related to 1% of level 0).
    /// In this example if work progress is reported as monitor per {@link #createProgressMonitor(long)}
    /// then the work for each progress monitor can be specified. E.g. first first monitor of work 3,
    /// then a sub monitor of work 7 is created and completed, then a new monitor with work 1 is created
    /// and completed. The progress calculation increases the work units for the calle monitor
    /// by difference of work units specified for level 1 and work units specified for level 2,
    /// i.e. 2 (10 virtual work units of level 1 instead of 10 work units defined as work of level 2,
    /// as level 1 is only worth 100 virtual work unit, while 10 is the specified total work for level 2,
    /// this means that for this particular monitor and level 2 10 work units actually represent 8 work units
    /// of level 1). <br>
    /// By the way: The progress monitor provided by {@link #createProgressMonitor(long)} is simpler to handle
    /// as the method {@link ProgressMonitorAdapter#progressMade(IProgressMonitor, double)} for every single
    /// progress is provided. If you do not use this method of increasing by work instances but call
    /// {@link #worked(int)}, then you need to call {@link #updateProgress(int,double,long,long)} with the
    /// provided parameters.</summary>
    public class HierarchicalProgressCalculator : AbstractWorkTaskProgressCalculator, IWorkProgressCalculator
    {
        #region IProgressCalculator implementation
        /// <summary>
        /// Both arrays have maxDepth + 1 slots. Levels above MaxRecordedDepth are ignored by every
        /// method.
        /// </summary>
        private readonly long[] totalWorkPerLevel;
        private readonly long[] currentWorkPerLevel;
        /// <summary>
        /// A raw sum of all work ever added. It is never reduced by explicit sets.
        /// </summary>
        private long totalCurrentWork = 0;
        private int currentLevel;
        /// <summary>
        /// The value -1 (or any value of 0 or less) means unknown, and CalculateProgress then falls
        /// back to the per-level calculation.
        /// </summary>
        private long expectedOverallTotalWork = -1;
        private TimeSpan typicalDurationPerWork = TimeSpan.Zero;

        public HierarchicalProgressCalculator(IWorker worker, int maxDepth) : base(worker)
        {
            ArgumentChecker.CheckRange(maxDepth, 0, Int32.MaxValue, "maxDepth");
            totalWorkPerLevel = new long[maxDepth + 1];
            currentWorkPerLevel = new long[maxDepth + 1];
        }

        /// <summary> Gets the typical duration after which the run has been finished with
        /// the expected overall work set by <code>#ExpectedOverallTotalWork</code>. </summary>
        public override TimeSpan TypicalDuration
        {
            get
            {
                if (!HasTypicalDurationSet || expectedOverallTotalWork <= 0)
                {
                    return base.TypicalDuration;
                }

                // Example: 2 ms per work with 500 expected units gives a typical duration of 1 s.
                return TimeSpan.FromTicks(typicalDurationPerWork.Ticks * expectedOverallTotalWork);
            }
            set => base.TypicalDuration = value;
        }

        /// <summary> Sets the typical duration per work. If the work has no typical of or expected duration for the overall progress,
        /// you can set this value. The typcial duration will then be calculated from this value and the
        /// expected overall total work. All other duration estimation tend to overestimate the remaining
        /// time in the early phase of the work as the overall duration cannot be determined. This can happen, e.g.
        /// if the progress increases by multiple steps with progress monitors, as the worker cannot predict, how
        /// many steps need to be done until the process has finished at least. The typical duration per work method
        /// helps to specify, how much work on average can be done during a specific time. The next progress update 
        /// is calculated on the known work and the progress that has been achived so far. <br>
        /// This progress calculator does not know this value beforehand , only, if it
        /// was explicitly set or recorded for a previous run. If unknown the zero value
        /// <code>time.ms(0)</code> is returned. 
        /// </summary>
        public TimeSpan TypicalDurationPerWork
        {
            get { return typicalDurationPerWork; }
            set
            {
                TimeSpan timeSpan = TimeSpan.Zero;
                // Negative durations are rejected. Zero means unknown.
                ArgumentChecker.CheckTrue(timeSpan.CompareTo(value) <= 0, "value needs to be zero or greater");
                typicalDurationPerWork = value;
            }
        }

        /// <summary> Gets the highest hierarchy level that is recorded. There is a 0-hierarchy level which is the
        /// lowest level available. Specifying a hierarchy level bigger than this value does not take
        /// an effect (<code>worked(int)</code>, <code>addTotalWork(int)</code>, ...). </summary>
        public int MaxRecordedDepth => totalWorkPerLevel.Length - 1;

        /// <summary> Gets the current hierarchy level of this progress with a default value of 0. A new
        /// hierarchy level can be generated via setCurrentLevel(int). Setting the hierarchy level
        /// can also be done via <code>#levelUp(int)</code> and <code>#levelDown(int)</code>
        /// methods. </summary>
        public int CurrentLevel
        {
            get { return currentLevel; }
            set
            {
                ArgumentChecker.CheckRange(value, 0, Int32.MaxValue, "value");
                lock (this)
                {
                    currentLevel = value;
                }
            }
        }

        /// <summary>Decrease the hierarchy level by 1 and add the specified amount of work.
        /// The work and total work of the left level are reset before decreasing. </summary>
        /// <param name="work"> The work to add on the hierarchy level that is reached after
        /// leveling up. </param>
        /// <returns> The new level after leveling up. If the current level is 0,
        /// the current level stays the same. </returns>
        public int LevelUp(int work = 0)
        {
            ArgumentChecker.CheckRange(work, 0, Int32.MaxValue, "work");

            if (CurrentLevel > 0)
            {
                lock (this)
                {
                    // clear work and total work of current level to ensure not working on upper level
                    if (currentLevel <= MaxRecordedDepth)
                    {
                        // The level being left is reset so that a later return to it starts from
                        // 0/0.
                        currentWorkPerLevel[currentLevel] = 0;
                        totalWorkPerLevel[currentLevel] = 0;
                    }

                    // decrease current level
                    CurrentLevel = currentLevel - 1;

                    // update higher level work continue
                    if (work != 0)
                    {
                        // Worked uses the new current level, so the work goes to the parent level.
                        Worked(work);
                    }
                }
            }

            return CurrentLevel;
        }

        /// <summary>Increase the hierarchy level by 1. </summary>
        /// <returns> The new level after leveling down. </returns>
        public int LevelDown()
        {
            // There is no upper bound here. Levels above MaxRecordedDepth are accepted, but reads
            // there return 0 and writes are ignored.
            CurrentLevel = CurrentLevel + 1;
            return CurrentLevel;
        }

        /// <summary>Gets the total work for this progress. The total work did not represent the real
        /// overall work but only the work to be done in the untreated level
        /// (e.g. methods called by if code part of level 2 is called in level 3 - see also class level docs). The
        /// real overall total work is calculated out of the level total work and the calculated level factors.
        /// No level factors are currently taken into account, e.g. if a method in level 4 is only called sometimes
        /// (as a if part or after exception handling) and could result in fewer total work than the level four
        /// calculated factor for that particular transition. </summary>
        public long TotalWork
        {
            get
            {
                if (currentLevel > MaxRecordedDepth)
                {
                    return 0;
                }

                return totalWorkPerLevel[currentLevel];
            }
            set => SetTotalWork(currentLevel, value);
        }

        /// <summary>Adds the specified amount of work to the total work amount for this monitor. </summary>
        /// <param name="totalWork"> Amount of total work to add for this monitor (for current level). </param>
        public void AddTotalWork(long totalWork)
        {
            AddTotalWork(CurrentLevel, totalWork);
        }

        /// <summary>Adds the specified amount of work to the total work amount for this monitor. </summary>
        /// <param name="level"> Hierarchy level for which the total work is given. </param>
        /// <param name="totalWork"> Amount of total work to add for this monitor (for current level). </param>
        public void AddTotalWork(int level, long totalWork)
        {
            if (level > MaxRecordedDepth)
            {
                return;
            }

            // Adding to an unknown (-1) total starts from 0. Example: adding 5 to an unknown total gives 5.
            SetTotalWork(level, Math.Max(0, totalWorkPerLevel[level]) + totalWork);
        }

        /// <summary>Sets the total work for this progress in the specific hierarchy level. Only positive values 
        /// are checked, negative values are set as total work but interpreted as unknown total work.
        /// <br> This means that, if work is reported monitors scaled with factors depending on their
        /// new total work, this is only done if work was previously considered known. </summary>
        /// <param name="level"> Hierarchy level for which the total work is set. </param>
        /// <param name="totalWork"> Total work for the specified level. The real overall work
        /// result out of this value depending on the previous calculated <code>worked(int)</code> calls
        /// to calculate the factor of the specified total work, and the known factor of the newly set
        /// total work which is only taken into consideration if known work was set. </param>
        public void SetTotalWork(int level, long totalWork)
        {
            if (level > MaxRecordedDepth)
            {
                return;
            }

            lock (this)
            {
                // Every negative total is normalized to -1 (unknown).
                totalWorkPerLevel[level] = (totalWork < 0 ? -1 : totalWork);
            }
        }

        /// <summary>Gets the current work of this progress. The current worked did not represent the real
        /// current repored work but only the current worked in the current level. The real current work
        /// is calculated out of the current level work and the calculated level factors (See also method
        /// * <fqn>levelUp(int)</fqn> and * <fqn>levelDown(int)</fqn> docs). </summary>
        public long CurrentWork
        {
            get
            {
                lock (this)
                {
                    if (currentLevel > MaxRecordedDepth)
                    {
                        return 0;
                    }

                    return currentWorkPerLevel[currentLevel];
                }
            }
        }

        /// <summary>Gets the overall current worked of this monitor. This value is calculated out of all recorded total work, worked
        /// and calculated level factors. Only if all current work units have a total work assigned this value
        /// can be considered as overall progress. Otherwise this value is still raising with worked calls but
        /// the relations are not correct for monitors without total work assigned (the real correct result
        /// could be calculated with the assigned level factors).
        /// <br>This value can only be referred to as the total amount of work that has been completed if work progress
        /// has only been specified via total work setting, because in this case, the total work correspond
        /// to the work increments. Otherwise only the value reported by merking a task finished (@link #finish()}
        /// {@link #cancel()}) or sending {@link #progressMade(IProgressMonitor, double)} from a progress monitor.
        /// </summary>
        public long OverallCurrentWork => totalCurrentWork;

        /// <summary>Gets or sets the expected overall total work for this progress. A value of 0 or less
        /// means that the expected overall total work is unknown.
        /// </summary>
        public long ExpectedOverallTotalWork
        {
            get { return expectedOverallTotalWork; }
            set
            {
                expectedOverallTotalWork = value;
            }
        }

        /// <summary>Increase progress on current hierarchy level with the specified amount of work units. </summary>
        /// <param name="work"> The additional work units to be added to the current work 
        /// progress on this hierarchy level. If this amount of work added to the progress
        /// monitor exceeds the explicitly set ({@link #setTotalWork(int,long)} or calculated totalWork
        /// (see {@link #addTotalWork(int)}) then the current progress is locked to the total work
        /// (e.g. progress is 200/200) whereas the amount of actual recorded work units is
        /// still raising (e.g. recorded work units are 223). This is mainly important for calculating
        /// the remaining and estimated time. As the duration until total progress is outrange
        /// the remaining and estimated time will be zero (if the work rate is assumed to be linear).
        /// Providing an illegal value (<0) will throw an
        /// <code>ArgumentException</code>. </param>
        public void Worked(long work)
        {
            Worked(-1, work);
        }

        /// <summary>Increase progress on specified hierarchy level with the specified amount of work units. </summary>
        /// <param name="level"> The hierarchy level on which to increase progress with the specified work
        /// amount. A negative value means the current level. </param>
        /// <param name="work"> The additional work units to be added to the current work
        /// progress on this hierarchy level. If this amount of work added to the progress
        /// monitor exceeds the explicitly set ({@link #setTotalWork(int,long)} or calculated totalWork
        /// (see {@link #addTotalWork(int)}) then the current progress is locked to the total work
        /// (e.g. progress is 200/200) whereas the amount of actual recorded work units is
        /// still raising (e.g. recorded work units are 223). This is mainly important for calculating
        /// the remaining and estimated time. As the duration until total progress is outrange
        /// the remaining and estimated time will be zero (if the work rate is assumed to be linear). </param>
        public void Worked(int level, long work)
        {
            if (work < 0)
            {
                throw new ArgumentException("Work units cannot be smaller 0");
            }

            AddCurrentWork(work, level < 0 ? currentLevel : level, false);
        }

        private long AddCurrentWork(long work, int level, bool setCurrentWork)
        {
            long newLevelCurrentWork;
            long addedWork;

            if (level > MaxRecordedDepth)
            {
                return 0;
            }

            lock (this)
            {
                // get new work
                newLevelCurrentWork = setCurrentWork
                    ? work //  the current work is explicitly set (overriding old value)
                    : currentWorkPerLevel[level] + work; //  work is added to the work of the previous run

                // do not report more work than total work
                if (totalWorkPerLevel[level] >= 0 && newLevelCurrentWork > totalWorkPerLevel[level])
                {
                    newLevelCurrentWork = totalWorkPerLevel[level];
                }

                // set work to level
                long workIncrement = newLevelCurrentWork - currentWorkPerLevel[level];
                currentWorkPerLevel[level] = newLevelCurrentWork;

                // total current work is always raising independently of set work method
                totalCurrentWork += setCurrentWork ? Math.Max(0, workIncrement) : work;

                // return work to be added to super level
                addedWork = workIncrement;
            }

            return addedWork;
        }

        protected override void ReportTaskProgress(
            IWorkTask workTask, long worked, long sizeChanged, TimeSpan runDuration)
        {
            // Negative task progress is dropped, since Worked throws on a negative value.
            Worked(Math.Max(0, worked));
        }

        public override void Clear()
        {
            base.Clear();
            currentLevel = 0;
            for (int i = 0; i < totalWorkPerLevel.Length; i++)
            {
                currentWorkPerLevel[i] = 0;
                totalWorkPerLevel[i] = 0;
            }

            totalCurrentWork = 0;
        }
        #endregion
        #region IWorkProgressCalculator implementation
        public IProgressMonitor CreateProgressMonitor(long work = -1)
        {
            // extract current overall current work relation (overall current work from overall total work)
            long recordedCurrentWork = CurrentWork;
            // The level is captured now, so the monitor keeps reporting on the level where it was
            // created even if the current level changes later.
            int level = currentLevel;

            if (work < 0)
            {
                // Without an explicit work amount, the monitor covers the rest of the current
                // level. Example: a total of 10 with 3 done gives 7.
                work = TotalWork - recordedCurrentWork;
            }
            else
            {
                if ((TotalWork - recordedCurrentWork) < work) {
                    work = TotalWork - recordedCurrentWork; // if work overstep total work set work of monitor to rest
                }
            }

            DefaultProgressMonitor progressMonitor = new DefaultProgressMonitor();
            long lastCallWork = 0;

            // progressMade of monitor is called if progress value is explicitly set, so the amount progress
            // is calculated explicitly by the last progress of the lower level multiplied by the calculated work.
            // nevertheless if the lower level has only counted by explicit total work
            // and the current level is a finer granularity, then it doesnt make any difference
            progressMonitor.UpdateProgress += (progress, monitor, m)  =>
            {
                // The returned increments are summed into lastCallWork, so each update replaces
                // the monitor's previous contribution instead of adding to it.
                if (progress >= 0 && work >= 0)
                {
                    lastCallWork += UpdateProgress(level, progress, work, lastCallWork);
                }

                if (monitor != null)
                {
                    // The monitor's arguments are copied onto a recorded task that has the same id
                    // as the monitor.
                    WorkTask currentWorkTask = GetCurrentWorkTask(monitor.ID);
                    if (currentWorkTask != null) {
                        foreach (string argName in monitor.ArgumentNames)
                        {
                            currentWorkTask[argName] = monitor[argName];
                        }
                    }
                } 
            } ;
            return progressMonitor;
        }

        /// <summary>Changes the progress of this hierarchical progress calculator. This means, that the progress
        /// is considered to be the progress between current level and current level + 1, that is specifying only
        /// progress for one given level (taken into account level factors) This is done via the <code>progress</code>
        /// parameter. The total work for the next level is the third parameter.
        /// <br> Please note that with the <code>lastCallWork</code> parameter, the work which is to be 
        /// automatically reported as eqivalent (percentage of the totalSubWork after progress is done) can be 
        /// specified.
        /// <br> </summary>
        /// <param name="level"> The level on which to increase progress with the specified work
        /// amount. Minimum value is 0. </param>
        /// <param name="progress"> The progress percent to report (only in {0..1}, 
        /// any other value throws IAE). </param>
        /// <param name="totalSubWork"> Total work of the next level should be specified,
        /// as this sets the relation to work in the next level to a known value. </param>
        /// <param name="lastCallWork"> The work reported in the previous call for the specified level (will 
        /// over or under increase the work on the next level if the calls to this method don't match the
        /// current work plus lastCallWork). Use 0 for the initial call. </param>
        public long UpdateProgress(int level, double progress, long totalSubWork, long lastCallWork = 0)
        {
            // The arguments are checked only up to Int32.MaxValue, even though the parameters are
            // long.
            ArgumentChecker.CheckRange(lastCallWork, 0, Int32.MaxValue, "lastCallWork");
            ArgumentChecker.CheckRange(totalSubWork, 0, Int32.MaxValue, "totalSubWork");
            ArgumentChecker.CheckRange(level, 0, Int32.MaxValue, "level");
            ArgumentChecker.CheckTrue(0.0 <= progress && progress <= 1.0, $"{progress} not in {{0..1}}");
            
            if (level > MaxRecordedDepth)
            {
                return 0;
            }

            //  ensure that no negative amounts of work is added to level up  
            return Math.Max(0,
                AddCurrentWork(currentWorkPerLevel[level] - lastCallWork + (long)(progress * totalSubWork),
                    level, true));
        }

        /// <summary>Calculates the progress from the recorded work and estimates the remaining time
        /// from the run duration. At progress 1.0 the remaining duration is zero. </summary> 
        protected override double CalculateProgress(IProgress currentProgress, out TimeSpan remaingingTime)
        {

            // calculate the progress for the current state (overall total work recorded)
            double progress;
            // A known expected total is used only while it has not yet been reached. Otherwise the
            // level calculation is used.
            if (expectedOverallTotalWork <= 0 || expectedOverallTotalWork <= totalCurrentWork)
            {
                progress = CalcProgressByCalculatedWorkRecursively();
            }
            else
            {
                // Example: 300 units done of 1200 expected gives progress 0.25.
                progress = (double)totalCurrentWork / (double)expectedOverallTotalWork;
            }

            // calculate the estimated duration with the calculated progress
            remaingingTime = CalculateRemainingDuration(progress, currentProgress.RunDuration);
            return progress;
        }

        private double CalcProgressByCalculatedWorkRecursively()
        {
            double progress = 0;
            double currentSubWorkProgress = 1;
            int highestLevel = Math.Min(CurrentLevel, MaxRecordedDepth);

            // since underlying levels completed the work for overlying levels in a relation
            // multiply the completed work of overlying levels with the progress in (or best case
            // compared to) the sub levels
            for (int i = 0; i <= highestLevel; i++)
            {
                double progressInLevel = GetTaskProgressInLevel(i);
                // An unknown total on a level stops the summing. The result is -1 only if nothing
                // was accumulated yet.
                if (progressInLevel < 0)
                {
                    if (progress <= 0)
                    {
                        progress = -1;
                    }

                    break;
                }

                progress += progressInLevel * currentSubWorkProgress; // ratio for current level to overall/lastLevel
                // A level total of 0 counts the level as complete, so the deeper levels are
                // weighted by 0.
                currentSubWorkProgress = totalWorkPerLevel[i] == 0 ? 0 : currentSubWorkProgress / totalWorkPerLevel[i]; // ratio for next level
            }

            return progress;
        }

        private TimeSpan CalculateRemainingDuration(double progress, TimeSpan runDuration)
        {
            if (progress < 0)
            {
                return TimeSpan.MaxValue;
            }

            // Below the measurement limit, extrapolating from the progress is too noisy, so the
            // typical duration is used instead.
            if (progress < MEASUREMENT_LIMIT)
            {
                return TypicalDuration;
            }

            if (progress >= 1.0)
            {
                return TimeSpan.Zero;
            }

            double currentWork = runDuration.Ticks;

            // A linear extrapolation. Example: progress 0.25 after 1 min of running gives 3 min
            // remaining.
            return TimeSpan.FromTicks((long)(((1 - progress) * currentWork) / progress));
        }

        /// <summary>Returns the task progress in the specified hierarchy level.
        /// If this hierarchy level has unknown total work a negative value is returned.
        /// <br> The current worked is taken into conisderation if it is smaller than the total
        /// work. If the work in this hierarchy level has been accomplished (current work >= total work)
        /// or no total work is recorded, the returned value is 1 (level completed). </summary>
        /// <param name="level"> The hierarchy level. </param>
        /// <returns> work progress of level ratio (value is within 0 - 1) </returns>
        private double GetTaskProgressInLevel(int level)
        {
            lock (this)
            {
                // A negative total means unknown, which is reported as -1.
                if (totalWorkPerLevel[level] < 0)
                {
                    return -1;
                }

                // A total of 0 counts the level as complete, which also avoids a division by zero.
                if (currentWorkPerLevel[level] >= totalWorkPerLevel[level] || totalWorkPerLevel[level] == 0)
                {
                    return 1;
                }

                double progress = (double)currentWorkPerLevel[level] / (double)totalWorkPerLevel[level];

                return (progress > 1.0) ? 1.0 : progress;
            }
        }
        #endregion
    }
}
