/*
 * Boolean version of the generic state: it fixes the value type to bool, gives the default
 * constructors a false start value, and re-declares the StateChanged event so that subscriptions
 * made through this type still reach the base event and its first-listener and last-listener
 * hooks.
 */
using GardeNo.Utilities;

namespace GardeNo.States
{
    public abstract class AbstractBooleanState : AbstractState<bool>, IBooleanState
    {
        #region Events

        /// <summary>
        /// Each accessor forwards to the base event through a cast. It then compares ListenerCount
        /// before and after, so OnListenersAdded runs when the count leaves zero and
        /// OnListenersRemoved runs when it returns to zero.
        /// </summary>
        public new event StateChangedHandler<bool> StateChanged
        {
            add {
                var wasEmpty = ListenerCount <= 0;
                ((AbstractState<bool>)this).StateChanged += value;

                if (wasEmpty && value != null)
                	OnListenersAdded();
            }
            remove {
                var hadListeners = ListenerCount > 0;
                ((AbstractState<bool>)this).StateChanged -= value;

                if (hadListeners && ListenerCount <= 0)
                	OnListenersRemoved();
            }
        }

        #endregion

        protected AbstractBooleanState(string name, bool value = false)
            : base(name, value)
        { }

        protected AbstractBooleanState() : base(false) { }

        protected AbstractBooleanState(bool value) : base(value) { }
    }
}
