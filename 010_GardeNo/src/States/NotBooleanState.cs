/*
 * Boolean state holding the negation of another boolean state. The constructor stores and
 * subscribes to the source and computes the value once. Each later StateChanged from the source
 * recomputes it by reading the source's Value, and Dispose detaches from the source.
 */
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class NOTBooleanState : AbstractBooleanState
    {
        private IBooleanState state;

        #region Constructor

        public NOTBooleanState(IBooleanState state)
        {
            SetState(state);
        }

        public NOTBooleanState(string name, IBooleanState state)
            : base(ArgumentChecker.CheckNotNull(name, "name"), false)
        {
            SetState(state);
        }

        public static NOTBooleanState Create(IBooleanState state)
        {
            return new NOTBooleanState(state);
        }

        public static NOTBooleanState Create(string name, IBooleanState state)
        {
            return new NOTBooleanState(name, state);
        }

        #endregion

        #region Public properties

        public IBooleanState Source
        {
            get { return state; }
        }

        #endregion

        #region Private methods
        
        private void SetState(IBooleanState state)
        {
            ArgumentChecker.CheckNotNull(state, "state");

            this.state = state;
            this.state.StateChanged += State_StateChanged;

            State_StateChanged(null);
        }

        #region Event handling

        private void State_StateChanged(IBooleanState currentState)
        {
            // The argument is ignored and the field is read instead, which lets the constructor
            // call this with null. With no source, the result is false rather than true.
            SetValue(state != null && !state.Value);
        }

        #endregion

        #endregion

        #region Implementation of AbstractState properties

        public override void Dispose()
        {
            // base.Dispose first removes this state's own listeners. Then the subscription on the
            // source is removed and the reference cleared, after which Source returns null.
            base.Dispose();

            this.state.StateChanged -= State_StateChanged;
            this.state = null;
        }

        #endregion
    }
}
