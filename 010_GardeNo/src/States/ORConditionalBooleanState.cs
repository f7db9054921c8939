/*
 * OR over conditional boolean states that also recomputes on each read of Value through
 * PreValueAccess. Unless a reason was set directly, it reports the reason of the first child that
 * is currently true.
 */
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.States
{
    public class ORConditionalBooleanState : AbstractCombinedBooleanState<IConditionalBooleanState>, IConditionalContainerBooleanState
    {
        #region Constructor

        public ORConditionalBooleanState(params IConditionalBooleanState[] states)
            : base(states)
        { }

        public ORConditionalBooleanState(string name, params IConditionalBooleanState[] states)
            : base(name, states)
        {
            ArgumentChecker.CheckNotNull(name, "name");
        }

        #endregion

        #region Static
        public static ORConditionalBooleanState Create(params IConditionalBooleanState[] states)
        {
            return new ORConditionalBooleanState(states);
        }

        public static ORConditionalBooleanState Create(string name, params IConditionalBooleanState[] states)
        {
            return new ORConditionalBooleanState(name, states);
        }

        #endregion

        protected override bool CalculateValue(int totalCount, int enableCount)
        {
            // Same rule as the plain OR: one enabled child makes the result true.
            return enableCount > 0;
        }

        protected override void PreValueAccess(bool currentState, bool checkActual)
        {
            Check(checkActual);
        }
        
        private string reason;
        public string Reason
        {
            get {
                // Children are scanned in index order, and the first one whose Value is true
                // supplies the reason. If none is true, or that child's reason is null, the result
                // is null.
                if (reason == null)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].Value) return this[i].Reason;
                    }
                }

                return reason;
            }
            set { reason = value; }
        }
    }
}
