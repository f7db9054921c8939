using System;
using GardeNo.Utilities;

namespace GardeNo.Worker.Statistics
{
    /// <summary>
    /// Times one operation from construction and, in Finish or Cancel, adds it once to the
    /// statistics; once it is stored or dropped, the statistics reference is null and later calls
    /// do nothing.
    /// </summary>
    public class OperationRecord : IDisposable
    {
        #region Attributes

        // The operation stats to update when this record is finished
        private OperationStatisticsTO m_Operation;

        // Start time
        private readonly DateTime m_StartTime;

        // Name of the operation
        private string m_OperationName;

        // Size of this process
        private long m_Size;

        // Total time
        private TimeSpan m_Duration = TimeSpan.Zero;

        #endregion
    
        #region Implementations

        internal OperationRecord(OperationStatisticsTO operation, string enumOperation, long size = 0)
        {
            ArgumentChecker.CheckNotNull(operation, "operation");
            ArgumentChecker.CheckNotNull(enumOperation, "enumOperation");
            m_Operation = operation;
            // The start time is local wall-clock time, so a clock change during the operation
            // shifts the measured duration.
            m_StartTime = DateTime.Now;
            m_OperationName = enumOperation;
            m_Size = size;
        }

        // Start of the operation
        public DateTime StartTime
        {
            get
            {
                return m_StartTime;
            }
        }

        // Duration of the operation until now or the time stored at the end
        public TimeSpan Duration
        {
            get
            {
                // While the operation is still open it reports the live elapsed time; after it
                // ends it reports the stored value.
                if (m_Operation != null)
                    return DateTime.Now.Subtract(m_StartTime);
                else
                    return m_Duration;
            }
        }

        public string Operation
        {
            get
            {
                return m_OperationName;
            }
            set
            {
                m_OperationName = value;
            }
        }

        // Set the operation name from an enum value
        public void SetOperation(Enum operation)
        {
            Operation = OperationStatisticsTO.EnumOperation2String(operation);
        }

        // Get the size of assigned process
        public long Size
        {
            get
            {
                return m_Size;
            }
            set
            {
                m_Size = value;
            }
        }

        // Cancel this operation and don't store it
        public void Cancel()
        {
            // The lock and the null check make Finish, Cancel and Revert mutually exclusive and
            // single-shot, so an operation is never counted twice.
            lock (this)
            {
                if (m_Operation != null)
                {
                    m_Duration = DateTime.Now.Subtract(m_StartTime);
                    // A cancelled operation counts only as one error; its size and duration are
                    // never added.
                    m_Operation.AddErrors(m_OperationName, 1);
                }
                m_Operation = null;
            }
        }

        // Finish this operation to make all statistics visible - 
        // stops the duration time an its not be possible to correct the end time
        public void Finish()
        {
            lock (this)
            {
                if (m_Operation != null)
                {
                    m_Duration = DateTime.Now.Subtract(m_StartTime);
                    m_Operation.AddElement(m_OperationName, m_Size, new DateRange(m_StartTime, m_Duration));
                }
                m_Operation = null;
            }
        }

        // Revert the time to make it not be visible in the statistics
        public void Revert()
        {
            lock (this)
            {
                m_Duration = TimeSpan.Zero;
                // Ends the record without adding anything to the statistics, so a later Dispose
                // stores nothing.
                m_Operation = null;
            }
        }

        // Automatic way to finish an operation while disposing
        public void Dispose()
        {
            // Using the record in a using block stores it on exit unless it was already cancelled,
            // finished or reverted.
            Finish();
        }
        #endregion
    }
}
