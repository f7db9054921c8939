/*
 * Boolean XOR over a set of boolean states, true when an odd number of them are enabled. The
 * combining base supplies the counts.
 */
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class XORBooleanState : AbstractCombinedBooleanState<IBooleanState>
    {
        #region Constructor

        public XORBooleanState(params IBooleanState[] states)
            : base(states)
        { }

        public XORBooleanState(string name, params IBooleanState[] states)
            : base(name, states)
        {
            ArgumentChecker.CheckNotNull(name, "name");
        }

        public static XORBooleanState Create(params IBooleanState[] states)
        {
            return new XORBooleanState(states);
        }

        public static XORBooleanState Create(string name, params IBooleanState[] states)
        {
            return new XORBooleanState(name, states);
        }

        #endregion

        protected override bool CalculateValue(int totalCount, int enableCount)
        {
            // An odd count gives true: 1 or 3 enabled gives true, and 0 or 2 gives false, which
            // matches chained XOR rather than "exactly one".
            return enableCount % 2 == 1;
        }
    }
}
