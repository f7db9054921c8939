/*
 * Boolean state that is true when a watched state's value equals any of a list of compare values.
 * Check runs when the source changes, when values are added or replaced, and at the end of the
 * constructors that take values. Equality uses object.Equals, so two nulls match.
 */
using System.Linq;

using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.States
{
    public class StateValueCompareBooleanState<T> : AbstractStateValueCompareBooleanState<T>, IConditionalBooleanState
    {
        #region Fields

        private string reason = null;
        /// <summary>
        /// Starts empty, so with no compare values Check yields false.
        /// </summary>
        private T[] values = new T[0];

        #endregion

        #region Implementation methods

        public override void Check()
        {
            // Without a source the state is false, whatever the compare values are.
            if (Source != null)
                SetValue(values.Any(value => Equals(value, Source.Value)));
            else
                SetValue(false);
        }

        #endregion

        #region Implementation of IConditionalBooleanState

        public string Reason
        {
            get { return reason; }
            set { reason = value; }
        }

        #endregion

        #region Constructos and Destructors

        public StateValueCompareBooleanState(string name, IState<T> compareState, params T[] compareValue)
            : base(name, compareState)
        {
            // The base constructor already ran Check with an empty list, so Check is called
            // again after the values are added.
            foreach (T value in compareValue) values = values.Add(value);

            Check();
        }

        public StateValueCompareBooleanState(IState<T> compareState, params T[] compareValue)
            : base(compareState)
        {
            // values.Add returns the array to use, which is assigned back each time before the
            // single Check at the end.
            foreach (T value in compareValue) values = values.Add(value);

            Check();
        }

        /// <summary>
        /// Takes no compare values, so the state stays false until CompareValue or AddCompareValue
        /// supplies one.
        /// </summary>
        public StateValueCompareBooleanState(IState<T> compareState)
            : base(compareState)
        { }

        protected StateValueCompareBooleanState() { }
        
        #endregion
        #region Properties

        public T CompareValue
        {
            get {
                if (values.Length == 0) return default(T);

                return values[0];
            }
            set {
                // Only the first slot is set. With no values, a one-element array is created;
                // otherwise values[0] is overwritten and any later entries remain compare values.
                if (values.Length == 0) values = new T[1];
                
                values[0] = value;

                Check();
            }
        }

        #endregion
        #region Operations

        public void AddCompareValue(T compareValue)
        {
            values = values.Add(compareValue);

            Check();
        }

        #endregion
    }
}
