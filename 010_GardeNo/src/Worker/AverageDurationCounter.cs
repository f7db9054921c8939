namespace GardeNo.Worker
{
    using System;
    using System.Xml.Serialization;
    using GardeNo.Utilities;

    /// <summary>
    /// A counter for average execution duration. We use this to estimate
    /// "performance": how much "work" could be done by a computer in
    /// a specified span of time.
    ///
    /// The object is thread safe.
    /// </summary>
    [XmlRoot(ElementName = "duration")]
    public class AverageDurationCounter
    {
        private ulong work = 0;
        private TimeSpan totalDuration = TimeSpan.Zero;
        private DateTime startTime = DateTime.MinValue;

        /// <summary>
        /// The total duration measured as ticks.
        /// </summary>
        [XmlAttribute("duration")]
        public long TotalDurationTicks
        {
            get
            {
                return totalDuration.Ticks;
            }

            set
            {
                totalDuration = TimeSpan.FromTicks(value);
            }
        }

        /// <summary>
        /// The total duration measured as TimeSpan object.
        /// </summary>
        [XmlIgnore]
        public TimeSpan TotalDuration
        {
            get
            {
                return totalDuration;
            }
        }

        /// <summary>
        /// Total work done, e.g. this can be the size, written or read on tape meassured in byte.
        /// An appropriate scale might be megiabyte (1024*1024 byte)
        /// </summary>
        [XmlAttribute("work")]
        public ulong Work
        {
            get
            {
                return work;
            }

            set
            {
                work = value;
            }
        }

        /// <summary>
        /// The average duration, based on the work done per unit of time
        /// </summary>
        public TimeSpan AverageDuration
        {
            get
            {
                return this.GetAverageDuration();
            }
        }

        /// <summary>
        /// The average duration, based on the work done per unit of time
        /// </summary>
        /// <param name="perWork">The quantity of work that has to be named for.</param>
        public TimeSpan GetAverageDuration(ulong perWork = 1)
        {
            ArgumentChecker.CheckRange(perWork, 1, ulong.MaxValue, "Argument perWork has to be greater zero.");

            lock (this)
            {
                if (totalDuration.Ticks == 0)
                {
                    return TimeSpan.Zero;
                }
                else
                {
                    return TimeSpan.FromTicks((long)((decimal)totalDuration.Ticks * perWork / work));
                }
            }
        }

        /// <summary>
        /// Resets the object, i.e. all results are removed so that this instance
        /// can be reused.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                startTime = DateTime.MinValue;
                totalDuration = TimeSpan.Zero;
                work = 0;
            }
        }

        /// <summary>
        /// Starts a new operation. For each start, there has to be a <see cref="FinishOperation">finish</see> call.
        /// </summary>
        public void StartOperation()
        {
            lock (this)
            {
                startTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Finishes an operation.
        /// </summary>
        /// <param name="work">
        /// The amount of work done. If not specified, it is expected that work is already added,
        /// e.g. by <c>anAverageDurationCounter.Work += work</c>
        /// </param>
        public void FinishOperation(ulong work = 1)
        {
            ArgumentChecker.CheckRange(work, 1, ulong.MaxValue, "Argument amount of work has to be greater zero.");

            lock (this)
            {
                if (startTime.Equals(DateTime.MinValue))
                {
                    return; // don't break an operation delivering 0 (not started)
                }

                Add(DateTime.Now.Subtract(startTime), work);
                startTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Adds the specified duration to the execution total.
        /// </summary>
        /// <param name="duration">The duration.</param>
        /// <param name="work">
        /// The amount of work done. If not specified, it is expected that work is already added,
        /// e.g. by <c>anAverageDurationCounter.Work += work</c>
        /// </param>
        public AverageDurationCounter Add(TimeSpan duration, ulong work = 1)
        {
            ArgumentChecker.CheckTrue(duration.Ticks >= 0, "Argument duration has to be greater or equal zero.");
            
            if (work == 0)
            {
                return this;
            }

            lock (this)
            {
                this.totalDuration = this.totalDuration.Add(duration);
                this.work += work;
            }
            return this;
        }
    }
}
