/*
 * Lets threads block until another thread signals a moment, optionally handing them a result. All
 * state sits behind one lock object. Fire stores the result, sets the flag and wakes every waiter.
 * WaitForTrigger registers the calling thread, waits on that lock until the flag is set, then
 * unregisters the thread. The flag stays set after Fire, so later waiters return at once until
 * Reset clears it, and the non-generic Trigger is the same class with Object as the result type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Default trigger type. This is a generic class for the default type.
    /// </summary>
	public class Trigger : Trigger<Object>
	{
        /// <summary>
        /// Creates a new trigger instance.
        /// </summary>
		public Trigger()
		{
		}
	}

    /// <summary>
    /// Simple monitor class to allow any thread to wait for a specific moment.
    /// Threads waiting to pass this moment can wait on this object. 
    /// If the moment is passed and a thread is waiting, it will continue, if not it will have to wait until the moment has passed again.
    /// Fire() will pass a moment. Reset() will clear the current state and reset the state to not been passed.
    /// </summary>
    /// <typeparam name="TResult">The type to use to specify a result when passing this moment.</typeparam>
    public class Trigger<TResult> : ITrigger<TResult>
    {
        /// <summary>
        /// Used both for mutual exclusion and as the Monitor on which waiters sleep and Fire
        /// pulses; SyncLock exposes it so callers can lock on the same object.
        /// </summary>
        private readonly Object syncLock = new Object();
        private Boolean isTriggered;
        /// <summary>
        /// Only meaningful while isTriggered is true; Reset returns it to default(TResult).
        /// </summary>
        private TResult result;
        /// <summary>
        /// Holds the threads currently inside a WaitForTrigger call; a thread is added under the
        /// lock before it waits and removed in a finally block, so the list stays consistent even
        /// if the wait is interrupted.
        /// </summary>
        private readonly List<Thread> waitingThreads = new List<Thread>();

        /// <summary>
        /// Creates a new trigger instance.
        /// </summary>
        public Trigger()
        {
            Reset();
        }

        /// <summary>
        /// Synchronization lock object.
        /// </summary>
        public Object SyncLock
        {
            get { return syncLock; }
        }

        /// <summary>
        /// Resets the state to not been passed.
        /// </summary>
        public void Reset()
        {
            lock (syncLock)
            {
                result = default(TResult);
                isTriggered = false;
            }
        }

        /// <summary>
        /// The optional result associated with this moment.
        /// </summary>
        public TResult Result
        {
            get
            {
                lock (syncLock)
                    return result;
            }
        }

        /// <summary>
        /// Returns true if this moment has passed.
        /// </summary>
        public Boolean IsTriggered
        {
            get
            {
                lock (syncLock)
                    return isTriggered;
            }
        }

        /// <summary>
        /// The number of threads currently waiting for this trigger.
        /// </summary>
        public Int32 WaitCount
        {
            get
            {
                lock (syncLock)
                    return waitingThreads.Count;
            }
        }

        /// <summary>
        /// The array of threads currently waiting for this trigger.
        /// </summary>
        public Thread[] WaitingThreads
        {
            get
            {
                lock (syncLock)
                    return waitingThreads.ToArray();
            }
        }

        /// <summary>
        /// Wait for this trigger to be called. If the trigger has been requested previous to calling this function this will return immediately.
        /// </summary>
        /// <param name="reset">Should we reset the trigger to its initial state before waiting?</param>
        /// <returns>The returned result value when triggered.</returns>
        public TResult WaitForTrigger(Boolean reset = false)
        {
            lock (syncLock)
            {
                // Resetting inside the same lock discards a Fire that happened before this call,
                // so only a later Fire releases this thread.
                if (reset)
                    Reset();

                waitingThreads.Add(Thread.CurrentThread);

                try
                {
                    // Monitor.Wait releases the lock while sleeping and takes it back before
                    // returning, which is what lets Fire enter; the loop rechecks the flag after
                    // every wake-up.
                    while (!isTriggered)
                        Monitor.Wait(syncLock);

                    return result;
                }
                finally
                {
                    waitingThreads.Remove(Thread.CurrentThread);
                }
            }
        }

        /// <summary>
        /// Wait for this trigger to be called, or for the specified timeout to expire.
        /// </summary>
        /// <param name="reset">Should we reset the trigger to its initial state before waiting?</param>
        /// <param name="timeout">The amount of time to wait for the trigger.</param>
        /// <returns>True when the trigger occurs, false if it timed out, has not occurred and the time expired.</returns>
        public Boolean WaitForTrigger(Boolean reset, TimeSpan timeout)
        {
            lock (syncLock)
            {
                if (reset)
                    Reset();

                waitingThreads.Add(Thread.CurrentThread);

                try
                {
                    // Waits once, for at most the timeout, and then reports the flag as it stands:
                    // true if Fire ran before the wait ended, false if the time ran out first.
                    if (!isTriggered)
                        Monitor.Wait(syncLock, timeout);

                    return isTriggered;
                }
                finally
                {
                    waitingThreads.Remove(Thread.CurrentThread);
                }
            }
        }

        /// <summary>
        /// Trigger the moment.
        /// </summary>
        /// <param name="result">An optional result to associate with this moment.</param>
        public void Fire(TResult result = default(TResult))
        {
            lock (syncLock)
            {
                this.result = result;
                isTriggered = true;
                // PulseAll wakes every waiter; each one takes the lock back in turn, sees
                // isTriggered set and returns the result stored just above.
                Monitor.PulseAll(syncLock);
            }

            // On single-processor machines, gives the waiting threads a *chance* to execute sooner
            Thread.Yield();
        }
    }
}
