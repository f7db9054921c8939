using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter implements the linear function val = (Factor * param) + Summand.
    /// </summary>
    public class FirstDegreeFunctionConverter : IValueConverter
    {
        #region Private fields

        private double _summand;
        /// <summary>
        /// The factor defaults to 1 and the summand to 0, so an unconfigured converter passes
        /// numbers through unchanged.
        /// </summary>
        private double _factor = 1.0;

        /// <summary>
        /// The infinite bounds mean no clamping until Min or Max is set.
        /// </summary>
        private double _min = Double.NegativeInfinity;
        private double _max = Double.PositiveInfinity;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new converter instance.
        /// </summary>
        public FirstDegreeFunctionConverter()
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the factor by which the value is multiplied.
        /// </summary>
        public double Factor
        {
            get { return _factor; }
            set {  _factor = value; }
        }

        /// <summary>
        /// Gets or sets the summand which is subsequently added to the result of the multiplication.
        /// </summary>
        public double Summand
        {
            get { return _summand; }
            set { _summand = value; }
        }

        /// <summary>
        /// Gets or sets the allowed minimum value of the resulting function call.
        /// </summary>
        public double Min 
        {
            get { return _min; }
            set { _min = value; }
        }

        /// <summary>
        /// Gets or sets the allowed maximum value of the resulting function call.
        /// </summary>
        public double Max
        {
            get { return _max; }
            set { _max = value; }
        }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A binding parameter, when it converts to a number, replaces Factor. A non-numeric
            // parameter silently falls back to Factor.
            double f = ConvertNullable(parameter, _factor);
            double p = ConvertNullable(value, 0.0);

            double v = (f * p) + _summand;

            // With Factor 2, Summand 10 and Max 50, an input of 30 gives 70, which is clamped to
            // 50. If Min is greater than Max, Max wins.
            if (v < _min)
                v = _min;

            if (v > _max)
                v = _max;

            return v;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double f = ConvertNullable(parameter, _factor);

            // Clamping is not undone, so clamped values do not round-trip. A factor of 0 yields an
            // infinity or NaN here.
            return (ConvertNullable(value, 0.0) - _summand) / f;
        }

        private double ConvertNullable(object value, double defaultValue)
        {
            double val;

            if (value != null)
            {
                try
                {
                    val = System.Convert.ToDouble(value);
                }
                catch
                {
                    val = defaultValue;
                }
            }
            else
            {
                val = defaultValue;
            }

            return val;
        }

        #endregion
    }
}
