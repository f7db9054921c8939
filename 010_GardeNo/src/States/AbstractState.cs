/*
 * Base for named, observable values. SetValue stores a value under a lock, and only a real change
 * (object.Equals false) goes through OnStateChanged to BlockNotify. BlockNotify either notifies
 * both StateChanged and PropertyChanged subscribers or, while a BlockNotifiction handle is open,
 * records that a notification is owed and delivers it once when the last handle is disposed.
 * Reading Value first calls the PreValueAccess hook so subclasses can refresh the value, and a
 * thread-local flag keeps that hook from re-entering. Both events feed one listener count that
 * drives OnListenersAdded and OnListenersRemoved, and WaitForValue builds a blocking wait on top
 * of StateChanged.
 */
using System.Threading;
using System.ComponentModel;
using System;

using GardeNo.Utilities;

namespace GardeNo.States
{
    public abstract class AbstractState<T> : IState<T>
    {
        #region Fields

        /// <summary>
        /// Static fields of a generic class exist once per closed type, so
        /// AbstractState&lt;bool&gt; and AbstractState&lt;int&gt; count generated names separately.
        /// </summary>
        private static readonly Object nameLock  = new object();
        private static          int    nameCount = 0;

        private readonly string     name;
        private          T          value;
        /// <summary>
        /// Notification block counter. Zero means unblocked. The magnitude is the number of open
        /// BlockNotifiction handles, and a negative sign marks that a change happened while
        /// blocked.
        /// </summary>
        private          short      block;

        private StateChangedHandler<T> stateChanged;
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// True on a thread while PreValueAccess runs there. A value read triggered from inside
        /// that hook then returns the stored value instead of calling the hook again.
        /// </summary>
        private ThreadLocal<bool> changeValueLock = new ThreadLocal<bool>(() => false);

        #endregion
        #region Events

        public event StateChangedHandler<T> StateChanged
        {
            // Counting before and after lets OnListenersAdded fire only on the step from zero
            // listeners, and a null handler never triggers it.
            add {
                var wasEmpty = ListenerCount <= 0;
                AddStateChanged(value);

                if (wasEmpty && value != null)
                	OnListenersAdded();
            }
            remove {
                var hadListeners = ListenerCount > 0;
                RemoveStateChanged(value);

                if (hadListeners && ListenerCount <= 0)
                	OnListenersRemoved();
            }
        }
        /// <summary>
        /// Adds without a lock. It combines the new handler with the delegate read last, then
        /// publishes the result with CompareExchange only if the field still holds that delegate.
        /// If another thread replaced it in between, the loop retries with the newer value, so no
        /// concurrent subscription is lost.
        /// </summary>
        private void AddStateChanged(StateChangedHandler<T> stateChanged)
        {
            StateChangedHandler<T> current = this.stateChanged;
            StateChangedHandler<T> previous;

            do
            {
                previous = current;

                var handler = (StateChangedHandler<T>)Delegate.Combine(previous, stateChanged);

                current = System.Threading.Interlocked.CompareExchange(ref this.stateChanged, handler, previous);
            }
            while (current != previous);
        }
        /// <summary>
        /// Same retry loop as AddStateChanged, using Delegate.Remove. Removing a handler that is
        /// not subscribed leaves the list unchanged.
        /// </summary>
        private void RemoveStateChanged(StateChangedHandler<T> stateChanged)
        {
            StateChangedHandler<T> current = this.stateChanged;
            StateChangedHandler<T> previous;

            do
            {
                previous = current;

                var handler = (StateChangedHandler<T>)Delegate.Remove(previous, stateChanged);

                current = System.Threading.Interlocked.CompareExchange(ref this.stateChanged, handler, previous);
            }
            while (current != previous);
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // PropertyChanged subscribers count toward the same ListenerCount as StateChanged
            // ones, so the hooks treat both events as one pool.
            add {
                var wasEmpty = ListenerCount <= 0;
                AddPropertyChanged(value);

                if (wasEmpty && value != null)
                	OnListenersAdded();
            }
            remove {
                var hadListeners = ListenerCount > 0;
                RemovePropertyChanged(value);

                if (hadListeners && ListenerCount <= 0)
                	OnListenersRemoved();
            }
        }
        private void AddPropertyChanged(PropertyChangedEventHandler propertyChanged)
        {
            PropertyChangedEventHandler current = this.propertyChanged;
            PropertyChangedEventHandler previous;

            do
            {
                previous = current;

                var handler = (PropertyChangedEventHandler)Delegate.Combine(previous, propertyChanged);

                current = System.Threading.Interlocked.CompareExchange(ref this.propertyChanged, handler, previous);
            }
            while (current != previous);
        }
        private void RemovePropertyChanged(PropertyChangedEventHandler propertyChanged)
        {
            PropertyChangedEventHandler current = this.propertyChanged;
            PropertyChangedEventHandler previous;

            do
            {
                previous = current;

                var handler = (PropertyChangedEventHandler)Delegate.Remove(previous, propertyChanged);

                current = System.Threading.Interlocked.CompareExchange(ref this.propertyChanged, handler, previous);
            }
            while (current != previous);
        }

        #endregion

        #region Implementation

        #region Protected Methods

        /// <summary>
        /// Builds a fallback name from the type name and a counter incremented under nameLock. With
        /// the counter at 2 before the call and type MutableBooleanState, the result is
        /// "MutableBooleanStateName3".
        /// </summary>
        protected static string CreateGenericName(Type stateType)
        {
            ArgumentChecker.CheckNotNull(stateType, "stateType");

            lock (nameLock)
            {
                nameCount++;

                return stateType.Name + "Name" + nameCount;
            }
        }

        #endregion
        #region Protected properties

        /// <summary>
        /// Total number of handlers in both invocation lists. A handler added twice counts twice.
        /// </summary>
        protected virtual int ListenerCount
        {
            get { return (stateChanged == null ? 0 : stateChanged.GetInvocationList().Length)
                       + (propertyChanged == null ? 0 : propertyChanged.GetInvocationList().Length); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A null name is replaced by one generated from the runtime subclass type.
        /// </summary>
        protected AbstractState(string name, T value = default(T))
        {
            this.name = name == null ? CreateGenericName(GetType()) : name;
            this.value = value;
        }

        protected AbstractState()
            : this(null, default(T))
        { }

        protected AbstractState(T value)
            : this(null, value)
        { }

        #endregion

        #region Methods

        /// <summary>
        /// The swap happens under the lock, but notification runs outside it, so handlers can read
        /// or change the state without holding this object's lock. object.Equals handles nulls.
        /// Setting the value the state already has raises nothing: storing true over true returns
        /// without an event.
        /// </summary>
        protected void SetValue(T value)
        {
            var oldValue = default(T);

            lock (this)
            {
                oldValue = this.value;
                this.value = value;
            }

            if (! object.Equals(oldValue, value))
            	OnStateChanged(oldValue, value);
        }

        public bool WaitForValue(T value, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The handler and the cancellation callback both feed the trigger. A change delivers
            // the new value, and cancellation delivers the current value so the wait wakes up.
            var trigger = new Trigger<T>();

            StateChangedHandler<T> handler = (State) => trigger.Fire(State.Value);
            StateChanged += handler;
            var registration = cancellationToken.Register(() => trigger.Fire(Value));

            try
            {
                // This check runs after subscribing, so a change between the comparison and the
                // wait still reaches the trigger.
                if (object.Equals(value, Value))
                	return true;

                // Each pass waits with the given timeout. A matching value returns true, a
                // cancellation returns false, and any other value resets the trigger and waits
                // again. When WaitForTrigger returns false, the method returns false.
                while (trigger.WaitForTrigger(false, timeout))
                {
                    if (object.Equals(trigger.Result, value))
                    	return true;

                    if (cancellationToken.IsCancellationRequested)
                    	return false;

                    trigger.Reset();
                }

                return false;
            }
            finally
            {
                // Unsubscribes and drops the cancellation registration on every return path,
                // including the early true.
                StateChanged -= handler;
                registration.Dispose();
            }
        }
        
        #region Blocking Changes

        /// <summary>
        /// Notifications raised while the returned handle is undisposed are held back. Disposing it
        /// releases a single notification if any change happened in the meantime. Handles may nest.
        /// </summary>
        public IDisposable BlockNotifiction()
        {
            return new BlockingDisposable(this);
        }

        #endregion

        #endregion

        #region Event handling

            #region OnStateChanged

        /// <summary>
        /// An override that keeps listener notification must call base, since this is where
        /// BlockNotify is reached.
        /// </summary>
        protected virtual void OnStateChanged(T oldValue, T newValue)
        {
            BlockNotify();
        }

            #endregion
            #region NotifyListeners

        /// <summary>
        /// While blocked, the counter's sign is flipped to negative to record a pending
        /// notification, its magnitude is kept, and nothing is sent. Several changes during one
        /// block therefore produce only one later notification.
        /// </summary>
        private void BlockNotify()
        {
            lock (this)
            {
                if (this.block != 0)
                {
                    if (this.block > 0) this.block = (short)(- this.block);

                    return;
                }
            }

            NotifyListeners();
        }

        /// <summary>
        /// Handlers are copied under the lock and invoked outside it. PropertyChanged always
        /// reports the property name "Value".
        /// </summary>
        protected virtual void NotifyListeners()
        {
            StateChangedHandler<T> h1;
            PropertyChangedEventHandler h2;

            lock (this)
            {
                h1 = stateChanged;
                h2 = propertyChanged;
            }

            if (h1 != null) h1(this);
            if (h2 != null) h2(this, new PropertyChangedEventArgs("Value"));
        }

            #endregion
            #region PreValueAccess

        /// <summary>
        /// Called before each read through GetValue with the stored value, so subclasses can
        /// recompute it and call SetValue. checkActual is passed through from GetValue.
        /// </summary>
        protected virtual void PreValueAccess(T currentState, bool checkActual)
        { }

            #endregion
            #region ListenersAdded

        protected virtual void OnListenersAdded()
        { }
        
            #endregion
            #region ListenersRemoved

        protected virtual void OnListenersRemoved()
        { }

            #endregion

        #endregion

        #endregion
        #region Public properties
        
        public String Name
        {
            get { return this.name; }
        }
        public T Value
        {
            get { return GetValue(); }
        }

        #endregion

        #region Public methods
        
        #region Get/Update
        
        /// <summary>
        /// The thread-local flag is cleared in finally, so an exception from PreValueAccess does
        /// not leave later reads on this thread skipping the hook. The field is read after the
        /// hook, so any value the hook set is the one returned.
        /// </summary>
        public T GetValue(bool checkActual = false)
        {
            if (! changeValueLock.Value)
            {
                changeValueLock.Value = true;

                try
                {
                    PreValueAccess(this.value, checkActual);
                }
                finally
                {
                    changeValueLock.Value = false;
                }
            }

            return this.value;
        }

        #endregion
        #region Dispose
        
        /// <summary>
        /// Drops all subscribers of both events without calling OnListenersRemoved.
        /// </summary>
        public virtual void Dispose()
        {
            this.stateChanged = null;
            this.propertyChanged = null;
        }
        
        #endregion

        #region Blocking Disposable

        /// <summary>
        /// Handle returned by BlockNotifiction. Each live instance counts once in the owner's block
        /// counter.
        /// </summary>
        private class BlockingDisposable : IDisposable
        {
            private AbstractState<T> state;

            public BlockingDisposable(AbstractState<T> state)
            {
                ArgumentChecker.CheckNotNull(state, "state");

                this.state = state;

                lock (state)
                {
                    // Grows the counter's magnitude while keeping its sign, so a pending
                    // notification stays recorded: -1 becomes -2, and 1 becomes 2.
                    if (state.block < 0) state.block--;
                    else                 state.block++;
                }
            }

            #region Implementation of IDisposable

            public void Dispose()
            {
                if (state != null)
                {
                    var release = false;

                    lock (state)
                    {
                        // Releases only when a notification was pending and this was the last open
                        // handle. With two nested handles and one change, the counter goes 2, then
                        // -2 on the change, -1 on the first Dispose, and 0 on the second, which
                        // then notifies.
                        release = state.block < 0;

                        if (state.block < 0) state.block++;
                        else                 state.block--;

                        release &= state.block == 0;
                    }

                    var s = state;
                    // Clearing the reference makes a second Dispose of the same handle do nothing,
                    // so the counter is never decremented twice by one handle.
                    state = null;

                    // Called outside the lock. With the counter now zero, BlockNotify goes
                    // straight to NotifyListeners.
                    if (release) s.BlockNotify();
                }
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
