using System;
using System.ComponentModel;

namespace GardeNo.Transfer
{
    /// <summary>
    /// This class is used in the DataContext classes of the client and the server as the base
    /// class for all business objects that can be transfered between an application and a service.
    /// We need a <see cref="INotifyPropertyChanged"/>-implementation which is serializable. Since
    /// <see cref="EventHandler"/> is serializable if the target is we use a field as the target
    /// for all the data bindings of this class.
    /// </summary>
    [Serializable]
    public abstract class AbstractTO : INotifyPropertyChanged
    {
        /// <summary>
        /// <see cref="PropertyChangedEventHandler"/> of these object.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler propertyChangedEvent;

        /// <summary>
        /// Constructs a new <see cref="AbstractTO"/>.
        /// </summary>
        protected AbstractTO()
        {
            //nothing to do...
        }


        #region INotifyPropertyChanged implementation

        /// <see cref="INotifyPropertyChanged.PropertyChanged"/>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free add: combine against a snapshot and publish only if no other thread
            // replaced the field meanwhile, otherwise retry with the newer list. Delegates are
            // immutable, so a lost race never corrupts the list.
            add
            {
                PropertyChangedEventHandler initial;
                PropertyChangedEventHandler old = propertyChangedEvent;
                do
                {
                    initial = old;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(initial, value);
                    old = System.Threading.Interlocked.CompareExchange(ref propertyChangedEvent, combined, initial);
                } while (old != initial);
            }
            // Same compare-and-swap loop as add; removing a handler that was never added leaves
            // the list unchanged and the loop ends on the first pass.
            remove
            {
                PropertyChangedEventHandler initial;
                PropertyChangedEventHandler old = propertyChangedEvent;
                do
                {
                    initial = old;
                    PropertyChangedEventHandler removed = (PropertyChangedEventHandler)Delegate.Remove(initial, value);
                    old = System.Threading.Interlocked.CompareExchange(ref propertyChangedEvent, removed, initial);
                } while (old != initial);
            }
        }

        /// <summary>
        /// Removes all the listeners.
        /// </summary>
        public virtual void ClearListeners()
        {
            // Plain assignment, not part of the compare-and-swap scheme, so a handler added
            // concurrently on another thread may be dropped.
            propertyChangedEvent = null;
        }


        /// <summary>
        /// This method is called when a property of this
        /// <see cref="AbstractTO"/> changed.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The field is not serialized, so after deserialization it is null until someone
            // subscribes again; the null check covers that case and the case of no listeners.
            PropertyChangedEventHandler handler = propertyChangedEvent;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fires the <see cref="PropertyChanged"/> event for the specified property.
        /// </summary>
        /// <param name="propertyName">
        /// Name of the property whose <see cref="PropertyChanged"/> event is to be fired.
        /// </param>
        protected void FirePropertyChanged(string propertyName)
        {
            // Routes through the virtual method so subclasses overriding OnPropertyChanged also
            // see changes fired this way.
            OnPropertyChanged(propertyName);
        }
        #endregion


    }
}
