using System;
using System.Globalization;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter checks whether the current value equals
    /// the passed parameter and returns a boolean accordingly.
    /// </summary>
    [ValueConversion(typeof(object), typeof(bool))]
    public class EnumToBooleanConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // This is typically used for radio buttons, where the parameter names the enum value
            // the button stands for. A parameter given as a XAML string never equals a boxed enum,
            // so the parameter must be typed.
            return Object.Equals(value, param);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            // An unchecked button returns DoNothing, so only the checked one writes its value back
            // and the others leave the source untouched.
            if (!(bool)value)
                return Binding.DoNothing;

            return param;
        }

        #endregion
    }
}
