/*
 * Boolean state that is true when a property of an observed object equals one of a set of compare
 * values, using the set's default equality.
 */
using GardeNo.Utilities;

using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.States
{
    public class PropertyValueCompareState : AbstractPropertyValueState
    {
        #region Fields

        /// <summary>
        /// Field initialisers run before the base constructor, so the set already exists when the
        /// base constructor's Check calls CalculateStateValue.
        /// </summary>
        private readonly ISet<object> values = new HashSet<object>();

        #endregion
        #region Properties

        public object[] CompareValues
        {
            get { return values.ToArray(); }
        }

        #endregion


        #region Operations

        public void ClearCompareValues()
        {
            values.Clear();
        }
        public void AddCompareValue(object value)
        {
            // Null is rejected. Adding a value already in the set changes nothing but still
            // re-checks.
            ArgumentChecker.CheckNotNull(value, "value");

            this.values.Add(value);

            Check();
        }

        #endregion


        protected override bool CalculateStateValue(object propertyValue)
        {
            // A null property value never matches.
            if (propertyValue == null) return false;

            return values.Contains(propertyValue);
        }

        public PropertyValueCompareState(INotifyPropertyChanged target, string propertyName, params object[] compareValues)
            : base(target, propertyName)
        {
            foreach (var compareValue in compareValues)
                values.Add(compareValue);

            // The base constructor checked against an empty set; this re-check applies the given
            // values.
            Check();
        }
    }
}
