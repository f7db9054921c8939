using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using GardeNo.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter switches between two specified <see cref="Visibility"/> values
    /// or <see cref="Visibility.Visible"/> / <see cref="Visibility.Collapsed"/>, respectively, if not specified otherwise.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BooleanToVisibilityConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets a singleton that switches between <see cref="Visibility.Visible"/> and <see cref="Visibility.Collapsed"/>.
        /// </summary>
        public static BooleanToVisibilityConverter VisibleCollapsedInstance
        {
            // This instance is shared across bindings, so its TrueValue and FalseValue must not be
            // changed through this property.
            get { return _visibleCollapsedInstance; }
        }

        private static readonly BooleanToVisibilityConverter _visibleCollapsedInstance = new BooleanToVisibilityConverter();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new converter instance.
        /// </summary>
        public BooleanToVisibilityConverter()
            : this(Visibility.Visible, Visibility.Collapsed)
        { }

        /// <summary>
        /// Creates a new converter instance with the specified true and false visibility.
        /// </summary>
        /// <param name="trueValue">The <see cref="Visibility"/> which switches to "true".</param>
        /// <param name="falseValue">The <see cref="Visibility"/> which switches to "false".</param>
        public BooleanToVisibilityConverter(Visibility trueValue, Visibility falseValue)
        {
            // Visibility is a value type, so these checks can never fail.
            ArgumentChecker.CheckNotNull(trueValue, "trueValue");
            ArgumentChecker.CheckNotNull(falseValue, "falseValue");

            this.TrueValue = trueValue;
            this.FalseValue = falseValue;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the <see cref="Visibility"/> setting to return when the value is "true".
        /// </summary>
        public Visibility TrueValue { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Visibility"/> setting to return
        /// when the value is "false".
        /// </summary>
        public Visibility FalseValue { get; set; }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // Actually convert the value.
            if ((value is bool) && ((bool)value))
                return this.TrueValue;

            // Null and non-bool values map to FalseValue, which is Collapsed by default.
            return this.FalseValue;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            // Only an exact TrueValue gives true. With the defaults, Hidden converts back to
            // false, the same as Collapsed.
            return Object.Equals(value, this.TrueValue);
        }

        #endregion
    }
}
