/*
 * Boolean state computed from a set of component states. It listens to each part, and on any
 * change it counts the parts that are true and lets a subclass decide the combined value from that
 * count and the total. Parts can be added, removed or cleared at run time, and each of these ends
 * with a recomputation outside the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.States
{
    public abstract class AbstractCombinedBooleanState<T> : AbstractBooleanState, IContainerState<Boolean, T>, IEnumerable<IBooleanState> where T : IBooleanState
    {
        private T[] __states;

        protected abstract Boolean CalculateValue( Int32 totalCount, Int32 enableCount );

        protected AbstractCombinedBooleanState( T[] states ) : this( null, states ) { }
        protected AbstractCombinedBooleanState( String name, T[] states ) : base( name, false )
        {
            ArgumentChecker.CheckNotNull( states, "states" );
            for ( Int32 i = 0; i < states.Length; i++ )
            {
                ArgumentChecker.CheckNotNull( states[i], "states[" + i + "]" );
                states[i].StateChanged += OnStateChanged;
            }
            __states = states;
            // Sets the initial value from the parts right away instead of waiting for a first
            // change.
            OnStateChanged( null );
        }

        public override void Dispose()
        {
            foreach ( var state in __states ) state.StateChanged -= OnStateChanged;
            __states = null;
            base.Dispose();
        }

        public Int32 Count { get { lock ( this ) { return __states.Length; } } }

        public T this[Int32 index] { get { lock ( this ) { return __states[index]; } } }

        public void Add( T state )
        {
            ArgumentChecker.CheckNotNull( state, "state" );
            lock ( this )
            {
                // Adding a state that is already present changes nothing, apart from the
                // recomputation below.
                if ( __states.FindIndexOf( state ) < 0 )
                {
                    __states = __states.Add( state );
                    state.StateChanged += OnStateChanged;
                }
            }
            OnStateChanged( null );
        }

        public void Remove( T state )
        {
            ArgumentChecker.CheckNotNull( state, "state" );
            lock ( this )
            {
                __states = __states.Remove( state );
                state.StateChanged -= OnStateChanged;
            }
            OnStateChanged( null );
        }

        public void Clear()
        {
            lock ( this )
            {
                foreach ( var state in __states ) state.StateChanged -= OnStateChanged;
                __states = new T[0];
            }
            OnStateChanged( null );
        }

        private void OnStateChanged( IBooleanState state ) { Check(); }

        public void Check() { Check( false ); }
        protected void Check( Boolean checkActual )
        {
            // This class only ever reassigns the array and never writes into it, so a snapshot can
            // be counted outside the lock. For example, three parts with two true give
            // CalculateValue(3, 2).
            T[] states; lock ( this ) { states = __states; }
            SetValue( CalculateValue( states.Length, states.Count( e => e.GetValue( checkActual ) ) ) );
        }

        public IEnumerator<IBooleanState> GetEnumerator() { return __states.Cast<IBooleanState>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return __states.GetEnumerator(); }
    }
}
