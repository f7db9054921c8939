/*
 * Generic state whose value callers set directly. SetValue is public and virtual, and listeners
 * hear only real changes.
 */
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class MutableState<T> : AbstractState<T>
    {
        #region Constructors and Destructors

        public MutableState()
        { }

        public MutableState(T value)
            : base(value)
        { }

        public MutableState(string name, T value)
            : base(name, value)
        {
            ArgumentChecker.CheckNotNull(name, "name");
        }

        #endregion

        #region Implementation

        public virtual void SetValue(T value)
        {
            base.SetValue(value);
        }

        /// <summary>
        /// Empty, so subscribers stay attached after Dispose.
        /// </summary>
        public override void Dispose() { }

        #endregion
    }
}
