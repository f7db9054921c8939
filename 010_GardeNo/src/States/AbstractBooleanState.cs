/*
 * Boolean state that keeps its own change handlers next to the listeners of its base class. It
 * tells the base when the first listener arrives and when the last one leaves. Handlers are added
 * and removed without locks. Notification runs the base listeners first, then these handlers.
 */
using System;

namespace GardeNo.States
{
    public abstract class AbstractBooleanState : AbstractState<Boolean>, IBooleanState
    {
#pragma warning disable 0420, 420
        private BooleanStateChangedHandler _stateChanged;
#pragma warning restore 0420, 420

        protected AbstractBooleanState( String name, Boolean value = false ) : base( name, value ) { }
		protected AbstractBooleanState() { }
        protected AbstractBooleanState( Boolean value ) : base( value ) { }

#pragma warning disable 67
        public event BooleanStateChangedHandler StateChanged
#pragma warning restore 67
        {
			add
			{
				// ListenerCount includes the base listeners, so OnListenersAdded runs only when no
				// listener of either kind existed before; a null handler never triggers it.
				Boolean wasEmpty = ListenerCount <= 0;
				AddStateChanged( value );
				if ( wasEmpty && value != null ) OnListenersAdded();
			}
			remove
			{
                Boolean hadListeners = ListenerCount > 0;
				RemoveStateChanged( value );
                if ( hadListeners && ListenerCount <= 0 ) OnListenersRemoved();
			}
        }
        /// <summary>
        /// Lock-free update: combine against the last value seen, and retry when CompareExchange
        /// shows that another thread changed the field in between. Casting to Object forces a
        /// reference comparison rather than delegate equality.
        /// </summary>
        private void AddStateChanged( BooleanStateChangedHandler value )
        {
            BooleanStateChangedHandler oldValue;
            BooleanStateChangedHandler newValue = _stateChanged;
            do
            {
                oldValue = newValue;
                BooleanStateChangedHandler value1 = (BooleanStateChangedHandler)Delegate.Combine( oldValue, value );
#pragma warning disable 420
                newValue = System.Threading.Interlocked.CompareExchange( ref _stateChanged, value1, oldValue );
#pragma warning restore 420
            } while ( (Object)newValue != (Object)oldValue );
        }
        private void RemoveStateChanged( BooleanStateChangedHandler value )
        {
            BooleanStateChangedHandler oldValue;
            BooleanStateChangedHandler newValue = _stateChanged;
            do
            {
                oldValue = newValue;
                BooleanStateChangedHandler value1 = (BooleanStateChangedHandler)Delegate.Remove( oldValue, value );
#pragma warning disable 420
                newValue = System.Threading.Interlocked.CompareExchange( ref _stateChanged, value1, oldValue );
#pragma warning restore 420
            } while ( (Object)newValue != (Object)oldValue );
        }

        public Boolean IsEnabled() { return Value; }

        protected override Int32 ListenerCount { get { return base.ListenerCount + ( _stateChanged == null ? 0 : _stateChanged.GetInvocationList().Length ); } }

        protected override void NotifyListeners()
        {
            base.NotifyListeners();
            BooleanStateChangedHandler stateChanged;
            // The delegate is copied first so that it is invoked outside the lock.
            lock ( this ) { stateChanged = _stateChanged; }
            if ( stateChanged != null ) stateChanged( this );
        }
    }
}
