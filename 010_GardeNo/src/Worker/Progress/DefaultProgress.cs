using System;
using System.Runtime.Serialization;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.Worker.Progress
{
    /// <summary> Default Progress implementation. This implementation has public
    /// methods to change the progress (which is normally obtained from a provided Progress instance), however
    /// if this progress is provided to the public, only the getter methods should be made available. </summary>
    [Serializable]
    [DataContract]
    public class DefaultProgress : IProgress
    {
        /// <summary>
        /// All fields are DataMembers so the progress can be serialized into worker status
        /// snapshots.
        /// </summary>
        [DataMember]
        private double progress = 0.0;
        /// <summary>
        /// A new instance counts time from the moment it is constructed.
        /// </summary>
        [DataMember]
        private DateTime startTime = DateTime.Now;
        [DataMember]
        private TimeSpan totalDuration = TimeSpan.Zero;
        [DataMember]
        private TimeSpan pauseDuration = TimeSpan.Zero;
        [DataMember]
        private TimeSpan remainingDuration = TimeSpan.Zero;

        public DefaultProgress() { }

        public DefaultProgress(
            DateTime startTime, TimeSpan totalDuration, TimeSpan pauseDuration, TimeSpan remainingDuration)
        {
            SetTimes(startTime, totalDuration, pauseDuration, remainingDuration);
        }

        public DefaultProgress(IProgress progress)
        {
            CopyFrom(progress);
        }

        public void CopyFrom(IProgress progress)
        {
            ArgumentChecker.CheckNotNull(progress, nameof(progress));

            SetTimes(progress.StartTime, progress.TotalDuration, progress.PauseDuration, progress.RemainingDuration);
            this.progress = progress.Progress;
        }

        public void SetTimes(
            DateTime startTime, TimeSpan totalDuration, TimeSpan pauseDuration, TimeSpan remainingDuration)
        {
            this.startTime = startTime;
            this.totalDuration = totalDuration;
            this.pauseDuration = pauseDuration;
            this.remainingDuration = remainingDuration;
        }

        public virtual void Clear()
        {
            lock (this)
            {
                // MinValue marks "not started". With it, TotalDuration returns the stored value
                // instead of measuring from the epoch.
                startTime = DateTime.MinValue;
                pauseDuration = TimeSpan.Zero;
                totalDuration = TimeSpan.Zero;
                progress = 0.0;
                remainingDuration = TimeSpan.Zero;
            }
        }

        /// <summary>Updates the processing duration for this progress based on the start time of this progress
        /// (see {@link #getStartTime()} and a specified time. The time span between the
        /// start time and the specified time will be calculated and set as total duration.
        /// <br> If the time span is smaller than 0 then the total duration will not be changed. </summary>
        /// <param name="time">  The time to calculate the total duration. </param>
        public void UpdateDuration(DateTime time)
        {
            TimeSpan ts = time.Subtract(startTime);
            // A time before the start leaves the duration unchanged, so it never becomes negative.
            if (ts.Ticks >= 0)
            {
                this.totalDuration = ts;
            }
        }

        public DateTime StartTime => startTime;

        public DateTime FinishTime
        {
            get
            {
                // MaxValue is the sentinel for an unknown estimate and becomes an unknown finish
                // time.
                TimeSpan et = EstimatedDuration;
                if (et.Equals(TimeSpan.MaxValue))
                {
                    return DateTime.MaxValue;
                }

                // The start time plus a very large estimate can pass DateTime.MaxValue. In that
                // case the finish time is clamped.
                try
                {
                    return startTime.Add(et);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return DateTime.MaxValue;
                }
            }
        }

        public void AddPauseDuration(TimeSpan pause)
        {
            pauseDuration = pauseDuration.Add(pause);
        }

        public TimeSpan TotalDuration
        {
            get
            {
                // A stored duration of 0 while the task is started means it is still running, so
                // the duration is measured live against now.
                if (totalDuration.Ticks > 0 || startTime.Equals(DateTime.MinValue))
                {
                    return totalDuration;
                }
                else
                {
                    return DateTime.Now.Subtract(startTime);
                }
            }
        }

        public TimeSpan PauseDuration => pauseDuration;

        public TimeSpan RunDuration => TotalDuration.Subtract(PauseDuration);

        public TimeSpan RemainingDuration
        {
            get { return remainingDuration; }
            set { remainingDuration = value; }
        }

        public TimeSpan EstimatedDuration
        {
            get
            {
                // Once complete, no remaining time is added.
                if (Progress >= 1.0)
                {
                    return TotalDuration;
                }

                TimeSpan rt = RemainingDuration;
                // An unknown remaining time is passed through and not added, which would overflow.
                if (rt.Equals(TimeSpan.MaxValue))
                {
                    return TimeSpan.MaxValue;
                }

                return TotalDuration.Add(rt);
            }
        }

        /// <summary>Sets the progress status value in the non conform case
        /// if progress status < 0 this method interprets the value as indeterminate.
        /// if progress > 1 this method assumes 1.0. Normally the progress value is expected
        /// within the range 0.0 - 1.0.
        /// <br> Example: if you would like to set the progress value like 85 percent then
        /// the parameter progress should be set to 0.85.  </summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                // NaN and negatives both collapse to -1 (indeterminate). Values above 1 are capped
                // at 1.
                if (value < 0.0 || double.IsNaN(value))
                {
                    progress = -1.0;
                }
                else if (value > 1.0)
                {
                    progress = 1.0;
                }
                else
                {
                    progress = value;
                }
            }
        }

        public bool IsUnkown => (progress < 0.0 || remainingDuration.Equals(TimeSpan.MaxValue));

        public int GetProgressAsInt(int maxValue)
        {
            if (Progress < 0)
            {
                return 0;
            }

            // Example: a progress of 0.85 with a maxValue of 100 gives 85. Indeterminate progress
            // gives 0.
            return (int)(Progress * maxValue);
        }

        public override string ToString()
        {
            return string.Format(
                "progress = {0}; startTime = {1}; estimated dur = {2}; running = {3}; processing dur = {4}; pause dur = {5}",
                Progress, StartTime, EstimatedDuration, progress < 1.0 ? "yes" : string.Empty, TotalDuration, PauseDuration);
        }
    }
}
