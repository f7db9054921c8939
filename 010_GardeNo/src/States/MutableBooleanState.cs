/*
 * Boolean state whose value callers set directly through a public SetValue. Listeners are notified
 * only when the value changes.
 */
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class MutableBooleanState : AbstractBooleanState
    {
        #region Constructors and Destructors

        public MutableBooleanState()
        { }

        public MutableBooleanState(bool value)
            : base(value)
        { }

        public MutableBooleanState(string name, bool value = false)
            : base(ArgumentChecker.CheckNotNull(name, "name"), value)
        { }

        #endregion

        #region Implementation

        public void SetValue(bool value)
        {
            base.SetValue(value);
        }

        /// <summary>
        /// Left empty, so disposing does not remove subscribers.
        /// </summary>
        public override void Dispose() { }

        #endregion
    }
}
