/*
 * Base for boolean states that follow another state of type T. The Source setter moves the
 * StateChanged subscription from the old source to the new one, and each change of the source
 * calls the subclass's Check to recompute the bool.
 */
namespace GardeNo.States
{
    public abstract class AbstractStateValueCompareBooleanState<T> : AbstractBooleanState
    {
        private IState<T> compare;

        #region Properties

        public IState<T> Source
        {
            get { return compare; }
            // Null is allowed and leaves the state unsubscribed. The setter itself does not call
            // Check, so the value is recomputed only on the next source change or an explicit
            // Check.
            set {
                if (compare != null) compare.StateChanged -= Compare_StateChanged;

                compare = value;

                if (compare != null) compare.StateChanged += Compare_StateChanged;
            }
        }

        #endregion


        #region Methods

        public abstract void Check();

        #endregion


        #region Event handling

        private void Compare_StateChanged(IState<T> state)
        {
            Check();
        }

        #endregion


        #region Constructors and Destructors

        protected AbstractStateValueCompareBooleanState(string name, IState<T> compareState)
            : base(name, false)
        {
            this.Source = compareState;
        }

        protected AbstractStateValueCompareBooleanState(IState<T> compareState)
        {
            this.Source = compareState;
        }

        protected AbstractStateValueCompareBooleanState() { }

        #endregion
    }
}
