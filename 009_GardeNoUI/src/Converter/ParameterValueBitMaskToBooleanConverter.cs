/*
 * Binds one bit of a ParameterValue<uint,uint> to a bool, with the bit index taken from the
 * converter parameter. ConvertBack does not read the source's current value. It builds a new
 * ParameterValue from zero for that one bit.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts the indexed bit of a numeric <see cref="ParameterValue{TValue,TMask}"/> to a boolean and vice versa.
    /// </summary>
    [ValueConversion(typeof(GardeNo.Utilities.ParameterValue<uint,uint>), typeof(bool), ParameterType=typeof(int))]
    public class ParameterValueBitMaskToBooleanConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets the singleton instance of this converter class.
        /// </summary>
        public static ParameterValueBitMaskToBooleanConverter Instance
        {
            get { return _instance; }
        }

        private static readonly ParameterValueBitMaskToBooleanConverter _instance = new ParameterValueBitMaskToBooleanConverter();

        #endregion

        #region Constructors

        private ParameterValueBitMaskToBooleanConverter()
        { }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            ParameterValue<uint, uint> param_val = (ParameterValue<uint, uint>)value;
            // The parameter must be a boxed int, or this cast throws InvalidCastException.
            int bit = (int)param;

            return BitUtilities.IsBitSet(param_val.Value, bit);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            bool b = (bool)value;
            int bit = (int)param;

            // Both parts start from 0u. The value part passes the checked state b to SetBit, while
            // the mask part always passes true, so the mask does not depend on the state.
            return new ParameterValue<uint, uint>(BitUtilities.SetBit(0u, bit, b), BitUtilities.SetBit(0u, bit, true));
        }

        #endregion
    }
}
