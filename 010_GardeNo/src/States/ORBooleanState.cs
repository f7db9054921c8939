/*
 * Boolean OR over a set of boolean states. The shared combining base supplies the counts, and this
 * class only decides the result from them.
 */
using GardeNo.States;
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class ORBooleanState : AbstractCombinedBooleanState<IBooleanState>
    {
        #region Constructor

        public ORBooleanState(params IBooleanState[] states)
            : base(states)
        { }

        public ORBooleanState(string name, params IBooleanState[] states)
            : base(name, states)
        {
            ArgumentChecker.CheckNotNull(name, "name");
        }

        public static ORBooleanState Create(params IBooleanState[] states)
        {
            return new ORBooleanState(states);
        }

        public static ORBooleanState Create(string name, params IBooleanState[] states)
        {
            return new ORBooleanState(name, states);
        }

        #endregion

        protected override bool CalculateValue(int totalCount, int enableCount)
        {
            // True as soon as enableCount is above zero: 0 of 3 gives false and 1 of 3 gives true.
            return enableCount > 0;
        }
    }
}
