using System;
using System.ComponentModel;
using GardeNo.Utilities;

namespace GardeNo.Worker.Statistics
{
    /// <summary>
    /// Shows the change between two snapshots: each figure is Current minus Last, or Current alone
    /// when Last is null.
    /// </summary>
    public class DifferenceOperationView : IOperationView, INotifyPropertyChanged
    {
        #region Attributes

        // Current view represented by this decorator
        private IOperationView m_CurrentView;

        // Last view represented by this decorator
        private IOperationView m_LastView;
        
        #endregion

        #region Event Handling

        // Property changes event
        [field:NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        // Fire updates event
        public virtual void FireUpdates()
        {
            FirePropertyChanged(nameof(Statistics));
            FirePropertyChanged(nameof(Operations));
            FirePropertyChanged(nameof(Count));
            FirePropertyChanged(nameof(ErrorCount));
            FirePropertyChanged(nameof(Size));
            FirePropertyChanged(nameof(Duration));
            FirePropertyChanged(nameof(AverageDurationPerCount));
            FirePropertyChanged(nameof(AverageDurationPerSize));
            FirePropertyChanged(nameof(AverageSizePerSecond));
            FirePropertyChanged(nameof(AverageCountPerSecond));
        }

        // Fire updates event
        protected void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Implementations
        
        /// <summary>
        /// Starts with an empty statistics view and no Last, so figures equal the current totals.
        /// </summary>
        public DifferenceOperationView(params string[] operations) : this(new OperationStatisticsTO().CreateView(operations)) { }

        public DifferenceOperationView(IOperationView currentView, IOperationView lastView = null)
        {
            ArgumentChecker.CheckNotNull(currentView, "currentView");
            m_CurrentView = currentView;
            m_LastView = lastView;
        }

        // Current view represented by this decorator
        public IOperationView Current
        {
            get
            {
                return m_CurrentView;
            }
            set
            {
                // Current must stay non-null because every figure reads it; Last may be null.
                ArgumentChecker.CheckNotNull(value, "value");
                m_CurrentView = value;
                FireUpdates();
            }
        }

        // Last view represented by this decorator
        public IOperationView Last
        {
            get
            {
                return m_LastView;
            }
            set
            {
                // Setting null is allowed and makes the view report Current's totals unchanged.
                m_LastView = value;
                FireUpdates();
            }
        }

        // The statistics which helped to generate the view
        public OperationStatisticsTO Statistics
        {
            get
            {
                return m_CurrentView.Statistics;
            }
        }

        // Operations included in this view
        public string[] Operations
        {
            get
            {
                return m_CurrentView.Operations;
            }
        }

        // Number of operations included in this view
        public ulong Count
        {
            get
            {
                // Unsigned subtraction: if Last holds more than Current, the result wraps to a
                // huge value, or throws in a checked context; Last must be the older snapshot of
                // the same statistics.
                ulong last = (m_LastView == null) ? 0 : m_LastView.Count;
                return m_CurrentView.Count - last;
            }
        }

        public ulong ErrorCount
        {
            get
            {
                ulong last = (m_LastView == null) ? 0 : m_LastView.ErrorCount;
                return m_CurrentView.ErrorCount - last;
            }
        }

        // Summ of size of all sources of the operations included
        public ulong Size
        {
            get
            {
                ulong last = (m_LastView == null) ? 0 : m_LastView.Size;
                // Same ordering rule as Count; for example Current 5000 and Last 3000 gives 2000.
                return m_CurrentView.Size - last;
            }
        }

        // Duration of all operations included
        public TimeSpan Duration
        {
            get
            {
                TimeSpan last = (m_LastView == null) ? TimeSpan.Zero : m_LastView.Duration;
                return m_CurrentView.Duration.Subtract(last);
            }
        }

        // Duration of an operation if being able to use the average
        public TimeSpan AverageDurationPerCount
        {
            get
            {
                // With Count zero the result is TimeSpan.Zero, as in OperationStatisticsTO; for
                // example 10 s over 4 operations gives 2.5 s each.
                if (Count == 0) return TimeSpan.Zero;
                return TimeSpan.FromTicks(Duration.Ticks / (long)Count);
            }
        }
        
        // Duration of an operation if being able to use the average
        public TimeSpan AverageDurationPerSize
        {
            get
            {
                // TimeSpan.Zero when the difference in Size is zero.
                if (Size == 0) return TimeSpan.Zero;
                return TimeSpan.FromTicks(Duration.Ticks / (long)Size);
            }
        }
        
        // Size of operations done in one second
        public double AverageSizePerSecond
        {
            get
            {
                // With zero Duration this gives Infinity, or NaN when Size is also zero, rather
                // than throwing.
                return Size / Duration.TotalSeconds;
            }
        }
        
        // Count of operations done in one second
        public double AverageCountPerSecond
        {
            get
            {
                return Count / Duration.TotalSeconds;
            }
        }

        // Caculate the average size in a given time
        public ulong GetAverageSizePerTime(TimeSpan time)
        {
            // Multiplying before dividing keeps the fraction: for example Size 1000 over 3000 ticks
            // and a time of 6000 ticks gives 2000. A Duration of zero ticks gives Size unscaled.
            if (Duration.Ticks == 0) return Size;
            return (ulong)((decimal)Size * (ulong)time.Ticks / (ulong)Duration.Ticks);
        }

        #endregion
    }
}
