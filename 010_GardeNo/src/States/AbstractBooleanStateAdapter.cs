/*
 * Follows one boolean state and passes each new value to AdaptStateValue in a subclass. Changing
 * Source moves the subscription to the new state, and Dispose drops it.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.States
{
    public abstract class AbstractBooleanStateAdapter : IDisposable
    {
        private readonly String _name;
        private IBooleanState _source;

        public AbstractBooleanStateAdapter()
        {
            // The default name is the type name plus the type's hash code, so all instances of one
            // type get the same name.
            _name = GetType().Name + " - " + GetType().GetHashCode();
        }
        public AbstractBooleanStateAdapter( String name )
        {
            ArgumentChecker.CheckNotNull( name, "name" );
            _name = name;
        }
        public AbstractBooleanStateAdapter( IBooleanState source )
        {
            ArgumentChecker.CheckNotNull( source, "source" );
            _name = GetType().Name + " - " + GetType().GetHashCode();
            Source = source;
        }
        public AbstractBooleanStateAdapter( String name, IBooleanState source )
        {
            ArgumentChecker.CheckNotNull( name, "name" );
            ArgumentChecker.CheckNotNull( source, "source" );
            _name = name;
            Source = source;
        }

        public String Name { get { return _name; } }

        public IBooleanState Source
        {
            get { return _source; }
            set
            {
                // The old source is unsubscribed first so it cannot call in after the switch.
                // Setting a source does not push its current value; only later changes arrive.
                if ( _source != null ) _source.StateChanged -= HandleStateMarkerStateChanged;
                _source = value;
                if ( _source != null ) _source.StateChanged += HandleStateMarkerStateChanged;
            }
        }

        private void HandleStateMarkerStateChanged( IBooleanState marker )
        {
            AdaptStateValue( marker.Value );
        }

        public virtual void Dispose()
        {
            Source = null;
        }

        protected abstract void AdaptStateValue( Boolean value );
    }
}
