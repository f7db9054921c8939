/*
 * Boolean state computed by a caller-supplied condition that receives the previous value. The
 * constructor evaluates it once and Check evaluates it on demand. PreValueAccess re-evaluates it
 * on each read of Value, so the stored value is refreshed whenever someone reads it. StateChanged
 * fires only when the result differs.
 */
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class ConditionalBooleanState : AbstractBooleanState, IConditionalBooleanState
    {
        #region Conditional stuff

        public delegate bool CalculateConditionDelegate(bool lastValue);

        #endregion


        #region Fields

        private readonly CalculateConditionDelegate condition;
        private          string                     reason;

        #endregion
        #region Properties

        public CalculateConditionDelegate Condition
        {
            get { return this.condition; }
        }

        #endregion


        #region Interface

        #region Methods

        public void Check()
        {
            // Reading Value runs PreValueAccess first, so the condition is evaluated during that
            // read and then again on its result here.
            this.SetValue(this.condition(Value));
        }

        #endregion

        #endregion


        #region Constructors

        public ConditionalBooleanState(CalculateConditionDelegate condition)
        {
            ArgumentChecker.CheckNotNull(condition, "condition");

            this.condition = condition;

            Check();
        }

        #endregion

        #region Implementation of IConditionalBooleanState

        public string Reason
        {
            get { return this.reason; }
            set { this.reason = value; }
        }

        #endregion

        #region Implementation of AbstractBooleanState methods

        protected override void PreValueAccess(bool currentState, bool checkActual)
        {
            // The condition gets the stored value, so it can base the new value on the old one.
            SetValue(this.condition(currentState));
        }

        #endregion
    }
}
