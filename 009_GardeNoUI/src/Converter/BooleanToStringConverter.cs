using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter switches between two strings.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(string))]
    public class BooleanToStringConverter : IValueConverter
    {
        #region Constructors

        /// <summary>
        /// Creates a new converter instance.
        /// </summary>
        public BooleanToStringConverter()
            : this("True", "False")
        { }

        /// <summary>
        /// Creates a new converter instance with the specified true and false values.
        /// </summary>
        /// <param name="trueValue">The value representing "true".</param>
        /// <param name="falseValue">The value representing "false".</param>
        public BooleanToStringConverter(string trueValue, string falseValue)
        {
            ArgumentChecker.CheckNotNull(trueValue, "trueValue");
            ArgumentChecker.CheckNotNull(falseValue, "falseValue");

            this.TrueValue = trueValue;
            this.FalseValue = falseValue;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the value representing "true".
        /// </summary>
        public String TrueValue { get; set; }

        /// <summary>
        /// Gets or sets the value representing "false".
        /// </summary>
        public String FalseValue { get; set; }

        /// <summary>
        /// Gets or sets a pattern according to which the converted value is to be formatted (optional).
        /// </summary>
        public String FormatPattern { get; set; }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // A string parameter overrides both constructor values; any other parameter type,
            // including a boxed bool, falls back to the TrueValue and FalseValue properties.
            String trueValue = param as string, falseValue;

            if (trueValue != null)
            {
                // If the passed parameter contains the two named values already separated with a vertical bar,
                // use those values in favor of the ones passed to the constructor.
                String[] names = trueValue.Split('|');
                trueValue = names[0];

                // A parameter with no bar gives an empty false text, so "Yes" shows "Yes" or
                // nothing. Text after a second bar is ignored: "A|B|C" uses "A" and "B".
                if (names.Length > 1)
                    falseValue = names[1];
                else
                    falseValue = string.Empty;
            }
            else
            {
                // The parameter was not set.
                // Use the values passed to the constructor in favor of the default ones.
                trueValue = this.TrueValue;
                falseValue = this.FalseValue;
            }

            // Actually convert the value.
            if ((value is bool) && ((bool)value))
            {
                // Format the string if desired and return it.
                if (this.FormatPattern != null)
                    return String.Format(this.FormatPattern, trueValue);

                // Anything that is not a boxed true, including null or a non-bool, takes the false
                // branch below.
                return trueValue;
            }

            // Format the string if desired and return it.
            if (this.FormatPattern != null)
                return String.Format(this.FormatPattern, falseValue);

            return falseValue;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            // Only the true text is needed to convert back: the result is true when the bound text
            // equals it, and false otherwise.
            String parameter = param as String;

            // Figure out what was selected.
            if (parameter != null)
            {
                // If the passed parameter contains the two named values already separated with a vertical bar,
                // use those values in favor of the ones passed to the constructor.
                String[] names = parameter.Split('|');
                // This must split the same way as Convert, and the FormatPattern must be applied
                // below, or a displayed true text would never match.
                parameter = names[0];
            }
            else
            {
                // Otherwise, use the values passed to the constructor.
                parameter = this.TrueValue;
            }

            // Format the string if desired.
            if (this.FormatPattern != null)
                parameter = String.Format(this.FormatPattern, parameter);

            // Object.Equals is an ordinal, case-sensitive comparison, so a value typed in
            // different case converts back to false.
            return Object.Equals(value, parameter);
        }

        #endregion
    }
}
