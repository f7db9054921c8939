/*
 * Manually set boolean state that also meets the conditional-state contract. Check does nothing
 * and Reason is just a stored string, so the value changes only through SetValue.
 */
namespace GardeNo.States
{
    public class MutableConditionalBooleanState : MutableBooleanState, IConditionalBooleanState
    {
        #region Constructors and Destructors

        public MutableConditionalBooleanState(bool value)
            : base(value)
        { }

        public MutableConditionalBooleanState(string name, bool value = false)
            : base(name, value)
        { }

        #endregion

        #region Implementation of IConditionalBooleanState

        /// <summary>
        /// There is no condition to recompute; the value is whatever was last set.
        /// </summary>
        public void Check()
        { }

        private string reason;
        public string Reason
        {
            get { return this.reason; }
            set { this.reason = value; }
        }

        #endregion
    }
}
