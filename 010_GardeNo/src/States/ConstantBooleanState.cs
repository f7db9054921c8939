/*
 * Two shared, fixed boolean states, one true and one false, handed out through properties or Get.
 * The private constructor prevents other instances, and no public member changes the value.
 */
namespace GardeNo.States
{
    public class ConstantBooleanState : AbstractBooleanState
    {
        private static readonly ConstantBooleanState trueBooleanState  = new ConstantBooleanState("RealConstant True",  true);
        private static readonly ConstantBooleanState falseBooleanState = new ConstantBooleanState("RealConstant False", false);

        public static ConstantBooleanState TrueBooleanState
        {
            get { return trueBooleanState; }
        }
        public static ConstantBooleanState FalseBooleanState
        {
            get { return falseBooleanState; }
        }

        private ConstantBooleanState(string name, bool value)
            : base(name, value)
        { }

        public static ConstantBooleanState Get(bool value)
        {
            // Picks a shared instance: Get(true) returns the state named "RealConstant True".
            if (value) return TrueBooleanState; else return FalseBooleanState;
        }
    }
}
