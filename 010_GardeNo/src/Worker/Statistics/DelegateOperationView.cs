using System;
using System.ComponentModel;
using GardeNo.Utilities;

namespace GardeNo.Worker.Statistics
{
    /// <summary>
    /// Decorator that forwards every figure to a replaceable inner view, so bindings to this object
    /// survive when the inner view is swapped.
    /// </summary>
    public class DelegateOperationView : IOperationView, INotifyPropertyChanged
    {
        #region Attributes

        // Operation view represented by this decorator
        private IOperationView m_DelegateView;

        #endregion

        #region Event Handling

        // Property changes event
        [field:NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        // Fire updates event
        public virtual void FireUpdates()
        {
            // Raises one change per exposed property so listeners refresh all figures at once; a
            // new property must be added here too or bound views will not update.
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

        // Clear listeners
        protected void ClearListeners()
        {
            // Drops every subscriber at once; after this, FireUpdates notifies nobody until
            // listeners attach again.
            PropertyChanged = null;
        }

        // Fire updates event
        protected void FirePropertyChanged(string propertyName)
        {
            // Copying the event via ?. avoids a race where the last subscriber detaches between
            // the null check and the call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Implementations

        /// <summary>
        /// Builds a fresh, empty statistics object and views only the named operations of it.
        /// </summary>
        public DelegateOperationView(params string[] operations) : this(new OperationStatisticsTO().CreateView(operations)) { }

        public DelegateOperationView(IOperationView operationView)
        {
            // A null inner view is rejected here because every getter dereferences it without
            // checking.
            ArgumentChecker.CheckNotNull(operationView, "operationView");
            m_DelegateView = operationView;
        }

        // Operation view represented by this decorator
        public IOperationView DelegateView
        {
            get
            {
                return m_DelegateView;
            }
            set
            {
                // Same null rule as the constructor; then all properties are announced as changed,
                // since every value now comes from the new view.
                ArgumentChecker.CheckNotNull(value, "value");
                m_DelegateView = value;
                FireUpdates();
            }
        }

        // The statistics which helped to generate the view
        public OperationStatisticsTO Statistics
        {
            get
            {
                return m_DelegateView.Statistics;
            }
        }

        // Operations included in this view
        public string[] Operations
        {
            get
            {
                return m_DelegateView.Operations;
            }
        }

        // Number of operations included in this view
        public ulong Count
        {
            get
            {
                return m_DelegateView.Count;
            }
        }

        public ulong ErrorCount
        {
            get
            {
                return m_DelegateView.ErrorCount;
            }
        }

        // Summ of size of all sources of the operations included
        public ulong Size
        {
            get
            {
                return m_DelegateView.Size;
            }
        }

        // Duration of all operations included
        public TimeSpan Duration
        {
            get
            {
                return m_DelegateView.Duration;
            }
        }

        // Duration of an operation if being able to use the average
        public TimeSpan AverageDurationPerCount
        {
            get
            {
                return m_DelegateView.AverageDurationPerCount;
            }
        }
        
        // Duration of an operation if being able to use the average
        public TimeSpan AverageDurationPerSize
        {
            get
            {
                return m_DelegateView.AverageDurationPerSize;
            }
        }
        
        // Size of operations done in one second
        public double AverageSizePerSecond
        {
            get
            {
                return m_DelegateView.AverageSizePerSecond;
            }
        }
        
        // Count of operations done in one second
        public double AverageCountPerSecond
        {
            get
            {
                return m_DelegateView.AverageCountPerSecond;
            }
        }

        // Caculate the average size in a given time
        public ulong GetAverageSizePerTime(TimeSpan time)
        {
            return m_DelegateView.GetAverageSizePerTime(time);
        }

        #endregion
    }
}
